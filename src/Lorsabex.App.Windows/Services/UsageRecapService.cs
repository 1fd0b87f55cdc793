/*
 * Builds weekly and monthly usage recaps from dictation history entries, treating each period as a
 * whole range of local calendar dates. GetMostRecentCompletedPeriod finds the last finished month,
 * or the last finished week under the culture's first day of week, before today.
 * GetAvailablePeriods walks back from that period with Previous until periods end before the
 * earliest entry. Build aggregates a chosen period and the one just before it through Aggregate,
 * then pairs their values into metrics with deltas. Every timestamp goes through ToLocalTime
 * before its date is taken, so filtering, grouping and streaks agree on day boundaries.
 */
using System.Globalization;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

public sealed class UsageRecapService
{
    public UsageRecapPeriod GetMostRecentCompletedPeriod(UsageRecapType type, DateTime today, CultureInfo culture)
    {
        if (type == UsageRecapType.Monthly)
        {
            // A monthly period runs from the first of the previous month to the day before the
            // first of the current month, whatever today's day is; today 15 March gives 1 February
            // through the last day of February.
            var currentMonth = new DateTime(today.Year, today.Month, 1);
            var previousMonth = currentMonth.AddMonths(-1);
            return new UsageRecapPeriod(type, previousMonth, currentMonth.AddDays(-1));
        }

        var firstDay = culture.DateTimeFormat.FirstDayOfWeek;
        // Adding 7 keeps the value non-negative before the modulo, so this counts the days since
        // the culture's week start. A Wednesday (3) with Monday (1) first gives offset 2, so the
        // previous completed week runs from Monday nine days back through the Sunday before.
        var offset = (7 + (int)today.DayOfWeek - (int)firstDay) % 7;
        var currentWeek = today.Date.AddDays(-offset);
        var previousWeek = currentWeek.AddDays(-7);
        return new UsageRecapPeriod(type, previousWeek, currentWeek.AddDays(-1));
    }

    /// <summary>
    /// An empty history yields an empty list. Otherwise the result holds up to maximum periods of
    /// each type, newest end first, with a week and a month ending on the same day ordered by Type
    /// value.
    /// </summary>
    public IReadOnlyList<UsageRecapPeriod> GetAvailablePeriods(IReadOnlyList<UsageHistoryEntry> entries, DateTime today, CultureInfo culture, int maximum = 18)
    {
        if (entries.Count == 0)
        {
            return [];
        }

        var firstEntryDate = entries.Min(entry => entry.Timestamp.ToLocalTime().Date);
        var periods = new List<UsageRecapPeriod>();
        foreach (var type in new[] { UsageRecapType.Monthly, UsageRecapType.Weekly })
        {
            // The loop runs while a candidate's End is on or after the first entry's local date,
            // so a period that only partly covers the earliest entry is still offered. The
            // per-type count keeps months from using up the weeks' quota.
            for (var candidate = GetMostRecentCompletedPeriod(type, today, culture);
                 candidate.End >= firstEntryDate && periods.Count(item => item.Type == type) < maximum;
                 candidate = Previous(candidate))
            {
                periods.Add(candidate);
            }
        }

        return periods.OrderByDescending(period => period.End).ThenBy(period => period.Type).ToArray();
    }

