/*
 * Stores workday streak calculations in SQLite, with every command enlisted in the transaction the
 * caller passes in. PersistWorkdayResultAsync upserts one row per day and hands the derived events
 * to ReconcileWorkdayEventsAsync. That method diffs them against the stored event state and
 * appends compensating, reapplied or new ledger rows through TransitionWorkdayEventAsync and
 * InsertLedgerTransitionAsync. Persist then checks that the ledger sum agrees with the derived
 * freeze balance before writing the single state row. PruneWorkdayStreakAsync folds days before a
 * cutoff into a new baseline seed, deletes their rows, and re-persists the retained days from that
 * seed.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

public sealed partial class UsageSessionRepository : IUsageSessionRepository, IDisposable
{
    /// <summary>
    /// Days in facts and result.Days are paired by position, so result.Days must be aligned with
    /// facts and at least as long; a shorter list throws when indexed. Any exception leaves earlier
    /// writes inside the caller's transaction.
    /// </summary>
    private static async Task PersistWorkdayResultAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<WorkdayStreakInput> facts,
        WorkdayStreakResult result,
        WorkdayStreakSeed seed,
        WorkdayStreakPolicy policy,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        for (var index = 0; index < facts.Count; index++)
        {
            var day = facts[index];
            var fact = result.Days[index];
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // On conflict the first-stored EffectiveTimeZoneId, IsEligible, EndUtc and
            // PolicyVersion are kept, and only the evidence and computed outcome columns are
            // overwritten. Rerunning the same day therefore updates its result without rewriting
            // its identity columns.
            insert.CommandText = """
INSERT INTO WorkdayStreakDays
  (LocalDate, EffectiveTimeZoneId, IsEligible, RecordedWords,
   EvidenceComplete, CollectionAvailable, EndUtc, PolicyVersion,
   Status, ActiveRunLength, CreditsAfterDay)
VALUES ($date, $zone, $eligible, $words, $complete, $available, $end, $version,
        $status, $run, $credits)
ON CONFLICT(LocalDate) DO UPDATE SET
    RecordedWords=excluded.RecordedWords,
    EvidenceComplete=excluded.EvidenceComplete,
    CollectionAvailable=excluded.CollectionAvailable,
    Status=excluded.Status,
    ActiveRunLength=excluded.ActiveRunLength,
    CreditsAfterDay=excluded.CreditsAfterDay;
""";
            insert.Parameters.AddWithValue("$date", DayText(day.LocalDate));
            insert.Parameters.AddWithValue("$zone", day.EffectiveTimeZoneId);
            insert.Parameters.AddWithValue("$eligible", day.IsEligible ? 1 : 0);
            insert.Parameters.AddWithValue("$words", day.RecordedWords);
            insert.Parameters.AddWithValue("$complete", day.EvidenceComplete ? 1 : 0);
            insert.Parameters.AddWithValue("$available", day.CollectionAvailable ? 1 : 0);
            insert.Parameters.AddWithValue("$end", Format(day.EndUtc));
            insert.Parameters.AddWithValue("$version", policy.Version);
            insert.Parameters.AddWithValue("$status", fact.Status.ToString());
            insert.Parameters.AddWithValue("$run", fact.ActiveRunLength);
            insert.Parameters.AddWithValue("$credits", fact.CreditsAfterDay);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // Reconciliation runs before the balance check so the ledger sum below already includes
        // the transitions written for this result.
        await ReconcileWorkdayEventsAsync(connection, transaction, result.Events, policy, nowUtc, cancellationToken)
            .ConfigureAwait(false);
        await using (var ledgerCommand = connection.CreateCommand())
        {
            ledgerCommand.Transaction = transaction;
            // The sum covers every ledger row still stored, not just this run's. COALESCE turns an
            // empty ledger into 0 instead of NULL.
            ledgerCommand.CommandText = "SELECT COALESCE(SUM(CreditDelta), 0) FROM WorkdayStreakLedger;";
            var delta = Convert.ToInt32(
                await ledgerCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture);
            // For example, a seed of 2 credits and a ledger net of +1 requires
            // result.FreezeCredits to be 3; anything else aborts with an exception before the
            // state row is touched.
            if (seed.FreezeCredits + delta != result.FreezeCredits)
            {
                throw Invalid("The workday streak ledger does not match the derived freeze balance.");
            }
        }

        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The state table is addressed as the single row with Id 1; this statement only updates it
        // and never inserts it.
        update.CommandText = """
UPDATE WorkdayStreakState SET CurrentActiveDays=$current,
    LongestActiveDays=$longest, FreezeCredits=$credits,
    ActiveDaysTowardNextFreeze=$progress, Status=$status, UpdatedAtUtc=$now
WHERE Id=1;
""";
        update.Parameters.AddWithValue("$current", result.CurrentActiveDays);
        update.Parameters.AddWithValue("$longest", result.LongestActiveDays);
        update.Parameters.AddWithValue("$credits", result.FreezeCredits);
        update.Parameters.AddWithValue("$progress", result.ActiveDaysTowardNextFreeze);
        update.Parameters.AddWithValue("$status", result.Status.ToString());
        update.Parameters.AddWithValue("$now", Format(nowUtc));
        await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Treats desired as the complete current set of events. Stored current events missing from it
    /// are compensated, stored non-current events present in it are reapplied, and unseen IDs are
    /// inserted. Every change appends a ledger row, so the ledger stays append-only and its sum
    /// tracks the net credit effect.
    /// </summary>
    private static async Task ReconcileWorkdayEventsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<WorkdayStreakEvent> desired,
        WorkdayStreakPolicy policy,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Add throws if the table ever yields the same EventId twice.
        var prior = new Dictionary<string, StoredEvent>(StringComparer.Ordinal);
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = """
SELECT EventId, LocalDate, EventType, CreditDelta, PolicyVersion,
       IsCurrent, TransitionCount FROM WorkdayStreakEventState;
""";
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var item = new StoredEvent(
                    reader.GetString(0),
                    DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Enum.Parse<WorkdayStreakEventType>(reader.GetString(2)),
                    reader.GetInt32(3),
                    reader.GetInt32(4),
                    reader.GetInt32(5) != 0,
                    reader.GetInt32(6));
                prior.Add(item.Id, item);
            }
        }

        // ToDictionary throws if desired contains duplicate IDs, which stops reconciliation before
        // any write.
        var target = desired.ToDictionary(item => item.Id, StringComparer.Ordinal);
        // An event ID must keep its date, type, delta and policy version for good. This check runs
        // before the removal loop, so a conflicting stored ID aborts the call before it writes any
        // ledger rows.
        foreach (var changed in desired.Where(item => prior.TryGetValue(item.Id, out var stored) &&
            (stored.Date != item.LocalDate || stored.Type != item.Type ||
             stored.Delta != item.CreditDelta || stored.Version != item.PolicyVersion)))
        {
            throw Invalid($"A workday streak event ID conflicts with its stored meaning: {changed.Id}.");
        }

        // Each removed event gets a ledger row with the negated delta. An event stored with delta
        // -1 is offset by +1, labelled Refunded when it was a Consumed event and Reversed
        // otherwise. The event-state row is kept and marked not current, so the same ID can return
        // later.
        foreach (var removed in prior.Values.Where(item => item.Current && !target.ContainsKey(item.Id)))
        {
            await TransitionWorkdayEventAsync(
                connection,
                transaction,
                removed,
                current: false,
                type: removed.Type == WorkdayStreakEventType.Consumed ? "Refunded" : "Reversed",
                -removed.Delta,
                nowUtc,
                cancellationToken).ConfigureAwait(false);
        }

        foreach (var item in desired)
        {
            // This check runs after removals were written; the throw relies on the enclosing
            // transaction not being committed.
            if (item.PolicyVersion != policy.Version)
            {
                throw Invalid("A workday streak event has an unexpected policy version.");
            }
            // A first-seen event starts with TransitionCount 1, and its first ledger row uses
            // ordinal 1, so the two counters begin in step.
            if (!prior.TryGetValue(item.Id, out var stored))
            {
                await using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
INSERT INTO WorkdayStreakEventState
  (EventId, LocalDate, EventType, CreditDelta, PolicyVersion, IsCurrent, TransitionCount)
VALUES ($id, $date, $type, $delta, $version, 1, 1);
""";
                insert.Parameters.AddWithValue("$id", item.Id);
                insert.Parameters.AddWithValue("$date", DayText(item.LocalDate));
                insert.Parameters.AddWithValue("$type", item.Type.ToString());
                insert.Parameters.AddWithValue("$delta", item.CreditDelta);
                insert.Parameters.AddWithValue("$version", item.PolicyVersion);
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                await InsertLedgerTransitionAsync(
                    connection,
                    transaction,
                    item.Id,
                    1,
                    item.LocalDate,
                    item.Type.ToString(),
                    item.CreditDelta,
                    item.PolicyVersion,
                    nowUtc,
                    cancellationToken).ConfigureAwait(false);
            }
            else if (!stored.Current)
            {
                // Stored events that are already current and unchanged fall through both branches
                // and produce no write, which keeps repeated reconciliation of the same result
                // idempotent.
                if (stored.Date != item.LocalDate || stored.Type != item.Type ||
                    stored.Delta != item.CreditDelta || stored.Version != item.PolicyVersion)
                {
                    throw Invalid("A workday streak event ID conflicts with its stored meaning.");
                }
                // Reapplying books the original delta again, restoring the effect that the earlier
                // reversal or refund cancelled.
                await TransitionWorkdayEventAsync(
                    connection,
                    transaction,
                    stored,
                    current: true,
                    type: "Reapplied",
                    stored.Delta,
                    nowUtc,
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The update succeeds only while TransitionCount still equals the value read, which works as
    /// an optimistic concurrency guard. The new count is also the ledger ordinal. For example, an
    /// event read with count 2 is set to 3 and writes ledger Id "id:3". Any affected-row count
    /// other than 1 throws before a ledger row is added.
    /// </summary>
    private static async Task TransitionWorkdayEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        StoredEvent item,
        bool current,
        string type,
        int delta,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
UPDATE WorkdayStreakEventState SET IsCurrent=$current, TransitionCount=$count
WHERE EventId=$id AND TransitionCount=$previous;
""";
        update.Parameters.AddWithValue("$current", current ? 1 : 0);
        update.Parameters.AddWithValue("$count", item.Transitions + 1);
        update.Parameters.AddWithValue("$previous", item.Transitions);
        update.Parameters.AddWithValue("$id", item.Id);
        if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw Invalid("The workday streak event changed during reconciliation.");
        }
        await InsertLedgerTransitionAsync(
            connection,
            transaction,
            item.Id,
            item.Transitions + 1,
            item.Date,
            type,
            delta,
            item.Version,
            nowUtc,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The ledger Id joins the event ID and the ordinal, for example "abc:1" for the first
    /// insertion, so each transition of an event gets its own Id. The row keeps the event's date
    /// and policy version.
    /// </summary>
    private static async Task InsertLedgerTransitionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string eventId,
        int ordinal,
        DateOnly date,
        string type,
        int delta,
        int version,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO WorkdayStreakLedger
  (Id, EventId, LocalDate, EventType, CreditDelta, PolicyVersion, CreatedAtUtc)
VALUES ($id, $event, $date, $type, $delta, $version, $now);
""";
        insert.Parameters.AddWithValue("$id", $"{eventId}:{ordinal}");
        insert.Parameters.AddWithValue("$event", eventId);
        insert.Parameters.AddWithValue("$date", DayText(date));
        insert.Parameters.AddWithValue("$type", type);
        insert.Parameters.AddWithValue("$delta", delta);
        insert.Parameters.AddWithValue("$version", version);
        insert.Parameters.AddWithValue("$now", Format(nowUtc));
        await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Callers must pass a transaction for the multi-table delete and rebuild. Days before
    /// retainedFrom are summarised into a baseline dated retainedFrom minus one day, and their day,
    /// event and ledger rows are removed.
    /// </summary>
    private static async Task PruneWorkdayStreakAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DateOnly retainedFrom,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var state = await ReadWorkdayStateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        // With baseline date B, a cutoff of B+1 or earlier leaves nothing to fold, so the method
        // returns without changes.
        if (state is null || retainedFrom <= state.BaselineDate.AddDays(1))
        {
            return;
        }
        var all = await ReadWorkdayDaysAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        var before = all.Where(day => day.LocalDate < retainedFrom).ToArray();
        if (before.Length == 0)
        {
            return;
        }
        // The engine replays only the pre-cutoff days from the existing baseline seed to get the
        // streak position at the end of the pruned range.
        var previous = WorkdayStreakEngine.Calculate(before, nowUtc, state.Policy, state.BaselineSeed);
        // An Ended streak carries 0 current days into the baseline, while the longest streak,
        // credits and progress carry over. The starter flag stays set once it was set in the old
        // seed or granted within the pruned days.
        var baseline = new WorkdayStreakSeed(
            previous.Status == WorkdayStreakStatus.Ended ? 0 : previous.CurrentActiveDays,
            previous.LongestActiveDays,
            previous.FreezeCredits,
            previous.ActiveDaysTowardNextFreeze,
            state.BaselineSeed.StarterGranted || previous.Events.Any(item => item.Type == WorkdayStreakEventType.StarterGranted));

        await using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            // The dates are stored as yyyy-MM-dd text, so the string < comparison orders them
            // chronologically. The baseline columns and the live columns are set to the same
            // values, which leaves the state consistent if nothing is retained.
            delete.CommandText = """
DELETE FROM WorkdayStreakLedger WHERE LocalDate < $date;
DELETE FROM WorkdayStreakEventState WHERE LocalDate < $date;
DELETE FROM WorkdayStreakDays WHERE LocalDate < $date;
UPDATE WorkdayStreakState SET BaselineDate=$baseline,
    BaselineCurrent=$current, BaselineLongest=$longest,
    BaselineCredits=$credits, BaselineProgress=$progress,
    BaselineStarterGranted=$starter,
    CurrentActiveDays=$current, LongestActiveDays=$longest,
    FreezeCredits=$credits, ActiveDaysTowardNextFreeze=$progress,
    Status=$status, UpdatedAtUtc=$now WHERE Id=1;
""";
            delete.Parameters.AddWithValue("$date", DayText(retainedFrom));
            delete.Parameters.AddWithValue("$baseline", DayText(retainedFrom.AddDays(-1)));
            delete.Parameters.AddWithValue("$current", baseline.CurrentActiveDays);
            delete.Parameters.AddWithValue("$longest", baseline.LongestActiveDays);
            delete.Parameters.AddWithValue("$credits", baseline.FreezeCredits);
            delete.Parameters.AddWithValue("$progress", baseline.ActiveDaysTowardNextFreeze);
            delete.Parameters.AddWithValue("$starter", baseline.StarterGranted ? 1 : 0);
            // The stored status can only be Active or NotStarted here: a positive carried-over
            // streak counts as Active.
            delete.Parameters.AddWithValue("$status", baseline.CurrentActiveDays > 0
                ? WorkdayStreakStatus.Active.ToString()
                : WorkdayStreakStatus.NotStarted.ToString());
            delete.Parameters.AddWithValue("$now", Format(nowUtc));
            await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        var retained = all.Where(day => day.LocalDate >= retainedFrom).ToArray();
        // With no retained days, the state stays exactly at the baseline values written above.
        if (retained.Length == 0)
        {
            return;
        }
        // The engine recalculates the retained days from the new seed. Persist's balance check
        // then compares baseline credits plus the ledger rows left for retained dates, because the
        // older ledger rows were just deleted.
        var rebased = WorkdayStreakEngine.Calculate(retained, nowUtc, state.Policy, baseline);
        await PersistWorkdayResultAsync(
            connection,
            transaction,
            retained,
            rebased,
            baseline,
            state.Policy,
            nowUtc,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A fixed invariant format keeps SQL text comparisons chronological and matches the ParseExact
    /// pattern used when events are read back.
    /// </summary>
    private static string DayText(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private sealed record LegacyHistoryRow(
        string Id,
        string Timestamp,
        string EngineId,
        string? ModelId,
        double? SpeechDurationSeconds,
        double? TimeSavedSeconds,
        int? WordCount);

    private sealed partial record CoveredSums(
        double ImportedWords,
        double NativeWords,
        double ImportedDuration,
        double NativeDuration,
        double ImportedTimeSaved,
        double NativeTimeSaved);
}
