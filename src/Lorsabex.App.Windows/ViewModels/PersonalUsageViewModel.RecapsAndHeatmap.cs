/*
 * Turns the usage history held in `_allEntries` and the session records into the view model's
 * derived display state. That state covers the home KPI previews, the application breakdown, the
 * automatic and listed recaps, the yearly activity heatmap and the weekly-goal editor. Entries are
 * bucketed by local calendar date, and weeks start on the current culture's first day of week. The
 * heatmap reads `_selectedYear`, which `UpdateAvailableYears` re-points to an option in the
 * rebuilt year list. Automatic recaps may load a snapshot into `_usageSessions` and `_allEntries`
 * when no entries are present yet, and they record what was shown in the main view model's
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Views.Windows;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class PersonalUsageViewModel : ViewModelBase, IViewActivationAware
{
    /// <summary>
    /// Builds two consecutive seven-day windows that end today, a current one and the one before
    /// it, from entries bucketed by local date. The current window feeds the sparkline arrays,
    /// summaries and week-over-week insights, and the culture week containing today feeds the
    /// weekday activity strip.
    /// </summary>
    private void BuildHomeKpiPreviews(DateTime today)
    {
        // The comparison window starts 13 days back so it covers the seven days just before
        // `start`; for today on the 14th, it spans the 1st–7th and the current window spans the
        // 8th–14th.
        var comparisonStart = today.Date.AddDays(-13);
        var start = today.Date.AddDays(-6);
        // The `is > 0` pattern rejects both null and non-positive durations, so entries without
        // speech time never reach the trends, the comparisons or the weekday strip.
        var daily = _allEntries
            .Where(entry => entry.SpeechDurationSeconds is > 0)
            .GroupBy(entry => entry.Timestamp.ToLocalTime().Date)
            .ToDictionary(group => group.Key, group => group.ToArray());

        var timeSaved = new double[7];
        var words = new double[7];
        // Days without data stay NaN rather than zero so a missing speed is distinguishable from a
        // real value; the summary below drops these days.
        var speed = Enumerable.Repeat(double.NaN, 7).ToArray();
        for (var offset = 0; offset < 7; offset++)
        {
            var date = start.AddDays(offset);
            if (!daily.TryGetValue(date, out var entries))
            {
                continue;
            }

            timeSaved[offset] = entries.Sum(entry => HomeMetricSeries.TimeSavedMinutes(new HistoryAnalytics(
                entry.WordCount ?? 0,
                entry.SpeechDurationSeconds ?? 0,
                null,
                entry.Timestamp.UtcDateTime)));
            words[offset] = entries.Sum(entry => entry.WordCount ?? 0);
            var duration = entries.Sum(entry => entry.SpeechDurationSeconds ?? 0);
            // Speed is words per minute over the day's total speech time, for example 150 words
            // over 60 seconds gives 150; days under one second or with no words keep NaN.
            if (duration >= 1 && words[offset] > 0)
            {
                speed[offset] = words[offset] / duration * 60;
            }
        }

        HomeTimeSavedTrend = timeSaved;
        HomeWordsTrend = words;
        HomeSpeedTrend = speed;
        HomeTimeSavedTrendSummary = BuildSevenDaySummary(timeSaved, "time saved", value => HomeMetricSeries.FormatTimeSaved(TimeSpan.FromMinutes(value)));
        HomeWordsTrendSummary = BuildSevenDaySummary(words, "words dictated", value => $"{Math.Round(value):#,0} {(Math.Round(value) == 1 ? "word" : "words")}");
        // Because non-finite days are filtered out first, the summary's first and latest values
        // are the earliest and most recent days that have a speed, not necessarily the window
        // edges.
        HomeSpeedTrendSummary = BuildSevenDaySummary(speed.Where(double.IsFinite).ToArray(), "average speed", value => $"{Math.Round(value):0} WPM");

        var previousSeven = SumMetric(daily, comparisonStart, 7, entry => HomeMetricSeries.TimeSavedMinutes(new HistoryAnalytics(entry.WordCount ?? 0, entry.SpeechDurationSeconds ?? 0, null, entry.Timestamp.UtcDateTime)));
        var previousWords = SumMetric(daily, comparisonStart, 7, entry => entry.WordCount ?? 0);
        HomeTimeSavedInsight = FormatWeeklyComparison(timeSaved.Sum(), previousSeven);
        HomeWordsInsight = FormatWeeklyComparison(words.Sum(), previousWords);
        // The ratio is shown with at most one decimal, for example an `AverageWpm` of 95 yields
        // "2.5× faster than typical typing".
        HomeSpeedInsight = AverageWpm > 0 ? $"{AverageWpm / 38.0:0.#}× faster than typical typing" : "Start dictating to compare your speed";
        // The previous streak is computed from all entries, which count a week as active on words
        // or speech time, unlike the speech-only `daily` buckets used above.
        var previousStreak = CalculatePreviousWeeklyStreak(_allEntries, today, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
        HomeStreakInsight = FormatStreakComparison(_streakInfo.Count, previousStreak);

        var firstDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Steps back to the culture's week start; adding 7 keeps the difference non-negative
        // before the modulo, so with Monday first, Wednesday goes back 2 days and Sunday goes back
        // 6.
        var weekStart = today.Date.AddDays(-(((7 + (today.DayOfWeek - firstDayOfWeek)) % 7)));
        HomeWeekActivity = Enumerable.Range(0, 7).Select(offset =>
        {
            var date = weekStart.AddDays(offset);
            // Missing days leave `entries` null, and the null-conditional sum turns them into zero
            // seconds, so later days of the week show as inactive.
            daily.TryGetValue(date, out var entries);
            var seconds = entries?.Sum(entry => entry.SpeechDurationSeconds ?? 0) ?? 0;
            return new KpiWeekdayActivity(
                date.ToString("ddd", CultureInfo.CurrentCulture),
                seconds > 0,
                date.ToString("dddd", CultureInfo.CurrentCulture) + (seconds > 0 ? ", active" : ", no activity"));
        }).ToArray();

        OnPropertyChanged(nameof(HomeTimeSavedTrend));
        OnPropertyChanged(nameof(HomeWordsTrend));
        OnPropertyChanged(nameof(HomeSpeedTrend));
        OnPropertyChanged(nameof(HomeWeekActivity));
        OnPropertyChanged(nameof(HomeTimeSavedTrendSummary));
        OnPropertyChanged(nameof(HomeWordsTrendSummary));
        OnPropertyChanged(nameof(HomeSpeedTrendSummary));
        OnPropertyChanged(nameof(HomeStreakInsight));
        OnPropertyChanged(nameof(HomeTimeSavedInsight));
        OnPropertyChanged(nameof(HomeWordsInsight));
        OnPropertyChanged(nameof(HomeSpeedInsight));
    }

    /// <summary>
    /// Adds the selector over every entry of `dayCount` consecutive dates starting at `start`, and
    /// dates with no bucket contribute zero.
    /// </summary>
    private static double SumMetric(
        IReadOnlyDictionary<DateTime, UsageHistoryEntry[]> daily,
        DateTime start,
        int dayCount,
        Func<UsageHistoryEntry, double> selector) =>
        Enumerable.Range(0, dayCount).Sum(index =>
        {
            var date = start.AddDays(index);
            return daily.TryGetValue(date, out var entries) ? entries.Sum(selector) : 0;
        });

    private static string FormatWeeklyComparison(double current, double previous)
    {
        // A zero previous total would divide by zero, so that case reports only whether the
        // current week has anything.
        if (previous <= 0)
        {
            return current > 0 ? "New activity this week" : "No activity this week";
        }

        // Percentage change relative to the previous week, for example 30 against 20 gives 50 and
        // reads "↑ 50% vs. last week"; changes under half a percent count as steady.
        var delta = (current - previous) / previous * 100;
        if (Math.Abs(delta) < 0.5)
        {
            return "Steady vs. last week";
        }

        return $"{(delta > 0 ? "↑" : "↓")} {Math.Abs(delta):0}% vs. last week";
    }

    /// <summary>
    /// Compares streak lengths in weeks, for example a current 3 against a previous 5 gives "↓ 2
    /// weeks vs. last streak"; a zero current streak takes precedence over the other messages.
    /// </summary>
    private static string FormatStreakComparison(int current, int previous)
    {
        if (current <= 0)
        {
            return "Start your first active week";
        }

        if (previous <= 0)
        {
            return "First active streak";
        }

        var delta = current - previous;
        if (delta == 0)
        {
            return "Matches your last streak";
        }

        return $"{(delta > 0 ? "↑" : "↓")} {Math.Abs(delta)} {(Math.Abs(delta) == 1 ? "week" : "weeks")} vs. last streak";
    }

    /// <summary>
    /// Finds the length of the run of consecutive active weeks that comes before the current run,
    /// by walking backward one week at a time over the set of active week starts.
    /// </summary>
    internal static int CalculatePreviousWeeklyStreak(
        IReadOnlyList<UsageHistoryEntry> entries,
        DateTime today,
        DayOfWeek firstDayOfWeek)
    {
        var activeWeeks = entries
            .Where(entry => (entry.WordCount ?? 0) > 0 || (entry.SpeechDurationSeconds ?? 0) > 0)
            .Select(entry => StartOfWeek(entry.Timestamp.ToLocalTime().Date, firstDayOfWeek))
            .ToHashSet();

        var cursor = StartOfWeek(today, firstDayOfWeek);
        // When the current week has no activity yet, the walk begins at last week, so a run ending
        // last week is treated as the current streak and skipped rather than counted.
        if (!activeWeeks.Contains(cursor))
        {
            cursor = cursor.AddDays(-7);
        }

        // Skips the current run of active weeks.
        while (activeWeeks.Contains(cursor))
        {
            cursor = cursor.AddDays(-7);
        }

        // Skips inactive gap weeks only while some active week still lies earlier; if none does,
        // the cursor stays on an inactive week and the result is 0.
        while (!activeWeeks.Contains(cursor) && activeWeeks.Any(week => week < cursor))
        {
            cursor = cursor.AddDays(-7);
        }

        // For example, with activity in weeks W-1, W-2, W-5, W-6 and W-7 and none in the current
        // week W, the cursor skips W-1 and W-2, passes the gap to W-5 and counts 3.
        var streak = 0;
        while (activeWeeks.Contains(cursor))
        {
            streak++;
            cursor = cursor.AddDays(-7);
        }

        return streak;
    }

    /// <summary>
    /// Reports direction by comparing only the first and last values, not a fitted trend, and an
    /// empty or all non-positive series yields the "No … recorded" sentence.
    /// </summary>
    private static string BuildSevenDaySummary(
        IReadOnlyCollection<double> values,
        string metric,
        Func<double, string> formatter)
    {
        if (values.Count == 0 || values.All(value => value <= 0))
        {
            return $"No {metric} recorded in the last seven days.";
        }

        var first = values.First();
        var latest = values.Last();
        var direction = latest > first ? "increased" : latest < first ? "decreased" : "was steady";
        return $"Seven-day {metric} trend {direction}; latest day {formatter(latest)}.";
    }

    /// <summary>
    /// Replaces the bound collection's contents and then raises change notifications for the
    /// properties derived from it.
    /// </summary>
    private void BuildApplicationUsage(IEnumerable<UsageSessionRecord> sessions)
    {
        ApplicationUsage.Clear();
        foreach (var item in CalculateApplicationUsage(sessions))
        {
            ApplicationUsage.Add(item);
        }

        OnPropertyChanged(nameof(HasApplicationUsage));
        OnPropertyChanged(nameof(HasNoApplicationUsage));
        OnPropertyChanged(nameof(TotalTranscriptionUses));
        OnPropertyChanged(nameof(TotalTranscriptionUsesDisplay));
        OnPropertyChanged(nameof(TotalDestinationAttemptsDisplay));
    }

    internal static IReadOnlyList<ApplicationArchetypeUsage> CalculateApplicationUsage(IEnumerable<UsageSessionRecord> sessions)
    {
        // Failed inserts are grouped as `NotInserted`, successful ones with a target id are
        // classified by that id, and rows with a null outcome or a successful insert without a
        // target are left out.
        var grouped = sessions
            .Where(row => row.InsertSucceeded == false
                || (row.InsertSucceeded == true && !string.IsNullOrWhiteSpace(row.TargetApplicationId)))
            .GroupBy(row => row.InsertSucceeded == false
                ? ApplicationArchetype.NotInserted
                : ApplicationArchetypeClassifier.Classify(row.TargetApplicationId))
            .Select(group => new { Archetype = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.Archetype)
            .ToArray();

        var total = grouped.Sum(item => item.Count);
        if (total == 0)
        {
            return Array.Empty<ApplicationArchetypeUsage>();
        }

        // Each share is a percentage of the included rows only, so counts of 3 and 1 give 75 and
        // 25.
        return grouped.Select(item => ApplicationArchetypeClassifier.Describe(
            item.Archetype,
            item.Count,
            item.Count / (double)total * 100)).ToArray();
    }

    public async Task TryPresentAutomaticRecapAsync()
    {
        // Nothing is shown while a presentation is running, when automatic popups are off or
        // before onboarding has completed.
        if (_isAutomaticRecapPresentationInProgress || !_mainViewModel.Settings.AutomaticRecapPopupsEnabled
            || !_mainViewModel.Settings.OnboardingCompleted)
        {
            return;
        }

        // With no entries loaded yet, a snapshot for the selected period is fetched here; any
        // failure ends the attempt silently without a popup.
        if (_allEntries.Count == 0)
        {
            try
            {
                var (start, end) = GetDetailQueryRange(_selectedPeriod, DateTime.Today);
                var snapshot = await _queryService.GetSnapshotAsync(start, end);
                _usageSessions = snapshot.Sessions;
                _allEntries = snapshot.Sessions.Select(ToUsageEntry).ToArray();
            }
            catch
            {
                return;
            }
        }

        if (_allEntries.Count == 0)
        {
            return;
        }

        var culture = CultureInfo.CurrentCulture;
        // Both candidate periods are the most recent completed ones relative to today; a period
        // counts as pending when its id differs from the last one presented.
        var monthly = _recapService.GetMostRecentCompletedPeriod(UsageRecapType.Monthly, DateTime.Today, culture);
        var weekly = _recapService.GetMostRecentCompletedPeriod(UsageRecapType.Weekly, DateTime.Today, culture);

        // When both recaps are enabled and both are pending, only the monthly popup is shown this launch.
        if (_mainViewModel.Settings.MonthlyRecapsEnabled
            && _mainViewModel.Settings.MonthlyRecapLastPresented != monthly.Id)
        {
            PresentAutomatic(monthly);
            return;
        }

        // Reached only when the monthly recap was not shown, so at most one popup appears per
        // call.
        if (_mainViewModel.Settings.WeeklyRecapsEnabled
            && _mainViewModel.Settings.WeeklyRecapLastPresented != weekly.Id)
        {
            PresentAutomatic(weekly);
        }
    }

    /// <summary>
    /// Marks the period as presented and saves the settings before opening the modal window, so the
    /// same period is not offered again once the popup has started; the flag blocks re-entry while
    /// the dialog is open and is reset even if opening throws.
    /// </summary>
    private void PresentAutomatic(UsageRecapPeriod period)
    {
        if (_isAutomaticRecapPresentationInProgress)
        {
            return;
        }

        _isAutomaticRecapPresentationInProgress = true;
        try
        {
            if (period.Type == UsageRecapType.Monthly)
            {
                _mainViewModel.Settings.MonthlyRecapLastPresented = period.Id;
            }
            else
            {
                _mainViewModel.Settings.WeeklyRecapLastPresented = period.Id;
            }

            _mainViewModel.SaveSettings();
            OpenRecap(period);
        }
        finally
        {
            _isAutomaticRecapPresentationInProgress = false;
        }
    }

    private void RebuildRecaps(DateTime today)
    {
        PreviousRecaps.Clear();
        // Monthly items are titled by month and year, and weekly items by the culture's
        // week-of-year for the period start with the culture's calendar week rule and first day of
        // week.
        foreach (var period in _recapService.GetAvailablePeriods(_allEntries, today, CultureInfo.CurrentCulture, 18))
        {
            var title = period.Type == UsageRecapType.Monthly
                ? period.Start.ToString("MMMM yyyy", CultureInfo.CurrentCulture)
                : $"Week {CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(period.Start, CultureInfo.CurrentCulture.DateTimeFormat.CalendarWeekRule, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)}";
            var subtitle = period.Type == UsageRecapType.Monthly
                ? "Monthly review"
                : $"{period.Start:d MMM}–{period.End:d MMM yyyy}";
            PreviousRecaps.Add(new UsageRecapListItem(period, title, subtitle));
        }
    }

    /// <summary>
    /// Opens the most recent completed period of the given type without touching the last-presented
    /// settings, unlike the automatic path.
    /// </summary>
    private void OpenRecap(UsageRecapType type)
    {
        var period = _recapService.GetMostRecentCompletedPeriod(type, DateTime.Today, CultureInfo.CurrentCulture);
        OpenRecap(period);
    }

    private void OpenRecap(UsageRecapPeriod period)
    {
        var report = _recapService.Build(period, _allEntries, CultureInfo.CurrentCulture);
        // The window receives the settings and the save callback, and its owner is the
        // application's main window when one exists.
        var window = new UsageRecapWindow(report, _mainViewModel.Settings, _mainViewModel.SaveSettings)
        {
            Owner = Application.Current?.MainWindow
        };
        window.ShowDialog();
    }

    private void UpdateAvailableYears(DateTime today)
    {
        var selectedValue = _selectedYear.Value;
        // Today's year is always appended, so the list is never empty and the `[0]` fallback below
        // is the newest year; the current selection's value is read before the list is cleared.
        var years = _allEntries
            .Select(entry => entry.Timestamp.ToLocalTime().Year)
            .Append(today.Year)
            .Distinct()
            .OrderByDescending(year => year)
            .ToArray();

        AvailableYears.Clear();
        foreach (var year in years)
        {
            AvailableYears.Add(new UsageYearOption(year, year.ToString(CultureInfo.CurrentCulture)));
        }

        // The selection is re-pointed to the option in the rebuilt list with the same year, or to
        // the newest year when that year is no longer present.
        var selected = AvailableYears.FirstOrDefault(option => option.Value == selectedValue)
            ?? AvailableYears[0];
        if (!ReferenceEquals(_selectedYear, selected))
        {
            _selectedYear = selected;
            OnPropertyChanged(nameof(SelectedYear));
            OnPropertyChanged(nameof(SelectedYearAutomationName));
        }
    }

    /// <summary>
    /// Lays out a grid with one column per week and one row per weekday, starting at the week that
    /// contains 1 January, so leading and trailing cells can fall outside the year.
    /// </summary>
    private void BuildYearHeatmap(DateTime today)
    {
        YearHeatmapMonths.Clear();
        YearHeatmapRows.Clear();

        var year = _selectedYear.Value;
        var firstDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        var firstDay = new DateTime(year, 1, 1);
        var lastDay = new DateTime(year, 12, 31);
        var start = StartOfWeek(firstDay, firstDayOfWeek);
        // For example, with Monday as the first day and 1 January on a Wednesday, `start` is 30
        // December of the prior year, giving 366 + 1 days and so 53 week columns.
        var weekCount = (int)Math.Ceiling(((lastDay - start).TotalDays + 1) / 7.0);
        var yearEntries = _allEntries
            .Where(entry => entry.Timestamp.ToLocalTime().Year == year && entry.Timestamp.ToLocalTime().Date <= today)
            .ToArray();
        var dailyValues = yearEntries
            .GroupBy(entry => entry.Timestamp.ToLocalTime().Date)
            .ToDictionary(group => group.Key, group => MetricValue(group, _selectedMetric.Value));
        // Thresholds come only from days within the year up to today, so levels are relative to
        // this year's own activity.
        var thresholds = CalculateYearHeatmapThresholds(dailyValues.Values);

        for (var week = 0; week < weekCount; week++)
        {
            var weekStart = start.AddDays(week * 7);
            // A column gets a month label only when it contains the first day of a month in this
            // year; otherwise `FirstOrDefault` yields the default date and the label is empty.
            var monthStart = Enumerable.Range(0, 7)
                .Select(offset => weekStart.AddDays(offset))
                .FirstOrDefault(date => date.Year == year && date.Day == 1);
            YearHeatmapMonths.Add(monthStart == default
                ? new YearHeatmapMonth(string.Empty, string.Empty)
                : new YearHeatmapMonth(
                    monthStart.ToString("MMM", CultureInfo.CurrentCulture),
                    monthStart.ToString("MMMM", CultureInfo.CurrentCulture)));
        }

        for (var dayOffset = 0; dayOffset < 7; dayOffset++)
        {
            // Rows rotate from the culture's first day, for example with Monday first, offset 6
            // maps to Sunday; only even rows get a visible short name, while every row carries the
            // full day name.
            var dayOfWeek = (DayOfWeek)(((int)firstDayOfWeek + dayOffset) % 7);
            var weekdayName = CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(dayOfWeek);
            var visibleName = dayOffset % 2 == 0
                ? CultureInfo.CurrentCulture.DateTimeFormat.GetShortestDayName(dayOfWeek)
                : string.Empty;
            var cells = new List<YearHeatmapCell>(weekCount);
            for (var week = 0; week < weekCount; week++)
            {
                var date = start.AddDays(week * 7 + dayOffset);
                // Dates outside the year or after today become placeholder cells with no date and
                // level 0.
                if (date.Year != year || date > today)
                {
                    cells.Add(new YearHeatmapCell(null, 0, true, false, string.Empty));
                    continue;
                }

                // Days without entries read as 0 and therefore get level 0.
                var value = dailyValues.GetValueOrDefault(date);
                var level = YearHeatmapLevel(value, thresholds);
                var description = level == 0
                    ? "no activity"
                    : $"activity level {level} of 5";
                cells.Add(new YearHeatmapCell(
                    date,
                    level,
                    false,
                    date == today,
                    $"{date.ToString("D", CultureInfo.CurrentCulture)}, {FormatMetric(value, _selectedMetric.Value)}, {description}"));
            }

            YearHeatmapRows.Add(new YearHeatmapRow(visibleName, weekdayName, cells));
        }

        var total = MetricValue(yearEntries, _selectedMetric.Value);
        // The "no activity" wording depends only on whether the year has entries, not on the
        // selected metric's total.
        YearHeatmapSummary = yearEntries.Length == 0
            ? $"No dictation activity in {year.ToString(CultureInfo.CurrentCulture)}"
            : $"{FormatMetric(total, _selectedMetric.Value)} in {year.ToString(CultureInfo.CurrentCulture)}";
    }

    /// <summary>
    /// Picks nearest-rank 25th, 50th, 75th and 95th percentiles from the sorted positive values,
    /// for example values 1 to 8 give thresholds 2, 4, 6 and 8; the clamp keeps each index inside
    /// the array.
    /// </summary>
    internal static double[] CalculateYearHeatmapThresholds(IEnumerable<double> values)
    {
        var active = values.Where(value => value > 0).OrderBy(value => value).ToArray();
        if (active.Length == 0)
        {
            return Array.Empty<double>();
        }

        return new[] { 0.25, 0.50, 0.75, 0.95 }
            .Select(percentile => active[Math.Clamp((int)Math.Ceiling(percentile * active.Length) - 1, 0, active.Length - 1)])
            .ToArray();
    }

    /// <summary>
    /// Returns the 1-based position of the first threshold the value does not exceed, or 5 above
    /// all of them; with thresholds 2, 4, 6 and 8, a 3 gives 2 and an 8 gives 4.
    /// </summary>
    internal static int YearHeatmapLevel(double value, IReadOnlyList<double> thresholds)
    {
        if (value <= 0 || thresholds.Count == 0)
        {
            return 0;
        }

        for (var index = 0; index < thresholds.Count; index++)
        {
            if (value <= thresholds[index])
            {
                return index + 1;
            }
        }

        return 5;
    }

    /// <summary>
    /// The editor input starts from the current weekly goal in the current culture's number format,
    /// with any earlier validation message cleared.
    /// </summary>
    private void BeginGoalEdit()
    {
        GoalInput = WeeklyGoal.ToString(CultureInfo.CurrentCulture);
        GoalValidationMessage = string.Empty;
        IsGoalEditorVisible = true;
    }

    /// <summary>
    /// Hides the editor without restoring `GoalInput`; the next edit re-seeds it from the goal.
    /// </summary>
    private void CancelGoalEdit()
    {
        GoalValidationMessage = string.Empty;
        IsGoalEditorVisible = false;
    }

    /// <summary>
    /// A preset only fills the input field and does not commit the goal.
    /// </summary>
    private void SetGoalPreset(string value)
    {
        GoalInput = value;
    }
}
