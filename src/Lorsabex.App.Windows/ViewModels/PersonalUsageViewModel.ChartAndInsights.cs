/*
 * Turns dictation usage history into chart buckets, summary text and weekly insight figures for
 * the personal usage view. BuildChart reads the selected period and metric from the rest of the
 * class, groups entries by local-date bucket, and rebuilds ChartPoints and ChartSummary with a
 * point for every bucket, including empty ones. Static helpers derive the period start, the UTC
 * query ranges for detail and comparison data, bucket boundaries and display strings.
 * CalculateInsights measures the current week to date against the same moment of the prior week
 * and derives goal progress, best day and best weekday.
 */
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Dictation;
using System.Globalization;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class PersonalUsageViewModel : ViewModelBase, IViewActivationAware
{
    /// <summary>
    /// Maps a value to a heatmap level from 0 to 5. Zero or negative values give 0, and values at
    /// or above the maximum give 5. Anything in between is scaled to five, rounded away from zero
    /// and clamped to 1..4. For example, 3 of 10 gives 1.5, which rounds to 2. A value of 0.5 of 10
    /// rounds to 0 and is lifted to 1. A value of 9.5 of 10 rounds to 5 and is held at 4.
    /// </summary>
    internal static int HeatmapLevel(double value, double maximum) =>
        value <= 0 || maximum <= 0 ? 0 :
        value >= maximum ? 5 :
        Math.Clamp((int)Math.Round(value / maximum * 5d, MidpointRounding.AwayFromZero), 1, 4);

    private void BuildChart(DateTime start, DateTime today,
        IReadOnlyList<UsageHistoryEntry> selected)
    {
        // Cleared first so each rebuild replaces the points instead of appending to them.
        ChartPoints.Clear();
        
        var granularity = GetChartGranularity(_selectedPeriod, start, today);

        // Timestamps are converted to local time before taking the date, so buckets line up with
        // the local start and today dates. Each key is a bucket start, and each value is that
        // bucket's metric total.
        var groups = selected
            .GroupBy(e =>
            {
                var localTimestamp = e.Timestamp.ToLocalTime();
                return GetChartBucketStart(localTimestamp.Date, granularity);
            })
            .ToDictionary(g => g.Key, g => MetricValue(g, _selectedMetric.Value));

        var bucketStarts = new List<DateTime>();
        // Starts from the bucket containing start, which can fall before start, for example the
        // first of the month. It keeps stepping while the bucket start is not after today, so
        // buckets with no entries still get a point.
        for (var bucketStart = GetChartBucketStart(start, granularity); bucketStart <= today;
             bucketStart = GetNextChartBucketStart(bucketStart, granularity))
        {
            bucketStarts.Add(bucketStart);
        }

        // The floor of 1 keeps the height division below from dividing by zero. DefaultIfEmpty
        // covers the case of no buckets at all.
        var peak = Math.Max(1, bucketStarts.Select(d =>
            groups.GetValueOrDefault(d)).DefaultIfEmpty(0).Max());

        // Spaces the axis labels to give roughly six of them. With 30 buckets, the step is
        // ceil(29/5) = 6, so indexes 0, 6, 12, 18, 24 and the last, 29, are labelled. With 7
        // buckets, the step is 2.
        var step = Math.Max(1, (int)Math.Ceiling((bucketStarts.Count - 1) / 5d));
        
        for (var i = 0; i < bucketStarts.Count; i++)
        {
            var bucketStart = bucketStarts[i];
            var value = groups.GetValueOrDefault(bucketStart);
            // The last day of the bucket is the day before the next bucket starts.
            var bucketEnd = GetNextChartBucketStart(bucketStart, granularity).AddDays(-1);
            
            // The bucket range is clipped to start..today, so tooltip text never names days
            // outside the period.
            var rangeStart = bucketStart < start ? start : bucketStart;
            var rangeEnd = bucketEnd > today ? today : bucketEnd;

            var periodText = rangeStart == rangeEnd
                ? rangeStart.ToString("D", CultureInfo.CurrentCulture)
                : rangeStart.ToString("D", CultureInfo.CurrentCulture) + " to " + rangeEnd.ToString("D", CultureInfo.CurrentCulture);
                
            // Only the first, the last and every step-th bucket get a label, and the rest get an
            // empty string. Day labels use the clipped date, and other granularities use
            // FormatChartBucketLabel.
            var label = i == 0 || i == bucketStarts.Count - 1 || i % step == 0
                ? granularity == UsageChartGranularity.Day
                    ? rangeStart.ToString("MMM d", CultureInfo.CurrentCulture)
                    : FormatChartBucketLabel(bucketStart, granularity, _selectedPeriod)
                : string.Empty;
                
            // Bar height is a 2-unit stub for empty buckets. Otherwise it is proportional to the
            // peak on a 112 scale, never below 6. For example, a value of 5 with a peak of 20
            // gives 28.
            ChartPoints.Add(new UsageChartPoint(label, value,
                value <= 0 ? 2 : Math.Max(6, value / peak * 112),
                $"{periodText}: {FormatMetric(value, _selectedMetric.Value)}"));
        }
        // The total is computed over all selected entries directly, not by summing the bucket
        // values.
        var total = selected.Count == 0 ? 0 : MetricValue(selected, _selectedMetric.Value);
        // For all time, the summary names the actual date range, because no fixed label describes
        // it.
        var periodScope = _selectedPeriod == UsagePeriod.AllTime
            ? "all retained history from " + start.ToString("d", CultureInfo.CurrentCulture) + " to " + today.ToString("d", CultureInfo.CurrentCulture)
            : SelectedPeriodLabel;
        ChartSummary = selected.Count == 0
            ? "No usage data is available for this period."
            : $"{FormatMetric(total, _selectedMetric.Value)} across {selected.Count:N0} sessions · {periodScope.ToLower(CultureInfo.CurrentCulture)}";
    }

    /// <summary>
    /// Returns the first local day of the window, which includes today. Last12Months moves to the
    /// first of the current month and then back 11 months, so 15 March gives 1 April of the prior
    /// year. AllTime uses the earliest local entry date that is not after today, or today when
    /// there is none.
    /// </summary>
    internal static DateTime GetStartDate(UsagePeriod period, DateTime today,
        IReadOnlyList<UsageHistoryEntry> entries) =>
        period switch
        {
            UsagePeriod.Last7Days => today.AddDays(-6),
            UsagePeriod.Last30Days => today.AddDays(-29),
            UsagePeriod.Last12Months => today.AddDays(1 - today.Day).AddMonths(-11),
            UsagePeriod.AllTime => entries.Where(e =>
                    { var localTimestamp = e.Timestamp.ToLocalTime(); return localTimestamp.Date <= today; })
                .Select(e =>
                { var localTimestamp = e.Timestamp.ToLocalTime(); return localTimestamp.Date; })
                .DefaultIfEmpty(today).Min(),
            _ => today
        };

    /// <summary>
    /// For AllTime, both bounds are null, meaning unbounded. Every other period gets the same span:
    /// from local midnight on the first of the month twelve months back to the start of tomorrow,
    /// with the end exclusive. Both bounds are converted to UTC offsets. For example, 15 March
    /// gives 1 March of the prior year.
    /// </summary>
    internal static (DateTimeOffset? From, DateTimeOffset? To) GetDetailQueryRange(UsagePeriod period, DateTime today)
    {
        if (period == UsagePeriod.AllTime)
            return (null, null);

        var firstMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-12);
        var exclusiveEnd = today.Date.AddDays(1);
        var zone = TimeZoneInfo.Local;

        return (
            new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(firstMonth, zone), TimeSpan.Zero),
            new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(exclusiveEnd, zone), TimeSpan.Zero));
    }

    /// <summary>
    /// Builds the window of equal length that ends exactly where the current window begins. For
    /// Last7Days on 10 January, the current window is 4–11 January, exclusive, so the comparison is
    /// 28 December to 4 January. Entries are passed empty because only AllTime needs them, and that
    /// case returns null.
    /// </summary>
    internal static (DateTimeOffset From, DateTimeOffset To)? GetComparisonQueryRange(
        UsagePeriod period, DateTime today)
    {
        if (period == UsagePeriod.AllTime)
            return null;

        var currentStart = GetStartDate(period, today.Date, Array.Empty<UsageHistoryEntry>());
        var currentEndExclusive = today.Date.AddDays(1);
        // For Last12Months, the length varies with the lengths of the months involved, so the
        // previous start is not always a month boundary.
        var length = currentEndExclusive - currentStart;
        var previousStart = currentStart - length;
        var zone = TimeZoneInfo.Local;

        return (
            new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(previousStart, zone), TimeSpan.Zero),
            new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(currentStart, zone), TimeSpan.Zero));
    }

    /// <summary>
    /// Phrase used when naming the previous window in comparison text.
    /// </summary>
    private static string GetComparisonPeriodLabel(UsagePeriod period) => period switch
    {
        UsagePeriod.Last7Days => "7 days",
        UsagePeriod.Last30Days => "30 days",
        UsagePeriod.Last12Months => "12-month period",
        _ => "period"
    };

    /// <summary>
    /// Fixed periods map directly to a granularity. AllTime scales with its span: up to 31
    /// inclusive days gives Day, up to 24 months touched gives Month, up to 96 months gives
    /// Quarter, and longer spans give Year.
    /// </summary>
    internal static UsageChartGranularity GetChartGranularity(UsagePeriod period, DateTime start, DateTime end)
    {
        if (period != UsagePeriod.AllTime)
        {
            return period switch
            {
                UsagePeriod.Last12Months => UsageChartGranularity.Month,
                _ => UsageChartGranularity.Day
            };
        }

        var days = (end.Date - start.Date).Days + 1;
        if (days <= 31)
            return UsageChartGranularity.Day;

        // Counts calendar months touched, inclusive. For example, 10 January 2020 to 5 March 2022
        // gives 24 + 3 − 1 + 1 = 27, which yields Quarter.
        var months = ((end.Year - start.Year) * 12) + end.Month - start.Month + 1;
        if (months <= 24)
            return UsageChartGranularity.Month;

        return months <= 96 ? UsageChartGranularity.Quarter : UsageChartGranularity.Year;
    }

    /// <summary>
    /// Integer division snaps a month to the start of its quarter. August (8) gives 7 / 3 = 2, then
    /// 2 × 3 + 1 = 7, which is July.
    /// </summary>
    private static DateTime GetChartBucketStart(DateTime date, UsageChartGranularity granularity) => granularity switch
    {
        UsageChartGranularity.Day => date.Date,
        UsageChartGranularity.Month => new DateTime(date.Year, date.Month, 1),
        UsageChartGranularity.Quarter => new DateTime(date.Year, ((date.Month - 1) / 3 * 3) + 1, 1),
        UsageChartGranularity.Year => new DateTime(date.Year, 1, 1),
        _ => date.Date
    };

    private static DateTime GetNextChartBucketStart(DateTime bucketStart, UsageChartGranularity granularity) =>
        granularity switch
        {
            UsageChartGranularity.Day => bucketStart.AddDays(1),
            UsageChartGranularity.Month => bucketStart.AddMonths(1),
            UsageChartGranularity.Quarter => bucketStart.AddMonths(3),
            UsageChartGranularity.Year => bucketStart.AddYears(1),
            _ => bucketStart.AddDays(1)
        };

    /// <summary>
    /// Month labels include a two-digit year for AllTime, because that range can span years.
    /// BuildChart formats Day labels itself rather than using this method.
    /// </summary>
    private static string FormatChartBucketLabel(DateTime bucketStart, UsageChartGranularity granularity,
        UsagePeriod period) => granularity switch
        {
            UsageChartGranularity.Day => bucketStart.ToString("ddd d", CultureInfo.CurrentCulture),
            UsageChartGranularity.Month => period == UsagePeriod.AllTime
                ? bucketStart.ToString("MMM yy", CultureInfo.CurrentCulture)
                : bucketStart.ToString("MMM", CultureInfo.CurrentCulture),
            UsageChartGranularity.Quarter => $"Q{((bucketStart.Month - 1) / 3) + 1} {bucketStart.Year}",
            UsageChartGranularity.Year => bucketStart.Year.ToString(CultureInfo.CurrentCulture),
            _ => bucketStart.ToString("d", CultureInfo.CurrentCulture)
        };

    private static string GetPeriodLabel(UsagePeriod period) => period switch
    {
        UsagePeriod.Last7Days => "Last 7 days",
        UsagePeriod.Last30Days => "Last 30 days",
        UsagePeriod.Last12Months => "Last 12 months",
        UsagePeriod.AllTime => "All time",
        _ => "Selected period"
    };

    /// <summary>
    /// Null fields count as zero, while the session count includes entries whose fields are null.
    /// </summary>
    private static DailyTotals AggregateDay(IEnumerable<UsageHistoryEntry> entries) =>
        new(entries.Sum(e => e.SpeechDurationSeconds ?? 0), entries.Sum(e => e.WordCount ?? 0),
            entries.Count(), entries.Sum(e => e.TimeSavedSeconds ?? 0));

    /// <summary>
    /// Duration and time saved are stored in seconds and reported in minutes. Sessions is the
    /// number of entries.
    /// </summary>
    private static double MetricValue(IEnumerable<UsageHistoryEntry> entries, UsageMetric metric) =>
        metric switch
        {
            UsageMetric.Duration => entries.Sum(e => e.SpeechDurationSeconds ?? 0) / 60d,
            UsageMetric.Words => entries.Sum(e => e.WordCount ?? 0),
            UsageMetric.Sessions => entries.Count(),
            UsageMetric.TimeSaved => entries.Sum(e => e.TimeSavedSeconds ?? 0) / 60d,
            _ => 0
        };

    private static string FormatMetric(double value, UsageMetric metric) => metric switch
    {
        UsageMetric.Duration => $"{value:N1} minutes dictated",
        UsageMetric.Words => $"{value:N0} words",
        UsageMetric.Sessions => $"{value:N0} sessions",
        UsageMetric.TimeSaved => $"{value:N1} minutes saved",
        _ => value.ToString("N0", CultureInfo.CurrentCulture),
    };

    /// <summary>
    /// The minute-based metrics show one decimal place, and counts show whole numbers.
    /// </summary>
    private static string FormatMetricValue(double value, UsageMetric metric) =>
        metric is not UsageMetric.Duration and not UsageMetric.TimeSaved
            ? value.ToString("N0", CultureInfo.CurrentCulture)
            : value.ToString("N1", CultureInfo.CurrentCulture);

    /// <summary>
    /// The singular form is chosen with a small tolerance, because the value arrives as a double.
    /// </summary>
    private static string FormatActivityWaveMetric(double value, UsageMetric metric) =>
        metric switch
        {
            UsageMetric.Duration => $"{value:N1} min",
            UsageMetric.Words => $"{value:N0} words",
            UsageMetric.Sessions => $"{value:N0} {(Math.Abs(value - 1) < 0.0001 ? "session" : "sessions")}",
            UsageMetric.TimeSaved => $"{value:N1} min saved",
            _ => value.ToString("N0", CultureInfo.CurrentCulture)
        };

    /// <summary>
    /// Under an hour, the value is rounded to seconds or minutes. Longer values use whole hours
    /// plus the rounded remaining minutes. For example, 3725 seconds gives 1 hr and 125 s, which
    /// rounds to "1 hr 2 min".
    /// </summary>
    private static string FormatDuration(double seconds) => seconds switch
    {
        < 60 => $"{Math.Round(seconds):N0} sec",
        < 3_600 => $"{Math.Round(seconds / 60):N0} min",
        _ => $"{Math.Floor(seconds / 3_600):N0} hr {Math.Round(seconds % 3_600 / 60):N0} min"
    };

    /// <summary>
    /// Returns the longest run of consecutive days, and 0 for no dates. Days must be exactly one
    /// day apart as DateTime values, so any time-of-day component takes part in the comparison. For
    /// example, 1, 2, 3, 5 and 6 January give 3.
    /// </summary>
    internal static int CalculateLongestStreak(IEnumerable<DateTime> dates)
    {
        var days = dates.Distinct().OrderBy(d => d).ToArray();
        var longest = 0;
        var current = 0;
        DateTime? previous = null;
        foreach (var day in days)
        {
            current = previous.HasValue && day == previous.Value.AddDays(1) ? current + 1 : 1;
            longest = Math.Max(longest, current);
            previous = day;
        }
        return longest;
    }

    /// <summary>
    /// The current window runs from the start of the week to now. The prior window covers the same
    /// span shifted back seven days, ending at the same time of day, so partial weeks are compared
    /// fairly.
    /// </summary>
    internal static UsageInsights CalculateInsights(
        IReadOnlyList<UsageHistoryEntry> entries, DateTimeOffset now,
        DayOfWeek firstDayOfWeek, WeeklyGoalMode goalMode, int? customWeeklyGoal)
    {
        var localNow = now.ToLocalTime();
        var weekStart = StartOfWeek(localNow.Date, firstDayOfWeek);
        var currentCutoff = localNow.DateTime;
        var priorStart = weekStart.AddDays(-7);
        var priorCutoff = currentCutoff.AddDays(-7);

        // Entries are converted to local time, and those later than now are dropped. Every figure
        // below, including best day and best weekday, uses this filtered set.
        var localEntries = entries.Select(entry =>
        {
            var local = entry.Timestamp.ToLocalTime();
            return new LocalUsageEntry(entry, local.DateTime);
        }).Where(item => item.LocalTimestamp <= currentCutoff).ToArray();
        var current = localEntries.Where(item => item.LocalTimestamp >= weekStart).ToArray();
        var prior = localEntries
            .Where(item => item.LocalTimestamp >= priorStart && item.LocalTimestamp <= priorCutoff)
            .ToArray();

        var currentWords = current.Sum(item => item.Entry.WordCount ?? 0);
        var priorWords = prior.Sum(item => item.Entry.WordCount ?? 0);
        var sessionsWithWords = current.Count(item => item.Entry.WordCount.HasValue);
        // The goal calculator receives the unfiltered entries and the original instant, not the
        // local cutoff.
        var recommended = WeeklyGoalCalculator.Calculate(entries, now, firstDayOfWeek);
        var nextWeekProjection = WeeklyGoalCalculator.CalculateNextWeekProjection(entries, now, firstDayOfWeek);
        // A custom goal applies only in Custom mode with a positive value. Otherwise the
        // recommendation for this week is used, and the target falls back to next week's
        // projection.
        var weeklyGoalWords = goalMode == WeeklyGoalMode.Custom
            && customWeeklyGoal is > 0
                ? customWeeklyGoal.Value
                : recommended.Words;
        var targetWeeklyGoalWords = goalMode == WeeklyGoalMode.Custom
            && customWeeklyGoal is > 0
                ? customWeeklyGoal.Value
                : nextWeekProjection.Words;
        // Progress is a percentage capped at 100. For example, 1500 of 2000 words gives 75.
        var completion = Math.Clamp(currentWords * 100d / weeklyGoalWords, 0, 100);
        var goalSentence = currentWords >= weeklyGoalWords
            ? $"Weekly goal reached · {currentWords - weeklyGoalWords:N0} words beyond your target"
            : $"{weeklyGoalWords - currentWords:N0} words to your goal";
        // The comparison appears only once the prior week had words by this point, which also
        // keeps FormatMomentum from dividing by zero.
        var comparison = priorWords <= 0
            ? "Keep dictating to unlock a comparison with last week."
            : FormatMomentum(currentWords, priorWords);

        // Active days are local dates whose summed word counts are positive. Entries without a
        // word count are ignored here.
        var activeDays = localEntries
            .Where(item => item.Entry.WordCount.HasValue)
            .GroupBy(item => item.LocalTimestamp.Date)
            .Select(group => new { Date = group.Key, Words = group.Sum(item => item.Entry.WordCount ?? 0) })
            .Where(day => day.Words > 0)
            .ToArray();
        // Ties on word count go to the earlier date.
        var bestDay = activeDays
            .OrderByDescending(day => day.Words)
            .ThenBy(day => day.Date)
            .FirstOrDefault();
        var bestDayText = bestDay is null
            ? "More usage will reveal your personal best day."
            : $"{bestDay.Date:D} · {bestDay.Words:N0} words";
        // A weekday qualifies only with at least two active days on it. Ties on the average are
        // broken by DayOfWeek order, which starts with Sunday.
        var bestWeekday = activeDays
            .GroupBy(day => day.Date.DayOfWeek)
            .Where(group => group.Count() >= 2)
            .Select(group => new { Day = group.Key, Average = group.Average(day => day.Words) })
            .OrderByDescending(item => item.Average)
            .ThenBy(item => item.Day)
            .FirstOrDefault();
        var bestWeekdayText = bestWeekday is null
            ? "Use Lorsabex on the same weekday twice to reveal a pattern."
            : $"{CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(bestWeekday.Day)} · {bestWeekday.Average:N0} words on average";

        // Average words per session divides only by sessions that have a word count. The final
        // flag reports whether any session this week lacks a count.
        return new(currentWords, weeklyGoalWords, targetWeeklyGoalWords, completion, goalSentence,
            recommended.Words, recommended.BaselineWeekCount,
            current.Sum(item => item.Entry.TimeSavedSeconds ?? 0),
            current.Select(item => item.LocalTimestamp.Date).Distinct().Count(), current.Length,
            sessionsWithWords == 0 ? 0 : (int)Math.Round(currentWords / (double)sessionsWithWords),
            comparison, bestDayText, bestWeekdayText,
            bestDay is not null || bestWeekday is not null,
            current.Any(item => item.Entry.WordCount is null));
    }

    /// <summary>
    /// Counts the days back to the configured first weekday, with the +7 keeping the value
    /// non-negative. For a Wednesday with a Monday start, the offset is 2. For a Sunday with a
    /// Monday start, (0 − 1 + 7) % 7 = 6.
    /// </summary>
    private static DateTime StartOfWeek(DateTime date, DayOfWeek firstDayOfWeek)
    {
        var offset = ((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
        return date.AddDays(-offset);
    }

    /// <summary>
    /// The percentage is measured against the prior total, and callers pass a positive prior total.
    /// For example, 1200 against 1000 gives "20% more" and 200 additional words.
    /// </summary>
    private static string FormatMomentum(int currentWords, int priorWords)
    {
        var difference = currentWords - priorWords;
        var percentage = (int)Math.Round(Math.Abs(difference) * 100d / priorWords);
        return difference switch
        {
            > 0 => $"{percentage:N0}% more than this point last week · {difference:N0} additional words",
            < 0 => $"{percentage:N0}% below this point last week · {Math.Abs(difference):N0} fewer words",
            _ => "Matching your word total at this point last week."
        };
    }
}