    public UsageRecap Build(UsageRecapPeriod period, IReadOnlyList<UsageHistoryEntry> allEntries, CultureInfo culture)
    {
        var previousPeriod = Previous(period);
        var entries = InPeriod(allEntries, period).ToArray();
        var previousEntries = InPeriod(allEntries, previousPeriod).ToArray();
        // A comparison exists only when some entry predates this period. Without one, the previous
        // values, deltas and texts are null, the improvement flag is false, and the recap is
        // marked as having no comparison, even though the previous period is still aggregated.
        var comparisonAvailable = allEntries.Any(entry => entry.Timestamp.ToLocalTime().Date < period.Start);
        var aggregate = Aggregate(entries, period, culture);
        var previousAggregate = Aggregate(previousEntries, previousPeriod, culture);
        var comparisonName = period.Type == UsageRecapType.Monthly ? "last month" : "last week";

        // The improvement flag needs both improvement=true and a rise over the previous period;
        // total dictation time and average session length pass false, so a rise in them is never
        // flagged.
        UsageRecapMetric Metric(string name, string value, string unit, double numeric, double previousValue, string deltaUnit, bool improvement) =>
            new(
                name,
                value,
                unit,
                numeric,
                comparisonAvailable ? previousValue : null,
                comparisonAvailable ? numeric - previousValue : null,
                comparisonAvailable ? FormatDelta(numeric - previousValue, deltaUnit, comparisonName, culture) : null,
                comparisonAvailable && improvement && numeric - previousValue > 0);

        // The delta units "saved" and "dictation" make FormatDelta print the difference as a
        // duration; every other unit prints a rounded count followed by the unit.
        var metrics = new[]
        {
            Metric("Words dictated", aggregate.Words.ToString("N0", culture), "words dictated", aggregate.Words, previousAggregate.Words, "words", true),
            Metric("Longest streak", aggregate.LongestStreak.ToString("N0", culture), aggregate.LongestStreak == 1 ? "day · longest streak" : "days · longest streak", aggregate.LongestStreak, previousAggregate.LongestStreak, "days", true),
            Metric("Average dictation speed", aggregate.AverageWpm.ToString("N0", culture), "WPM · average dictation speed", aggregate.AverageWpm, previousAggregate.AverageWpm, "WPM", true),
            Metric("Dictation sessions", aggregate.Sessions.ToString("N0", culture), "dictation sessions", aggregate.Sessions, previousAggregate.Sessions, "sessions", true),
            Metric("Estimated time saved", FormatDuration(aggregate.TimeSavedSeconds), "estimated time saved", aggregate.TimeSavedSeconds, previousAggregate.TimeSavedSeconds, "saved", true),
            Metric("Active days", aggregate.ActiveDays.ToString("N0", culture), aggregate.ActiveDays == 1 ? "active day" : "active days", aggregate.ActiveDays, previousAggregate.ActiveDays, "days", true),
            Metric("Total dictation time", FormatDuration(aggregate.DurationSeconds), "total dictation time", aggregate.DurationSeconds, previousAggregate.DurationSeconds, "dictation", false),
            Metric("Average session length", FormatDuration(aggregate.AverageSessionSeconds), "average session length", aggregate.AverageSessionSeconds, previousAggregate.AverageSessionSeconds, "dictation", false)
        };

        var title = period.Type == UsageRecapType.Monthly ? "Your month in review" : "Your week in review";
        // A monthly label shows month and year. A weekly label shows the start's day and month, a
        // dash, then the end's day, month and year.
        var label = period.Type == UsageRecapType.Monthly
            ? period.Start.ToString("MMMM yyyy", culture)
            : period.Start.ToString("d MMMM", culture) + "–" + period.End.ToString("d MMMM yyyy", culture);
        return new UsageRecap(
            period,
            title,
            label,
            entries.Length > 0,
            !comparisonAvailable,
            metrics,
            aggregate.MostActiveWeekday,
            aggregate.MostActiveTime,
            aggregate.BestDay,
            aggregate.BestDayWords,
            aggregate.DayWords);
    }

    /// <summary>
    /// Both bounds are inclusive and compared as dates, so an entry at any hour of the End date
    /// still counts.
    /// </summary>
    private static IEnumerable<UsageHistoryEntry> InPeriod(IEnumerable<UsageHistoryEntry> entries, UsageRecapPeriod period) =>
        entries.Where(entry =>
        {
            var date = entry.Timestamp.ToLocalTime().Date;
            return date >= period.Start && date <= period.End;
        });

    /// <summary>
    /// The monthly branch ends the day before the current start, so it covers the whole previous
    /// month whatever its length. The weekly branch shifts both ends back seven days.
    /// </summary>
    private static UsageRecapPeriod Previous(UsageRecapPeriod period) => period.Type == UsageRecapType.Monthly
        ? new UsageRecapPeriod(period.Type, period.Start.AddMonths(-1), period.Start.AddDays(-1))
        : new UsageRecapPeriod(period.Type, period.Start.AddDays(-7), period.End.AddDays(-7));

    private sealed record AggregateResult(
        int Words,
        int Sessions,
        int ActiveDays,
        int LongestStreak,
        int AverageWpm,
        double DurationSeconds,
        double AverageSessionSeconds,
        double TimeSavedSeconds,
        string MostActiveWeekday,
        string MostActiveTime,
        DateTime? BestDay,
        int BestDayWords,
        IReadOnlyList<UsageRecapDay> DayWords);

