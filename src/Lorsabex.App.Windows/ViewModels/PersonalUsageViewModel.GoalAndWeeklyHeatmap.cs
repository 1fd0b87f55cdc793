/*
 * Handles the weekly word-goal editor and builds two usage views from the selected period and
 * metric: a compact heatmap of weekday by time-of-day band, and a full 7×24 weekly distribution
 * grid. Goal changes go through `_mainViewModel` and then `Rebuild`. Both views filter history
 * from `GetStartDate` through today and bucket it by local weekday and hour. Both order weekdays
 * from the current culture's first day of week. The heatmap reads `_expandedHeatmapGroups` to
 * decide which bands also get per-hour rows. The distribution prefers `_usageSessions` and falls
 * back to `_allEntries` when there are none.
 */
using System.Globalization;
using System.Linq;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class PersonalUsageViewModel : ViewModelBase, IViewActivationAware
{
    /// <summary>
    /// Parses the goal with the current culture and allows thousands separators, so in en-US
    /// "5,000" becomes 5000. On failure it only sets the message, leaving the editor open and the
    /// stored preference unchanged.
    /// </summary>
    private void SaveGoal()
    {
        // Both bounds are inclusive: 100 and 1,000,000 pass, while 99 and "1,000,001" are rejected
        // along with any non-integer text.
        if (!int.TryParse(
                GoalInput,
                NumberStyles.Integer | NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture,
                out var goal)
            || goal < 100
            || goal > 1_000_000)
        {
            GoalValidationMessage = "Enter a whole-number goal between 100 and 1,000,000 words.";
            return;
        }

        // The goal is stored before `Rebuild` runs, so the rebuilt values use the new custom goal.
        _mainViewModel.SetWeeklyGoalPreference(WeeklyGoalMode.Custom, goal);
        IsGoalEditorVisible = false;
        Rebuild();
    }

    private void UseAutomaticGoal()
    {
        // Automatic mode passes no explicit goal.
        _mainViewModel.SetWeeklyGoalPreference(WeeklyGoalMode.Automatic, null);
        IsGoalEditorVisible = false;
        Rebuild();
    }

    /// <summary>
    /// Raises change notifications for the goal and this-week insight properties so bindings read
    /// them again. A property left out of this list is not refreshed by this call.
    /// </summary>
    private void NotifyInsightProperties()
    {
        OnPropertyChanged(nameof(IsAutomaticWeeklyGoal));
        OnPropertyChanged(nameof(HasCustomWeeklyGoal));
        OnPropertyChanged(nameof(ShowGoalProgress));
        OnPropertyChanged(nameof(CurrentWeekWords));
        OnPropertyChanged(nameof(WeeklyGoal));
        OnPropertyChanged(nameof(WeeklyGoalProgress));
        OnPropertyChanged(nameof(WeeklyGoalHeadline));
        OnPropertyChanged(nameof(WeeklyGoalPercentage));
        OnPropertyChanged(nameof(WeeklyGoalOverflowStatus));
        OnPropertyChanged(nameof(WeeklyGoalStatus));
        OnPropertyChanged(nameof(WeeklyGoalBasisText));
        OnPropertyChanged(nameof(NextWeekGoalText));
        OnPropertyChanged(nameof(GoalEditButtonText));
        OnPropertyChanged(nameof(WeeklyGoalAutomationHelpText));
        OnPropertyChanged(nameof(ThisWeekTimeSaved));
        OnPropertyChanged(nameof(ThisWeekActiveDays));
        OnPropertyChanged(nameof(ThisWeekSessions));
        OnPropertyChanged(nameof(ThisWeekAverageWordsPerSession));
        OnPropertyChanged(nameof(MomentumSummary));
        OnPropertyChanged(nameof(BestDaySummary));
        OnPropertyChanged(nameof(StrongestWeekdaySummary));
        OnPropertyChanged(nameof(HasPersonalPatterns));
        OnPropertyChanged(nameof(HasLimitedWordData));
    }

    private void BuildHeatmap(DateTime today)
    {
        HeatmapWeekdays.Clear();
        HeatmapRows.Clear();

        // Entries are kept when their local calendar date lies between `start` and `today`, both
        // inclusive.
        var start = GetStartDate(_selectedPeriod, today, _allEntries);
        var entries = _allEntries
            .Where(entry =>
            {
                var localDate = entry.Timestamp.ToLocalTime().Date;
                return localDate >= start && localDate <= today;
            })
            .ToArray();
        // Rotates the week to start on the culture's first day. With Monday (1), the offsets give
        // Monday through Saturday, then (1+6)%7 = 0, which is Sunday.
        var firstDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        var weekdays = Enumerable.Range(0, 7)
            .Select(offset => (DayOfWeek)(((int)firstDay + offset) % 7))
            .ToArray();
        foreach (var weekday in weekdays)
        {
            HeatmapWeekdays.Add(
                CultureInfo.CurrentCulture.DateTimeFormat.GetShortestDayName(weekday));
        }

        // The key is only weekday and hour, so entries from different weeks of the period land in
        // the same cell. `MetricValue` reduces each group to one number.
        var grouped = entries
            .GroupBy(entry =>
            {
                var local = entry.Timestamp.ToLocalTime();
                return (local.DayOfWeek, local.Hour);
            })
            .ToDictionary(group => group.Key, group => MetricValue(group, _selectedMetric.Value));

        // The scale maximum is the largest band total for any single weekday. Expanded single-hour
        // rows are shaded against this same band-level maximum, so they appear lighter than their
        // header.
        var bands = GetCompactHeatmapBands();
        var maximum = bands.SelectMany(band => weekdays.Select(weekday =>
                band.Hours.Sum(hour => grouped.GetValueOrDefault((weekday, hour)))))
            .DefaultIfEmpty(0)
            .Max();
        HeatmapMaximumLabel = FormatMetricValue(maximum, _selectedMetric.Value);

        // Every band gets a header row. An expanded band is followed by one row per hour, so an
        // expanded morning band adds six rows, 06:00–07:00 through 11:00–12:00.
        foreach (var band in bands)
        {
            var expanded = _expandedHeatmapGroups.Contains(band.Key);
            HeatmapRows.Add(BuildHeatmapRow(
                band.Key,
                band.TimeLabel,
                band.RangeLabel,
                band.Hours,
                isGroupHeader: true,
                isExpanded: expanded,
                grouped,
                weekdays,
                start,
                maximum));

            if (!expanded)
            {
                continue;
            }

            foreach (var hour in band.Hours)
            {
                // Hour rows carry their band's key and a one-hour list, so `BuildHeatmapRow` sums
                // exactly that hour.
                HeatmapRows.Add(BuildHeatmapRow(
                    band.Key,
                    FormatHourRange(hour, hour + 1),
                    string.Empty,
                    new[] { hour },
                    isGroupHeader: false,
                    isExpanded: true,
                    grouped,
                    weekdays,
                    start,
                    maximum));
            }
        }
    }

    private void BuildWeeklyDistribution(DateTime today)
    {
        WeeklyDistributionRows.Clear();
        WeeklyDistributionTimeAnchors.Clear();

        var start = GetStartDate(_selectedPeriod, today, _allEntries);
        // Session records are used whenever at least one exists. History entries are used only
        // when the session list is empty.
        var buckets = _usageSessions.Count > 0
            ? AggregateWeeklyTimeDistribution(_usageSessions, start, today, _selectedMetric.Value)
            : AggregateWeeklyTimeDistribution(_allEntries, start, today, _selectedMetric.Value);
        // Buckets flagged unavailable are left out of the thresholds, the maximum and the visible
        // total.
        var availableValues = buckets.Values
            .Where(bucket => !bucket.IsUnavailable)
            .Select(bucket => bucket.Value)
            .ToArray();
        var heatmapThresholds = CalculateYearHeatmapThresholds(availableValues);
        var maximum = availableValues.DefaultIfEmpty().Max();
        var visibleTotal = availableValues.Sum();
        var firstDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        var weekdays = Enumerable.Range(0, 7)
            .Select(offset => (DayOfWeek)(((int)firstDay + offset) % 7))
            .ToArray();
        // The peak is the first cell in display order (culture weekday order, then hour ascending)
        // whose available value equals the maximum, so ties go to the earliest cell shown. There
        // is no peak when the maximum is zero or less.
        var peakKey = maximum <= 0
            ? null as (DayOfWeek Weekday, int Hour)?
            : weekdays.SelectMany(weekday => Enumerable.Range(0, 24)
                    .Select(hour => (weekday, hour)))
                .First(key => !buckets.GetValueOrDefault(key).IsUnavailable
                              && buckets.GetValueOrDefault(key).Value == maximum);

        foreach (var weekday in weekdays)
        {
            var weekdayName = CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(weekday);
            var shortLabel = CultureInfo.CurrentCulture.DateTimeFormat.GetShortestDayName(weekday);
            var cells = new List<WeeklyDistributionCell>(24);
            for (var hour = 0; hour < 24; hour++)
            {
                var bucket = buckets.GetValueOrDefault((weekday, hour));
                var isPeak = peakKey is { } key && key.Weekday == weekday && key.Hour == hour;
                // Unavailable cells are level 0, and a positive value equal to the maximum is
                // forced to level 5. All other cells use the year-heatmap thresholds.
                var level = bucket.IsUnavailable
                    ? 0
                    : bucket.Value > 0 && bucket.Value >= maximum
                        ? 5
                        : YearHeatmapLevel(bucket.Value, heatmapThresholds);
                // This is the share of the visible total; for example, 30 out of a total of 120
                // gives 25.
                var percentage = visibleTotal > 0 ? bucket.Value / visibleTotal * 100 : 0;
                var equivalent = bucket.IsUnavailable
                    ? "data unavailable"
                    : FormatMetric(bucket.Value, _selectedMetric.Value);
                var intensity = isPeak
                    ? "peak activity"
                    : level == 0 ? "no activity" : $"activity level {level} of 5";
                var activityValue = bucket.IsUnavailable
                    ? "data unavailable"
                    : FormatActivityWaveMetric(bucket.Value, _selectedMetric.Value);
                // The last two arguments are a short value label and a longer spoken description
                // that combines range, value, session count, share and intensity.
                cells.Add(new WeeklyDistributionCell(
                    weekday,
                    hour,
                    bucket.Value,
                    bucket.SessionCount,
                    percentage,
                    level,
                    bucket.IsUnavailable,
                    isPeak,
                    $"{weekdayName} · {FormatHourLocalized(hour)} — {activityValue}",
                    $"{weekdayName}, {FormatHourRangeLocalized(hour)}, {equivalent}, {bucket.SessionCount:N0} sessions, {percentage:N1}% of visible usage, {intensity}"));
            }

            WeeklyDistributionRows.Add(new WeeklyDistributionRow(shortLabel, weekdayName, maximum, cells));
        }

        // Creates 24 anchors so spacing stays uniform, but only hours 0, 6, 12, 18 and 23 get
        // visible and spoken text.
        foreach (var hour in Enumerable.Range(0, 24))
        {
            var showLabel = hour is 0 or 6 or 12 or 18 or 23;
            WeeklyDistributionTimeAnchors.Add(new WeeklyDistributionTimeAnchor(
                hour,
                showLabel ? FormatHourLocalized(hour) : string.Empty,
                showLabel ? $"{FormatHourLocalized(hour)} time anchor" : string.Empty));
        }

        HasWeeklyDistributionPeak = peakKey is not null;
        WeeklyDistributionPeak = peakKey is { } peak
            ? $"Peak usage · {CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(peak.Weekday)} at {FormatHourLocalized(peak.Hour)} · {FormatMetric(maximum, _selectedMetric.Value)}"
            : string.Empty;
        // The empty message also shows when every bucket is unavailable, because the maximum then
        // defaults to 0.
        WeeklyDistributionEmptyMessage = maximum <= 0
            ? "Your weekly usage pattern will appear after you start dictating in this period."
            : string.Empty;
    }

    /// <summary>
    /// Aggregates history entries into weekday/hour buckets over the half-open window from the
    /// start date at 00:00 to the day after the end date at 00:00.
    /// </summary>
    internal static IReadOnlyDictionary<(DayOfWeek Weekday, int Hour), WeeklyDistributionBucket> AggregateWeeklyTimeDistribution(
        IReadOnlyList<UsageHistoryEntry> entries,
        DateTime periodStart,
        DateTime periodEnd,
        UsageMetric metric)
    {
        var values = new Dictionary<(DayOfWeek Weekday, int Hour), WeeklyDistributionAccumulator>();
        var start = DateTime.SpecifyKind(periodStart.Date, DateTimeKind.Unspecified);
        var endExclusive = DateTime.SpecifyKind(periodEnd.Date.AddDays(1), DateTimeKind.Unspecified);
        foreach (var entry in entries)
        {
            // Compares using local wall-clock time, so bucket hours match the user's clock.
            var localTimestamp = DateTime.SpecifyKind(
                entry.Timestamp.ToLocalTime().DateTime,
                DateTimeKind.Unspecified);
            if (localTimestamp < start || localTimestamp >= endExclusive)
            {
                continue;
            }

            // A non-finite duration or time-saved value counts as missing, just like null.
            var hasDuration = entry.SpeechDurationSeconds is { } speechSeconds
                              && double.IsFinite(speechSeconds);
            var hasSavedTime = entry.TimeSavedSeconds is { } savedSeconds
                               && double.IsFinite(savedSeconds);
            // Negative durations clamp to 0, and such entries are then treated as instantaneous.
            var duration = hasDuration
                ? Math.Max(0, entry.SpeechDurationSeconds!.Value)
                : 0;
            var distributesDuration = duration > 0;

            // Duration and time saved are converted from seconds to minutes. Sessions count 1 per
            // entry, and an unrecognised metric contributes 0.
            double metricValue = metric switch
            {
                UsageMetric.Duration => entry.SpeechDurationSeconds is null
                    ? 0
                    : duration / 60d,
                UsageMetric.Words => entry.WordCount ?? 0,
                UsageMetric.Sessions => 1,
                UsageMetric.TimeSaved => hasSavedTime
                    ? Math.Max(0, entry.TimeSavedSeconds!.Value) / 60d
                    : 0,
                _ => 0
            };
            // The sessions metric is never unavailable. The other metrics are unavailable when
            // their source value is missing or non-finite.
            var unavailable = metric switch
            {
                UsageMetric.Duration => !hasDuration,
                UsageMetric.Words => entry.WordCount is null,
                UsageMetric.TimeSaved => !hasSavedTime,
                _ => false,
            };
            // An entry without a positive duration is placed whole into the hour of its timestamp.
            if (!distributesDuration)
            {
                Add(localTimestamp, metricValue, 1, unavailable);
            }
            else
            {
                // Treats the timestamp as the session's end, clips the session to the window and
                // splits it proportionally at hour boundaries. For example, 600 s of speech and
                // 100 words ending at 10:05 start at 09:55: 300/600 gives 50 words to hour 9 and
                // 50 to hour 10. Any clipped-off part is dropped, not redistributed.
                var sessionStart = localTimestamp.AddSeconds(-duration);
                var cursor = sessionStart < start ? start : sessionStart;
                var sessionEnd = localTimestamp > endExclusive ? endExclusive : localTimestamp;
                while (cursor < sessionEnd)
                {
                    // This is the next top of the hour; from 23:40 it rolls over to 00:00 the
                    // following day.
                    var nextHour = cursor.Date.AddHours(cursor.Hour + 1);
                    var segmentEnd = nextHour < sessionEnd ? nextHour : sessionEnd;
                    var share = (segmentEnd - cursor).TotalSeconds / duration;
                    // A session that spans several hours adds its session count, and under the
                    // sessions metric a value of 1, to every hour it touches.
                    Add(
                        cursor,
                        metric == UsageMetric.Sessions ? 1 : metricValue * share,
                        sessionCount: 1,
                        unavailable);
                    cursor = segmentEnd;
                }
            }
        }

        return values.ToDictionary(
            pair => pair.Key,
            pair => new WeeklyDistributionBucket(
                pair.Value.Value,
                pair.Value.SessionCount,
                pair.Value.IsUnavailable));

        // Writes the accumulator back after each update, so the change is kept whether the
        // accumulator is a value or reference type. A single unavailable contribution marks the
        // whole bucket unavailable.
        void Add(DateTime timestamp, double value, int sessionCount, bool unavailable)
        {
            var key = (timestamp.DayOfWeek, timestamp.Hour);
            if (!values.TryGetValue(key, out var bucket))
            {
                bucket = new WeeklyDistributionAccumulator();
            }

            bucket.Value += value;
            bucket.SessionCount += sessionCount;
            bucket.IsUnavailable |= unavailable;
            values[key] = bucket;
        }
    }

    /// <summary>
    /// Aggregates stored sessions, relying on `UsageTimeDistribution.Distribute` to split each
    /// session into local date/hour buckets. Only buckets whose date falls within the inclusive
    /// date range are kept.
    /// </summary>
    internal static IReadOnlyDictionary<(DayOfWeek Weekday, int Hour), WeeklyDistributionBucket> AggregateWeeklyTimeDistribution(
        IReadOnlyList<UsageSessionRecord> sessions,
        DateTime periodStart,
        DateTime periodEnd,
        UsageMetric metric)
    {
        var values = new Dictionary<(DayOfWeek Weekday, int Hour), WeeklyDistributionAccumulator>();
        var start = DateOnly.FromDateTime(periodStart);
        var end = DateOnly.FromDateTime(periodEnd);
        foreach (var session in sessions)
        {
            foreach (var bucket in UsageTimeDistribution.Distribute(session).Buckets
                         .Where(bucket => bucket.LocalDate >= start && bucket.LocalDate <= end))
            {
                // Duration prefers active speech seconds and falls back to captured audio seconds;
                // it is unavailable only when both are missing.
                double metricValue = metric switch
                {
                    UsageMetric.Duration => (bucket.ActiveSpeechSeconds ?? bucket.CapturedAudioSeconds ?? 0) / 60d,
                    UsageMetric.Words => bucket.WordCount ?? 0,
                    UsageMetric.Sessions => 1,
                    UsageMetric.TimeSaved => (bucket.TimeSavedSeconds ?? 0) / 60d,
                    _ => 0
                };
                bool unavailable = metric switch
                {
                    UsageMetric.Duration => bucket.ActiveSpeechSeconds is null && bucket.CapturedAudioSeconds is null,
                    UsageMetric.Words => bucket.WordCount is null,
                    UsageMetric.TimeSaved => bucket.TimeSavedSeconds is null,
                    _ => false
                };
                var key = (bucket.LocalDate.DayOfWeek, bucket.Hour);
                if (!values.TryGetValue(key, out var aggregate))
                {
                    aggregate = new WeeklyDistributionAccumulator();
                }

                aggregate.Value += metricValue;
                // Each distributed bucket counts as one session for its hour, so a session
                // spanning two hours is counted in both.
                aggregate.SessionCount++;
                aggregate.IsUnavailable |= unavailable;
                values[key] = aggregate;
            }
        }

        return values.ToDictionary(
            pair => pair.Key,
            pair => new WeeklyDistributionBucket(
                pair.Value.Value,
                pair.Value.SessionCount,
                pair.Value.IsUnavailable));
    }

    private static string FormatHourLocalized(int hour)
    {
        // Uses a 12-hour "h tt" format when the culture's short time pattern contains an AM/PM
        // marker, and "HH:mm" otherwise.
        var format = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t') ? "h tt" : "HH:mm";
        // `hour % 24` lets hour 24 render as midnight.
        return DateTime.Today.AddHours(hour % 24).ToString(format, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// For hour 23 in en-US this gives "11 PM to 12 AM".
    /// </summary>
    private static string FormatHourRangeLocalized(int hour) => FormatHourLocalized(hour) + " to " + FormatHourLocalized(hour + 1);

    /// <summary>
    /// Builds one heatmap row by summing the given hours for each weekday. `hours` must be
    /// non-empty because the first hour becomes each day's hour value.
    /// </summary>
    private UsageHeatmapRow BuildHeatmapRow(
        string groupKey,
        string timeLabel,
        string rangeLabel,
        IReadOnlyList<int> hours,
        bool isGroupHeader,
        bool isExpanded,
        IReadOnlyDictionary<(DayOfWeek Weekday, int Hour), double> grouped,
        IReadOnlyList<DayOfWeek> weekdays,
        DateTime start,
        double maximum)
    {
        var days = new List<UsageDay>(7);
        foreach (var weekday in weekdays)
        {
            var value = hours.Sum(hour => grouped.GetValueOrDefault((weekday, hour)));
            var level = HeatmapLevel(value, maximum);
            // For the last-7-days period the label is the actual long date. Seven consecutive days
            // from `start` cover every weekday, so the date search always finds a match.
            var weekdayName = _selectedPeriod == UsagePeriod.Last7Days
                ? Enumerable.Range(0, 7)
                    .Select(offset => start.AddDays(offset))
                    .First(date => date.DayOfWeek == weekday)
                    .ToString("D", CultureInfo.CurrentCulture)
                : CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(weekday);
            var metric = FormatMetric(value, _selectedMetric.Value);
            days.Add(new UsageDay(
                weekday,
                hours[0],
                value,
                FormatMetricValue(value, _selectedMetric.Value),
                level,
                false,
                $"{weekdayName}, {timeLabel}, {metric}, {SelectedPeriodLabel}"));
        }

        // Only header rows get an expand or collapse label. Hour rows pass `isExpanded` as true,
        // so they carry the down chevron.
        return new UsageHeatmapRow(
            timeLabel,
            days,
            isGroupHeader,
            isExpanded,
            groupKey,
            rangeLabel,
            isGroupHeader
                ? $"{(isExpanded ? "Collapse" : "Expand")} {timeLabel} time range"
                : string.Empty,
            isExpanded ? HeroIconKind.ChevronDown : HeroIconKind.ChevronRight);
    }

    /// <summary>
    /// The four bands cover each of the 24 hours exactly once: overnight has 8 (00–05 and 22–23),
    /// morning 6, afternoon 6 and evening 4.
    /// </summary>
    internal static IReadOnlyList<HeatmapBand> GetCompactHeatmapBands()
    {
        return new[]
        {
            new HeatmapBand(
                "overnight",
                "Overnight",
                "00:00–06:00 and 22:00–24:00",
                Enumerable.Range(0, 6).Concat(Enumerable.Range(22, 2)).ToArray()),
            new HeatmapBand("morning", "Morning", "06:00–12:00", Enumerable.Range(6, 6).ToArray()),
            new HeatmapBand("afternoon", "Afternoon", "12:00–18:00", Enumerable.Range(12, 6).ToArray()),
            new HeatmapBand("evening", "Evening", "18:00–22:00", Enumerable.Range(18, 4).ToArray()),
        };
    }

    private void ToggleHeatmapGroup(string? groupKey)
    {
        // A blank key is ignored, and in that case the heatmap is not rebuilt.
        if (string.IsNullOrWhiteSpace(groupKey))
        {
            return;
        }

        // `Add` returning false means the key was already present, which is treated as a collapse
        // and removes it.
        if (!_expandedHeatmapGroups.Add(groupKey))
        {
            _expandedHeatmapGroups.Remove(groupKey);
        }

        // Only the heatmap is rebuilt, using today's date.
        BuildHeatmap(DateTime.Today);
    }

    /// <summary>
    /// Uses a fixed 24-hour format; (23, 24) gives "23:00–00:00".
    /// </summary>
    private static string FormatHourRange(int startHour, int endHour)
    {
        return $"{FormatHour(startHour)}–{FormatHour(endHour)}";
    }

    private static string FormatHour(int hour)
    {
        // The "00" format pads single-digit hours, so 7 becomes "07:00".
        return $"{hour % 24:00}:00";
    }
}
