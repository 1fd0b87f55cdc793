/*
 * Turns a user's sessions into a daily streak summary. Sessions are deduplicated, placed on the
 * local calendar day they were completed, and rolled up per day into a qualification and evidence
 * level. Those days are walked backwards from today for the current streak and forwards for the
 * longest streak. Sessions that cannot be dated are kept apart and make any day within one UTC day
 * of them uncertain. DayOrNoRecordedUsage then reads a finished summary back one day at a time.
 */
namespace Lorsabex.Core.Usage;

public static class DailyStreakProjection
{
    public static DailyStreakSummary Calculate(
        IEnumerable<DailyStreakSourceSession> sessions,
        DateOnly today,
        StreakFreezeSnapshot? freezes = null,
        DailyStreakObservation? observation = null)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        freezes ??= StreakFreezeSnapshot.Empty;
        var grouped = new Dictionary<DateOnly, List<DailyStreakSourceSession>>();
        // Failed lookups are cached as null too, so each unresolvable zone id is looked up only
        // once.
        var cache = new Dictionary<string, TimeZoneInfo?>(StringComparer.Ordinal);
        var uncertain = false;
        var uncertainCompletions = new List<DateTimeOffset?>();
        // Duplicate session ids keep only their first row, so a repeated row is never counted
        // twice.
        foreach (var row in sessions.GroupBy(static row => row.SessionId, StringComparer.Ordinal).Select(static group => group.First()))
        {
            if (row.Precision == UsageRecordPrecision.LegacyReconstructed || row.TimeZoneIdAtStart == "legacy-unknown" || row.CompletedAtUtc is not { } completed)
            {
                uncertain = true;
                uncertainCompletions.Add(row.CompletedAtUtc);
                continue;
            }
            if (!cache.TryGetValue(row.TimeZoneIdAtStart, out var zone))
            {
                zone = TryFindTimeZone(row.TimeZoneIdAtStart);
                cache[row.TimeZoneIdAtStart] = zone;
            }
            if (zone is null)
            {
                uncertain = true;
                uncertainCompletions.Add(row.CompletedAtUtc);
                continue;
            }
            // The completion instant is read in the zone recorded at session start. A session
            // finishing at 23:30 local time counts on that local day even if UTC has already
            // rolled over.
            var localDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(completed, zone).DateTime);
            if (!grouped.TryGetValue(localDate, out var dayRows))
            {
                grouped[localDate] = dayRows = [];
            }
            dayRows.Add(row);
        }
        var recordedDays = grouped.OrderBy(static pair => pair.Key).Select(pair =>
        {
            var rows = pair.Value;
            // Null and negative word counts add zero, and the sum is a long so large totals cannot
            // overflow an int.
            var words = rows.Sum(static row => (long)Math.Max(0, row.WordCount ?? 0));
            var missing = rows.Any(static row => row.WordCount is null);
            // Only non-negative finite time-saved values are summed. If a day has none, its total
            // is null rather than zero.
            var valid = rows.Where(static row => row.TimeSavedSeconds is >= 0 and var value && double.IsFinite(value)).ToArray();
            var hasUncertainCompletion = uncertainCompletions.Any(completed => completed is null || CouldBelongTo(completed.Value, pair.Key));
            // Fifty words qualify even when some counts are missing, because clamped counts can
            // only add words. Below that, a missing count or an undated session that might belong
            // here makes the day Unknown.
            var qualification = words >= 50 ? DailyStreakQualification.Qualified
                : missing || hasUncertainCompletion ? DailyStreakQualification.Unknown
                : DailyStreakQualification.NoQualifyingUsageRecorded;
            return new DailyStreakDay(pair.Key, words, rows.Count, qualification, valid.Length == 0 ? null : valid.Sum(static row => row.TimeSavedSeconds!.Value),
                hasUncertainCompletion ? DailyStreakEvidence.Unavailable
                    : missing || valid.Length < rows.Count ? DailyStreakEvidence.Partial
                    : DailyStreakEvidence.Exact);
        }).ToArray();
        var byDate = recordedDays.ToDictionary(static day => day.LocalDate);
        var todayQualified = byDate.TryGetValue(today, out var todayDay) && todayDay.Qualification == DailyStreakQualification.Qualified;
        // An unqualified today does not break the streak yet, so counting starts from yesterday.
        var cursor = todayQualified ? today : today.AddDays(-1);
        int? current = 0;
        // Protected dates extend the walk but add nothing. Suppose today and yesterday qualified,
        // two days ago is protected, three days ago qualified and four days ago is empty: the
        // current streak is 3.
        while (byDate.TryGetValue(cursor, out var day) && day.Qualification == DailyStreakQualification.Qualified || freezes.ProtectedDates.Contains(cursor))
        {
            if (day is { Qualification: DailyStreakQualification.Qualified })
            {
                current = (current ?? 0) + 1;
            }
            cursor = cursor.AddDays(-1);
        }
        // The streak becomes null when the day that ended the walk, or today, could still qualify:
        // it is Unknown, or an undated session might fall on it.
        if (byDate.TryGetValue(cursor, out var uncertainDay) && uncertainDay.Qualification == DailyStreakQualification.Unknown || todayDay?.Qualification == DailyStreakQualification.Unknown || uncertainCompletions.Any(completed => completed is null || CouldBelongTo(completed.Value, cursor) || (!todayQualified && CouldBelongTo(completed.Value, today))))
        {
            current = null;
        }
        var longest = 0;
        var run = 0;
        DateOnly? previous = null;
        foreach (var date in recordedDays.Where(day => day.LocalDate <= today && day.Qualification == DailyStreakQualification.Qualified).Select(static day => day.LocalDate)
            .Concat(freezes.ProtectedDates.Where(day => day <= today)).Distinct().Order().ToArray())
        {
            // A gap resets the run, while protected dates bridge consecutive days without
            // counting. With the 1st, 2nd and 4th qualified and the 3rd protected, the longest
            // streak is 3.
            run = previous == date.AddDays(-1) ? run : 0;
            if (!freezes.ProtectedDates.Contains(date))
            {
                run++;
            }
            longest = Math.Max(longest, run);
            previous = date;
        }
        // The completeness flag is true only when no session was undatable and no day is Unknown.
        return new(recordedDays, current, longest, !uncertain && !recordedDays.Any(static day => day.Qualification == DailyStreakQualification.Unknown), uncertain, today,
            uncertainCompletions, freezes.ProtectedDates, freezes.AvailableFreezes) { Observation = observation };
    }

    public static DailyStreakDay DayOrNoRecordedUsage(DailyStreakSummary summary, DateOnly day)
    {
        // A protected date takes precedence over any recorded day.
        if (summary.ProtectedDates.Contains(day))
        {
            return new(day, 0, 0, DailyStreakQualification.Protected, null, DailyStreakEvidence.Exact);
        }
        var recorded = summary.RecordedDays.FirstOrDefault(row => row.LocalDate == day);
        if (recorded is not null)
        {
            return recorded;
        }
        return summary.UncertainCompletions.Any(completed => completed is null || CouldBelongTo(completed.Value, day))
            ? new(day, 0, 0, DailyStreakQualification.Unknown, null, DailyStreakEvidence.Unavailable)
            : new(day, 0, 0, DailyStreakQualification.NoQualifyingUsageRecorded, null, DailyStreakEvidence.Exact);
    }

    private static TimeZoneInfo? TryFindTimeZone(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (TimeZoneNotFoundException) { return null; }
        catch (InvalidTimeZoneException) { return null; }
    }

    private static bool CouldBelongTo(DateTimeOffset completed, DateOnly date)
    {
        var utcDate = DateOnly.FromDateTime(completed.UtcDateTime);
        // Any zone offset moves the local date at most one day from the UTC date, so the window is
        // that UTC day plus or minus one.
        return utcDate.DayNumber >= date.DayNumber - 1 && utcDate.DayNumber <= date.DayNumber + 1;
    }
}
