using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;
using DataCommonTransaction = System.Data.Common.DbTransaction;
using UsageStoreException = Lorsabex.Core.Usage.UsageStoreException;

namespace Lorsabex.App.Windows.Services;

public sealed partial class UsageSessionRepository : IUsageSessionRepository, IDisposable
{
    /// <summary>
    /// Returns the completed, terminal sessions that daily streaks are built from, using the
    /// caller's connection and transaction so the rows match the caller's other reads. Sessions
    /// with the 'empty' outcome are left out, unlike in the totals queries. Rows are sorted by
    /// completion time, and SessionId breaks ties, so two calls over the same data return the same
    /// order.
    /// </summary>
    private static async Task<IReadOnlyList<DailyStreakSourceSession>> ReadDailyStreakSourceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT SessionId, CompletedAtUtc, TimeZoneIdAtStart, WordCount, TimeSavedSeconds, Precision
            FROM UsageSessions
            WHERE LifecycleState='terminal' AND Outcome='completed'
            ORDER BY CompletedAtUtc, SessionId;
            """;
        var rows = new List<DailyStreakSourceSession>();
        await using SqliteDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // SessionId, TimeZoneIdAtStart and Precision are read as required strings. Completion
            // time, word count and time saved go through the Optional helpers, which can yield no
            // value for NULL columns.
            rows.Add(new DailyStreakSourceSession(
                reader.GetString(0),
                OptionalTimestamp(reader, 1),
                reader.GetString(2),
                OptionalInt(reader, 3),
                OptionalDouble(reader, 4),
                ParsePrecision(reader.GetString(5))));
        }

        return rows;
    }
    /// <summary>
    /// Records whether freeze collection is available today and returns the freeze start date. It
    /// reads the single state row (Id=1), marks days as unavailable when needed, then upserts the
    /// row with today's date and flag. The caller's transaction keeps the read, the day inserts and
    /// the upsert together as one change.
    /// </summary>
    private static async Task<DateOnly> ObserveFreezeAvailabilityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DateOnly today,
        bool available,
        CancellationToken cancellationToken)
    {
        SqliteCommand read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT StartDate, LastObservedDate, CollectionAvailable, RuleVersion FROM StreakFreezeState WHERE Id=1;";
        DateOnly start, lastObserved;
        bool wasAvailable;
        await using (SqliteDataReader reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                start = DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                lastObserved = DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                wasAvailable = reader.GetInt32(2) != 0;
                // Any stored rule version other than 1 stops the operation instead of reading
                // freeze state under different rules.
                if (reader.GetInt32(3) != 1)
                    throw new UsageStoreException(UsageStoreFailureKind.UnsupportedSchema, "The streak freeze rule version is newer than this app supports.");
            }
            else
            {
                // With no state row yet, tracking starts today. The earlier state is taken to
                // equal the current one, so a first call while available marks no days.
                start = lastObserved = today;
                wasAvailable = available;
            }
        }

        if (!wasAvailable || !available)
        {
            // Only a previously unavailable state reaches back to the last observed day. If that
            // day was 3 days ago and availability has now returned, the loop marks those 4 days,
            // from the last observed day through today. If availability has just been lost, only
            // today is marked. A last observed date after today (the clock moved back) also falls
            // back to today, which keeps the loop from starting in the future.
            DateOnly first = !wasAvailable && lastObserved <= today ? lastObserved : today;
            for (DateOnly date = first; date <= today; date = date.AddDays(1))
                await WriteFreezeDateAsync(connection, transaction, "StreakFreezeUnavailableDays", date, true, cancellationToken).ConfigureAwait(false);
        }

        SqliteCommand write = connection.CreateCommand();
        write.Transaction = transaction;
        // On an existing row, only LastObservedDate and CollectionAvailable change. StartDate
        // keeps its stored value, and the method returns that same value.
        write.CommandText = """
            INSERT INTO StreakFreezeState (Id, StartDate, LastObservedDate, CollectionAvailable, RuleVersion)
            VALUES (1, $start, $today, $available, 1)
            ON CONFLICT(Id) DO UPDATE SET LastObservedDate=$today, CollectionAvailable=$available;
            """;
        write.Parameters.AddWithValue("$start", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        write.Parameters.AddWithValue("$today", today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        write.Parameters.AddWithValue("$available", available ? 1 : 0);
        await write.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return start;
    }

    /// <summary>
    /// Loads every LocalDate in the given table as a set of DateOnly values. Values that appear
    /// more than once collapse into one entry, and a text value not in yyyy-MM-dd form fails the
    /// parse.
    /// </summary>
    private static async Task<HashSet<DateOnly>> ReadFreezeDatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table name becomes part of the SQL text because SQLite parameters can bind values
        // only, not identifiers.
        command.CommandText = "SELECT LocalDate FROM " + table + ";";
        var dates = new HashSet<DateOnly>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            dates.Add(DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture));
        return dates;
    }

    /// <summary>
    /// Adds one date to a day table when insert is true, and removes it otherwise. It runs in the
    /// caller's transaction, so a later failure there undoes it.
    /// </summary>
    private static async Task WriteFreezeDateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        DateOnly date,
        bool insert,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // INSERT OR IGNORE skips a row that a table constraint rejects, such as a repeated date
        // where the table enforces uniqueness, instead of failing the whole transaction.
        command.CommandText = insert
            ? "INSERT OR IGNORE INTO " + table + " (LocalDate) VALUES ($date);"
            : "DELETE FROM " + table + " WHERE LocalDate=$date;";
        // Dates are written as fixed-width invariant yyyy-MM-dd text. That is why the LocalDate <
        // $retainedFrom comparisons in DeleteBeforeAsync order dates by calendar day.
        command.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Computes lifetime totals in a single aggregate query over terminal sessions with the
    /// 'completed' or 'empty' outcome. Each stored carry-forward value is added to the matching
    /// sum.
    /// </summary>
    public async Task<PersonalUsageTotals> GetCurrentUsageTotalsAsync(
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // Duration uses active speech time when present and captured audio time otherwise.
            // Carry-forwards raise the sums but not the count: with 120 stored words and a
            // 'word-count' carry-forward of 30, the word total is 150 while COUNT(*) still counts
            // only session rows. A missing carry-forward row adds 0.
            command.CommandText = """
                SELECT
                    COUNT(*),
                    COALESCE(SUM(WordCount), 0) + COALESCE((SELECT Value FROM UsageLifetimeCarryForwards WHERE Metric='word-count'), 0),
                    COALESCE(SUM(COALESCE(ActiveSpeechDurationSeconds, CapturedAudioDurationSeconds)), 0) + COALESCE((SELECT Value FROM UsageLifetimeCarryForwards WHERE Metric='captured-audio-duration-seconds'), 0),
                    COALESCE(SUM(TimeSavedSeconds), 0) + COALESCE((SELECT Value FROM UsageLifetimeCarryForwards WHERE Metric='time-saved-seconds'), 0)
                FROM UsageSessions
                WHERE LifecycleState='terminal' AND Outcome IN ('completed', 'empty');
                """;
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // An aggregate query without GROUP BY returns one row even when no sessions match, and
            // COALESCE turns empty sums into 0.
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            return new PersonalUsageTotals(
                reader.GetInt32(0),
                (long)Math.Round(reader.GetDouble(1)),
                reader.GetDouble(2),
                reader.GetDouble(3));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure inside the try, including database and IO errors, is rethrown
            // through WrapFailure. Failures from InitializeAsync happen before the try and are not
            // wrapped here.
            throw WrapFailure("aggregate current personal usage", ex);
        }
    }

    /// <summary>
    /// Builds one snapshot from three reads: the session records in an optional detail range,
    /// lifetime totals, and reliability counts. All three run in one transaction, so they see the
    /// same data even if another connection writes in between.
    /// </summary>
    public async Task<PersonalUsageRepositorySnapshot> GetCurrentUsageSnapshotAsync(
        DateTimeOffset? detailStartUtc = null,
        DateTimeOffset? detailEndUtc = null,
        CancellationToken cancellationToken = default)
    {
        ValidateUtcBoundary(detailStartUtc, nameof(detailStartUtc));
        ValidateUtcBoundary(detailEndUtc, nameof(detailEndUtc));
        // An equal start and end is rejected as well, so a range given with both bounds always
        // covers some time.
        if (detailStartUtc.HasValue && detailEndUtc.HasValue && detailStartUtc >= detailEndUtc)
            throw Invalid("The usage detail range must have a start before its end.");
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using DataCommonTransaction transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

            var records = new List<UsageSessionRecord>();
            SqliteCommand recordsCommand = connection.CreateCommand();
            recordsCommand.Transaction = (SqliteTransaction)transaction;
            // Each session is placed in time by its completion time, then its stop time, then its
            // start time, whichever is present first. The range includes its start and excludes
            // its end, so back-to-back ranges never return the same session twice.
            recordsCommand.CommandText = """
                SELECT SessionId, RecordingStartedAtUtc, TimeZoneIdAtStart, LifecycleState,
                       Outcome, CreatedAtUtc, RecordingStoppedAtUtc, CompletedAtUtc,
                       FailureCategory, InsertSucceeded, CapturedAudioDurationSeconds,
                       ActiveSpeechDurationSeconds, ProcessedAudioDurationSeconds, WordCount,
                       CharacterCount, TypingBaselineCharactersPerMinute, TimeSavedSeconds,
                       StopToFinalTextMs, StopToInsertMs, AsrProcessingDurationMs,
                       ProcessedAudioRealTimeFactor, EngineId, ModelId, BackendId,
                       EffectiveLanguageCode, AppVersion, Precision, TargetApplicationId
                FROM UsageSessions
                WHERE LifecycleState='terminal' AND Outcome IN ('completed', 'empty')
                  AND ($detailStart IS NULL OR COALESCE(CompletedAtUtc, RecordingStoppedAtUtc, RecordingStartedAtUtc) >= $detailStart)
                  AND ($detailEnd IS NULL OR COALESCE(CompletedAtUtc, RecordingStoppedAtUtc, RecordingStartedAtUtc) < $detailEnd)
                ORDER BY COALESCE(CompletedAtUtc, RecordingStoppedAtUtc, RecordingStartedAtUtc), SessionId;
                """;
            // A missing bound is passed as NULL, and the "$detailStart IS NULL OR" test then
            // switches that side of the range off.
            Add(recordsCommand, "$detailStart", detailStartUtc is null ? null : Format(detailStartUtc.Value));
            Add(recordsCommand, "$detailEnd", detailEndUtc is null ? null : Format(detailEndUtc.Value));
            await using (SqliteDataReader reader = await recordsCommand
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    records.Add(Read(reader));
            }

            PersonalUsageTotals totals;
            SqliteCommand totalsCommand = connection.CreateCommand();
            totalsCommand.Transaction = (SqliteTransaction)transaction;
            // Totals ignore the detail range and always cover every kept session plus the
            // carry-forwards, matching GetCurrentUsageTotalsAsync.
            totalsCommand.CommandText = """
                SELECT
                    COUNT(*),
                    COALESCE(SUM(WordCount), 0) + COALESCE((SELECT Value FROM UsageLifetimeCarryForwards WHERE Metric='word-count'), 0),
                    COALESCE(SUM(COALESCE(ActiveSpeechDurationSeconds, CapturedAudioDurationSeconds)), 0) + COALESCE((SELECT Value FROM UsageLifetimeCarryForwards WHERE Metric='captured-audio-duration-seconds'), 0),
                    COALESCE(SUM(TimeSavedSeconds), 0) + COALESCE((SELECT Value FROM UsageLifetimeCarryForwards WHERE Metric='time-saved-seconds'), 0)
                FROM UsageSessions
                WHERE LifecycleState='terminal' AND Outcome IN ('completed', 'empty');
                """;
            await using (SqliteDataReader reader = await totalsCommand
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                totals = new PersonalUsageTotals(
                    reader.GetInt32(0),
                    (long)Math.Round(reader.GetDouble(1)),
                    reader.GetDouble(2),
                    reader.GetDouble(3));
            }

            PersonalUsageReliability reliability;
            SqliteCommand reliabilityCommand = connection.CreateCommand();
            reliabilityCommand.Transaction = (SqliteTransaction)transaction;
            // Reliability counts every terminal session, whatever its outcome. The second column
            // counts 'completed' and 'empty' sessions. The third counts sessions where an insert
            // result was recorded (InsertSucceeded not NULL), and the fourth counts those where it
            // was 1.
            reliabilityCommand.CommandText = """
                SELECT
                    COUNT(*),
                    COALESCE(SUM(CASE WHEN Outcome IN ('completed', 'empty') THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN InsertSucceeded IS NOT NULL THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN InsertSucceeded = 1 THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN Outcome = 'failed' THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN Outcome = 'cancelled' THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN Outcome = 'blocked' THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN Outcome = 'interrupted' THEN 1 ELSE 0 END), 0)
                FROM UsageSessions
                WHERE LifecycleState='terminal';
                """;
            await using (SqliteDataReader reader = await reliabilityCommand
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                reliability = new PersonalUsageReliability(
                    reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3))
                {
                    FailedCount = reader.GetInt32(4),
                    CancelledCount = reader.GetInt32(5),
                    BlockedCount = reader.GetInt32(6),
                    InterruptedCount = reader.GetInt32(7)
                };
            }

            // Nothing was written, so the commit only ends the transaction that kept the three
            // reads consistent.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new PersonalUsageRepositorySnapshot(records, totals, reliability);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (UsageStoreException)
        {
            // Store exceptions raised inside the try keep their failure kind instead of being
            // wrapped a second time.
            throw;
        }
        catch (Exception ex)
        {
            throw WrapFailure("project current personal usage", ex);
        }
    }

    /// <summary>
    /// Returns the stored carry-forward values keyed by metric name. Only SQLite, IO and access
    /// errors are wrapped, and any other exception propagates unchanged.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, double>> GetLifetimeCarryForwardsAsync(
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT Metric, Value FROM UsageLifetimeCarryForwards;";
            await using SqliteDataReader reader = await command
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            // Keys match regardless of case. If two stored metric names differ only by case, the
            // one read later overwrites the earlier one.
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                values[reader.GetString(0)] = reader.GetDouble(1);
            return values;
        }
        catch (Exception ex) when (
            ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            throw WrapFailure("read lifetime carry-forwards", ex);
        }
    }

    /// <summary>
    /// Applies retention before a UTC cutoff. Sessions, day tables, the freeze start date and the
    /// workday streak data are all pruned in one transaction, so the store never keeps sessions and
    /// streak days that disagree. Returns only the number of session rows deleted.
    /// </summary>
    public async Task<int> DeleteBeforeAsync(
        DateTimeOffset cutoffUtc,
        CancellationToken cancellationToken = default)
    {
        if (cutoffUtc.Offset != TimeSpan.Zero)
            throw Invalid("The personal usage retention cutoff must be UTC.");
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Held until the finally block, so this work never interleaves with other code that holds
        // _freezeLock, such as ResetAllAsync.
        await _freezeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using DataCommonTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            // Only terminal sessions are removed, so sessions still in progress survive even if
            // they started before the cutoff.
            command.CommandText = "DELETE FROM UsageSessions WHERE LifecycleState='terminal' AND RecordingStartedAtUtc < $cutoff;";
            command.Parameters.AddWithValue("$cutoff", Format(cutoffUtc));
            int deleted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // Day-level data is kept from the day after the cutoff's UTC date. With a cutoff at
            // 10:00 UTC on day D, retainedFrom is D+1, so protected and unavailable entries for
            // day D are removed as well.
            DateOnly retained = DateOnly.FromDateTime(cutoffUtc.UtcDateTime).AddDays(1);
            string retainedFrom = retained.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            command.Parameters.Clear();
            // StartDate only moves forward: a start already on or after retainedFrom is left
            // alone, and with no state row the UPDATE changes nothing.
            command.CommandText = """
                DELETE FROM StreakProtectedDays WHERE LocalDate < $retainedFrom;
                DELETE FROM StreakFreezeUnavailableDays WHERE LocalDate < $retainedFrom;
                UPDATE StreakFreezeState SET StartDate=$retainedFrom
                WHERE Id=1 AND StartDate < $retainedFrom;
                """;
            command.Parameters.AddWithValue("$retainedFrom", retainedFrom);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // The workday streak data is pruned with the same retained date and the original
            // cutoff, inside the same transaction.
            await PruneWorkdayStreakAsync(
                    connection,
                    (SqliteTransaction)transaction,
                    DateOnly.ParseExact(retainedFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    cutoffUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            // If any step above throws, the transaction is disposed without a commit, so none of
            // the deletions take effect.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return deleted;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (UsageStoreException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw WrapFailure("apply retention to", ex);
        }
        finally
        {
            _freezeLock.Release();
        }
    }

    /// <summary>
    /// Clears all usage, carry-forward, reconciliation, streak and migration data in one
    /// transaction under _freezeLock. The UTC reset time is recorded in the new migration row.
    /// </summary>
    public async Task ResetAllAsync(
        DateTimeOffset resetAtUtc,
        CancellationToken cancellationToken = default)
    {
        if (resetAtUtc.Offset != TimeSpan.Zero)
            throw Invalid("The personal usage reset timestamp must be UTC.");
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await _freezeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using DataCommonTransaction transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            // After the deletions, UsageMigrationState holds only one row. It records the
            // 'history-content-free-v1' migration as completed at the reset time, with the
            // 'reset-barrier' fingerprint and zero imported and skipped counts.
            command.CommandText = """
                DELETE FROM UsageSessions;
                DELETE FROM UsageLifetimeCarryForwards;
                DELETE FROM UsageReconciliation;
                DELETE FROM StreakProtectedDays;
                DELETE FROM StreakFreezeUnavailableDays;
                DELETE FROM StreakFreezeState;
                DELETE FROM WorkdayStreakLedger;
                DELETE FROM WorkdayStreakEventState;
                DELETE FROM WorkdayStreakDays;
                DELETE FROM WorkdayStreakState;
                DELETE FROM UsageMigrationState;
                INSERT INTO UsageMigrationState
                    (MigrationId, CompletedAtUtc, SourceFingerprint, ImportedCount, SkippedCount)
                VALUES ('history-content-free-v1', $resetAt, 'reset-barrier', 0, 0);
                """;
            command.Parameters.AddWithValue("$resetAt", Format(resetAtUtc));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (UsageStoreException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw WrapFailure("reset", ex);
        }
        finally
        {
            _freezeLock.Release();
        }
    }

    /// <summary>
    /// Opens a new connection from _connectionString and configures it. If opening or configuring
    /// fails, the connection is disposed before the exception is rethrown, so the caller receives
    /// either a ready connection or an exception.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await ConfigureConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async Task ConfigureConnectionAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs SQLite's quick_check, which returns the single value ok for a healthy file and problem
    /// descriptions otherwise. Only the first value is read. Anything other than ok, compared
    /// without regard to case, raises CorruptDatabase, and a null result fails the same way.
    /// </summary>
    private static async Task VerifyIntegrityAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check;";
        string result = Convert.ToString(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture)!;
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new UsageStoreException(
                UsageStoreFailureKind.CorruptDatabase,
                "The personal usage database failed its integrity check.");
    }

    /// <summary>
    /// Switches the database to write-ahead logging, which SQLite keeps in the file across
    /// connections. It also sets synchronous=NORMAL for this connection, the usual setting with
    /// WAL, which trades some durability of the last commits on power loss for fewer disk syncs.
    /// </summary>
    private static async Task EnableWriteAheadLoggingAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
