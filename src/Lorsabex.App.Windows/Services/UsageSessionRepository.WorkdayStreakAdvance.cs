/*
 * Advances the workday streak from recorded usage. It first checks the caller's UTC instant and
 * local date against the named timezone. Then, under its own lock, it reads the stored streak
 * state, the known days and the freeze-unavailable days in one short transaction. It builds one
 * input per local day, from the day after the stored baseline through today, preferring what was
 * stored for a day over current settings. It hands these to AdvanceWorkdayStreakAsync with a seed,
 * which is derived from the legacy daily streak when no state is stored and the caller gave none.
 */
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

public sealed partial class UsageSessionRepository : IUsageSessionRepository, IDisposable
{
    public async Task<WorkdayStreakResult> AdvanceWorkdayStreakFromUsageAsync(
        DateOnly today,
        DateTimeOffset nowUtc,
        string effectiveTimeZoneId,
        IReadOnlySet<DayOfWeek> eligibleWeekdays,
        bool collectionAvailable,
        WorkdayStreakSeed? migrationSeed = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(eligibleWeekdays);
        // An empty weekday set, an instant with a non-zero offset or a blank timezone id is
        // rejected before any lock or database work.
        if (eligibleWeekdays.Count == 0
            || nowUtc.Offset != TimeSpan.Zero
            || string.IsNullOrWhiteSpace(effectiveTimeZoneId))
        {
            throw Invalid("Workday streak scheduling requires eligible weekdays and a UTC instant.");
        }

        TimeZoneInfo timeZone;
        try
        {
            // Both lookup failures are rethrown through Invalid, so a bad timezone id reaches
            // callers as the same kind of error as the other checks.
            timeZone = TimeZoneInfo.FindSystemTimeZoneById(effectiveTimeZoneId);
        }
        catch (TimeZoneNotFoundException)
        {
            throw Invalid("The current workday timezone is unknown.");
        }
        catch (InvalidTimeZoneException)
        {
            throw Invalid("The current workday timezone is invalid.");
        }

        DateTimeOffset zoned = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        // today must equal the local date of nowUtc in that zone. For example, 23:30Z in a UTC+2
        // zone is 01:30 the next day, so today must be that next day.
        if (DateOnly.FromDateTime(zoned.DateTime) != today)
        {
            throw Invalid("The supplied local date does not match the current effective timezone.");
        }

        await _workdayUsageLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            bool needsMigration;
            DateOnly first;
            Dictionary<DateOnly, WorkdayStreakInput> knownDays;
            HashSet<DateOnly> unavailableDays;
            // The connection and transaction close at the end of this block, so the database isn't
            // held while sessions are read and the streak is computed.
            await using (SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                await using SqliteTransaction transaction = (SqliteTransaction)await connection
                    .BeginTransactionAsync(cancellationToken)
                    .ConfigureAwait(false);
                StoredWorkdayState? stored = await ReadWorkdayStateAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                needsMigration = stored is null;
                // With no stored state the replay starts at today. Otherwise it starts the day
                // after the baseline, so a baseline on the 10th starts the replay on the 11th.
                first = stored is null
                    ? today
                    : stored.BaselineDate.AddDays(1);
                IReadOnlyList<WorkdayStreakInput> days = await ReadWorkdayDaysAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                knownDays = days.ToDictionary(day => day.LocalDate);
                unavailableDays = await ReadFreezeDatesAsync(
                        connection,
                        transaction,
                        "StreakFreezeUnavailableDays",
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // When stored days run past today, those stored days are replayed as they are, in date
            // order, with no seed and nothing rebuilt for today.
            if (knownDays.Keys.Any(day => day > today))
            {
                if (migrationSeed is not null)
                {
                    throw Invalid("A migration seed cannot be supplied after workday activation.");
                }

                return await AdvanceWorkdayStreakAsync(
                        knownDays.Values
                            .OrderBy(day => day.LocalDate)
                            .ToArray(),
                        nowUtc,
                        null,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // A baseline on or after today leaves no day to replay. With the baseline on the 10th
            // and today the 10th, first is the 11th, so this throws.
            if (first > today)
            {
                throw Invalid("The current local date precedes the workday baseline.");
            }

            IReadOnlyList<DailyStreakSourceSession> sessions = await GetDailyStreakSourceAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // Only sessions completed at or before nowUtc count toward the legacy summary. That
            // summary feeds both the derived seed and each day's resolution.
            DailyStreakSummary legacy = DailyStreakProjection.Calculate(
                sessions.Where(session => session.CompletedAtUtc <= nowUtc),
                today);
            // A seed is derived from legacy only when no state is stored and the caller gave none.
            // Otherwise the caller's seed, possibly null, is passed on.
            WorkdayStreakSeed? seed = needsMigration && migrationSeed is null
                ? WorkdayStreakMigration.CreateSeed(legacy, today, eligibleWeekdays)
                : migrationSeed;

            List<WorkdayStreakInput> replay = [];
            // The range is inclusive at both ends, so first on a Monday and today on a Wednesday
            // give three inputs.
            for (DateOnly day = first; day <= today; day = day.AddDays(1))
            {
                WorkdayStreakInput? known = knownDays.GetValueOrDefault(day);
                // A stored day keeps its own timezone and eligibility. A day counts as
                // collection-available only if three things hold: its stored flag allows it (true
                // when the day isn't stored), the caller's flag allows it when the day is today,
                // and the day isn't marked freeze-unavailable.
                replay.Add(WorkdayStreakDayResolver.Resolve(
                    day,
                    known?.EffectiveTimeZoneId ?? effectiveTimeZoneId,
                    known?.IsEligible ?? eligibleWeekdays.Contains(day.DayOfWeek),
                    legacy,
                    (known?.CollectionAvailable ?? true)
                        && (day != today || collectionAvailable)
                        && !unavailableDays.Contains(day)));
            }

            return await AdvanceWorkdayStreakAsync(
                    replay,
                    nowUtc,
                    seed,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Released on every exit after the wait, including the Invalid throws and the early
            // return inside the try.
            _workdayUsageLock.Release();
        }
    }
}