    private static AggregateResult Aggregate(
        IReadOnlyList<UsageHistoryEntry> entries,
        UsageRecapPeriod period,
        CultureInfo culture)
    {
        // Each group is one local day with entries. The group count is the active-day total, and
        // the keys feed the streak and the best-day search.
        var days = entries.GroupBy(entry => entry.Timestamp.ToLocalTime().Date).ToArray();
        var words = entries.Sum(entry => entry.WordCount ?? 0);
        var duration = entries.Sum(entry => entry.SpeechDurationSeconds ?? 0);
        // Speed uses only entries that have a word count and a positive speech duration, so
        // entries missing either don't dilute it. 300 words over 120 seconds gives 300 / 120 * 60
        // = 150 WPM.
        var wpmEntries = entries.Where(entry => entry.WordCount.HasValue && entry.SpeechDurationSeconds is > 0).ToArray();
        var wpmWords = wpmEntries.Sum(entry => entry.WordCount ?? 0);
        var wpmDuration = wpmEntries.Sum(entry => entry.SpeechDurationSeconds ?? 0);
        var longestStreak = LongestStreak(days.Select(day => day.Key));
        // The best day is the date with the most words, and ties go to the earlier date. With no
        // entries this is null, so BestDay is null and BestDayWords is 0.
        var bestDay = days
            .Select(day => new { Date = day.Key, Words = day.Sum(entry => entry.WordCount ?? 0) })
            .OrderByDescending(day => day.Words)
            .ThenBy(day => day.Date)
            .FirstOrDefault();

        // The most active weekday and hour are chosen by entry count, not words. Ties go to the
        // lower DayOfWeek value, Sunday first, or to the earlier hour.
        var weekday = entries.Count == 0
            ? "Not available"
            : entries
                .GroupBy(entry => entry.Timestamp.ToLocalTime().DayOfWeek)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key)
                .First().Key.ToString();
        int? hour = entries.Count == 0
            ? null
            : entries
                .GroupBy(entry => entry.Timestamp.ToLocalTime().Hour)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key)
                .First().Key;
        // The hour is formatted as a short time on today's date in the culture; hour 14 under
        // en-US shows "2:00 PM".
        var timeLabel = hour is { } value ? DateTime.Today.AddHours(value).ToString("t", culture) : "Not available";
        // This yields one row per calendar day from Start through End inclusive, so a week gives
        // seven rows and a day without entries gets zero words.
        var daily = Enumerable.Range(0, (period.End - period.Start).Days + 1)
            .Select(offset => period.Start.AddDays(offset))
            .Select(date =>
            {
                var match = days.FirstOrDefault(day => day.Key == date);
                return new UsageRecapDay(date, match is null ? 0 : match.Sum(entry => entry.WordCount ?? 0));
            })
            .ToArray();

        // Average session length divides total speech duration by all entries, including those
        // without a duration. With no entries, the average and the WPM both come out as 0 rather
        // than dividing by zero.
        return new AggregateResult(
            words,
            entries.Count,
            days.Length,
            longestStreak,
            wpmDuration > 0 ? (int)Math.Round(wpmWords / wpmDuration * 60) : 0,
            duration,
            entries.Count > 0 ? duration / entries.Count : 0,
            entries.Sum(entry => entry.TimeSavedSeconds ?? 0),
            weekday,
            timeLabel,
            bestDay?.Date,
            bestDay?.Words ?? 0,
            daily);
    }

    /// <summary>
    /// Duplicates are removed and dates sorted first; a gap of more than one day resets the run to
    /// 1. Dates 1, 2, 3, 5 and 6 give 3, and no dates give 0.
    /// </summary>
    private static int LongestStreak(IEnumerable<DateTime> dates)
    {
        var ordered = dates.Distinct().OrderBy(date => date).ToArray();
        var longest = 0;
        var current = 0;
        DateTime? previous = null;
        foreach (var date in ordered)
        {
            current = previous.HasValue && date == previous.Value.AddDays(1) ? current + 1 : 1;
            longest = Math.Max(longest, current);
            previous = date;
        }

        return longest;
    }

    private static string FormatDelta(double delta, string unit, string comparisonName, CultureInfo culture)
    {
        // A difference under half a unit counts as no change, so 150 against 150.3 WPM, or 0.4
        // seconds of duration, reads "No change".
        if (Math.Abs(delta) < 0.5)
        {
            return "No change vs. " + comparisonName;
        }

        var direction = delta > 0 ? "▲" : "▼";
        var magnitude = Math.Abs(delta);

        string formattedMagnitude;
        if (unit == "saved" || unit == "dictation")
        {
            formattedMagnitude = FormatDuration(magnitude);
        }
        else
        {
            // N0 rounds the magnitude and the arrow carries the sign, so a delta of -12 words
            // gives "▼ 12 words vs. last week".
            formattedMagnitude = magnitude.ToString("N0", culture) + " " + unit;
        }

        return $"{direction} {formattedMagnitude} vs. {comparisonName}";
    }

    /// <summary>
    /// Negative input is clamped to zero, and hours and minutes are truncated rather than rounded:
    /// 3725 gives "1 h 2 min", 90 gives "1 min" and 45 gives "45 sec".
    /// </summary>
    public static string FormatDuration(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (time.TotalHours >= 1)
        {
            return $"{(int)time.TotalHours} h {time.Minutes} min";
        }
        if (time.TotalMinutes >= 1)
        {
            return $"{(int)time.TotalMinutes} min";
        }

        return $"{Math.Max(0, time.Seconds)} sec";
    }
}
