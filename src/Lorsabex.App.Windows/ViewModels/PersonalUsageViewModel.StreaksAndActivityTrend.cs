/*
 * Loads and displays personal dictation usage statistics: it refreshes workday streaks from the
 * query service, counts weekly activity streaks, and rebuilds every period-dependent figure when
 * the selection or data changes. Rebuild filters the history to the selected period and feeds it
 * to the chart, heatmap, session-composition and momentum builders, then raises change
 * notifications for the bound properties. Session composition splits sessions into short, medium
 * and long segments with accessible text and an optional comparison period. Activity momentum
 * buckets a metric into nine time slices and measures each slice against a baseline taken from the
 * four preceding periods, or from the current period's own average when that history is
 * incomplete.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using Lorsabex.App.Windows.Controls;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;
using Lorsabex.Core.Diagnostics;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class PersonalUsageViewModel : ViewModelBase, IViewActivationAware
{
    /// <summary>
    /// A call made while a load is running only sets a pending flag and returns, so any number of
    /// overlapping requests collapse into one extra reload once the current one finishes.
    /// </summary>
    private async Task RefreshDailyStreaksAsync()
    {
        if (DailyStreaks.IsLoading)
        {
            _dailyStreakReloadRequested = true;
            return;
        }

        DailyStreaks.IsLoading = true;
        try
        {
            var now = DateTime.Now;
            // Collection counts as available only when personal usage collection is on and private
            // mode is off; the same flag goes to the query and to the streak display.
            var available = _mainViewModel.Settings.CollectPersonalUsage && !_mainViewModel.Settings.PrivateMode;
            var snapshot = await _queryService.GetWorkdayStreakAsync(
                DateTimeOffset.UtcNow,
                available);
            DailyStreaks.Update(snapshot, _streakInfo.Count, available, now);
            // These last-load markers are written only after a successful update, so a failed load
            // leaves the previous values in place.
            _lastDailyStreakDate = DateOnly.FromDateTime(now);
            _lastDailyStreakZone = TimeZoneInfo.Local.Id;
            _lastDailyStreakOffset = DateTimeOffset.Now.Offset;
            _lastCollectionAvailable = available;
        }
        catch (Exception ex)
        {
            // On failure the previous streak snapshot is kept and only the error state and message
            // change; the exception details go to the diagnostic log.
            DailyStreaks.HasError = true;
            DailyStreaks.ErrorMessage = "Workday streaks could not be loaded. Your recaps and dictation are unaffected.";
            DebugLog.LogDiagnostic("daily_streak_load_failed", $"[DailyStreaks] {ex.GetType().Name}: {ex.Message}", LogSeverity.Error, LogCategory.System, nameof(PersonalUsageViewModel), "failure");
        }
        finally
        {
            DailyStreaks.IsLoading = false;
            // IsLoading is already false here and the flag is cleared before restarting, so the
            // restarted call is not turned away by its own guard. The restarted task is not
            // awaited.
            if (_dailyStreakReloadRequested)
            {
                _dailyStreakReloadRequested = false;
                _ = RefreshDailyStreaksAsync();
            }
        }
    }

    /// <summary>
    /// An entry counts as activity when it has a positive word count or speech duration, with null
    /// treated as zero. Timestamps are converted to local dates before being mapped to the start of
    /// their week.
    /// </summary>
    internal static StreakInfo BuildWeeklyStreak(
        IReadOnlyList<UsageHistoryEntry> entries,
        DateTime today,
        DayOfWeek firstDayOfWeek)
    {
        // HashSet of week-starting dates that have at least one dictation
        var weeksWithActivity = entries
            .Where(entry => (entry.WordCount ?? 0) > 0 || (entry.SpeechDurationSeconds ?? 0) > 0)
            .Select(entry => GetWeekStart(entry.Timestamp.ToLocalTime().Date, firstDayOfWeek))
            .Distinct()
            .OrderByDescending(date => date)
            .ToHashSet();

        var currentWeekStart = GetWeekStart(today, firstDayOfWeek);

        // If current week has no activity, start counting from last week
        if (!weeksWithActivity.Contains(currentWeekStart))
        {
            // An empty current week does not break the streak. Counting then starts from the
            // previous week, so the streak still shows until a full week passes with no activity.
            currentWeekStart = currentWeekStart.AddDays(-7);
        }

        int consecutiveWeeks = 0;
        // Steps back one week at a time and stops at the first week with no activity. For example,
        // if activity exists in this week and the two before it, but not in the fourth, the count
        // is 3.
        while (weeksWithActivity.Contains(currentWeekStart))
        {
            consecutiveWeeks++;
            currentWeekStart = currentWeekStart.AddDays(-7);
        }

        return new StreakInfo
        {
            Count = consecutiveWeeks,
            Icon = consecutiveWeeks > 0 ? HeroIconKind.Fire : HeroIconKind.Sparkles,
            Message = consecutiveWeeks switch
            {
                0 => "Start your journey today!",
                1 => "First active week—keep it going.",
                _ => $"{consecutiveWeeks} consecutive active weeks.",
            }
        };
    }

    /// <summary>
    /// Every period figure is recomputed from _allEntries here. The period runs from the start date
    /// to today inclusive, compared on local calendar dates.
    /// </summary>
    private void Rebuild()
    {
        var today = DateTime.Today;
        var start = GetStartDate(_selectedPeriod, today, _allEntries);
        var filtered = _allEntries.Where(e => e.Timestamp.ToLocalTime().Date >= start && e.Timestamp.ToLocalTime().Date <= today).ToArray();
        var groupedDays = filtered.GroupBy(e => e.Timestamp.ToLocalTime().Date).ToDictionary(g => g.Key, AggregateDay);

        // Historical mean only uses local observations before this period.
        _wordsActivityMomentum = BuildActivityMomentum(start, today, filtered, _allEntries, row => row.WordCount is null ? null : row.WordCount.Value);
        // A single entry with a null value for the selected field makes the slice builder return
        // null, so that metric's momentum series becomes unavailable. The words selector above
        // behaves the same way.
        _durationActivityMomentum = BuildActivityMomentum(start, today, filtered, _allEntries, row => row.SpeechDurationSeconds);
        // The constant selector makes each entry count as one session, so the slices hold session
        // counts.
        _sessionsActivityMomentum = BuildActivityMomentum(start, today, filtered, _allEntries, _ => 1);
        _timeSavedActivityMomentum = BuildActivityMomentum(start, today, filtered, _allEntries, row => row.TimeSavedSeconds);
        HasUsage = _allEntries.Count > 0;
        SessionCount = filtered.Length;
        ActiveDays = groupedDays.Count;
        TotalDuration = FormatDuration(filtered.Sum(e => e.SpeechDurationSeconds ?? 0));
        // The longest streak is taken over all history, not only the selected period.
        LongestStreak = CalculateLongestStreak(_allEntries.Select(e => e.Timestamp.ToLocalTime().Date));
        RebuildRecaps(today);
        UpdateAvailableYears(today);
        BuildHeatmap(today);
        BuildWeeklyDistribution(today);
        BuildYearHeatmap(today);
        BuildChart(start, today, filtered);
        BuildSessionComposition();
        BuildHomeKpiPreviews(today);
        BuildApplicationUsage(_usageSessions.Where(row =>
        {
            // A session is dated by its completion time, falling back to the recording stop time
            // and then the start time, all converted to local dates.
            var sessionDate = (row.CompletedAtUtc ?? row.RecordingStoppedAtUtc ?? row.RecordingStartedAtUtc).ToLocalTime().Date;
            return sessionDate >= start && sessionDate <= today;
        }));
        // Insights use the full history, the current culture's first day of week and the weekly
        // goal settings, independent of the selected period.
        _insights = CalculateInsights(
            _allEntries,
            DateTimeOffset.Now,
            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek,
            _mainViewModel.WeeklyGoalMode,
            _mainViewModel.WeeklyWordGoal);
        // Notifications are raised only after all fields have been rebuilt, so bindings read a
        // consistent state.
        NotifyInsightProperties();
        OnPropertyChanged(nameof(StreakInfo));
        OnPropertyChanged(nameof(TimeSaved));
        OnPropertyChanged(nameof(WordsDictated));
        OnPropertyChanged(nameof(AverageWpm));
        OnPropertyChanged(nameof(WordsTrend));
        OnPropertyChanged(nameof(DurationTrend));
        OnPropertyChanged(nameof(SessionsTrend));
        OnPropertyChanged(nameof(TimeSavedTrend));
        NotifyActivityTrendProperties();
        OnPropertyChanged(nameof(ActiveDaysTrend));
        OnPropertyChanged(nameof(SelectedWords));
        OnPropertyChanged(nameof(SelectedTimeSaved));
    }

    /// <summary>
    /// Recomputes the period start from SelectedPeriod and today, using the same date rule as
    /// Rebuild. The comparison period exists only when a comparison snapshot is present.
    /// </summary>
    private void BuildSessionComposition()
    {
        var today = DateTime.Today;
        var start = GetStartDate(SelectedPeriod, today, _allEntries);
        var completedSessions = _usageSessions.Where(session =>
        {
            var completedDate = (session.CompletedAtUtc ?? session.RecordingStoppedAtUtc ?? session.RecordingStartedAtUtc).ToLocalTime().Date;
            return completedDate >= start && completedDate <= today;
        });
        _sessionComposition = SessionCompositionCalculator.Calculate(completedSessions);
        _previousSessionComposition = _comparisonSnapshot is null ? null : SessionCompositionCalculator.Calculate(_comparisonSnapshot.Sessions);
        _currentSessionComposition = BuildSessionCompositionBar("Current period", _sessionComposition, _previousSessionComposition, "Previous period");
        // Each bar is compared against the other: the current bar against the previous period and
        // the previous bar against the current one.
        _previousSessionCompositionBar = _previousSessionComposition is null ? null : BuildSessionCompositionBar($"Previous {GetComparisonPeriodLabel(SelectedPeriod)}", _previousSessionComposition, _sessionComposition, "Current period");
        OnPropertyChanged(nameof(CurrentSessionComposition));
        OnPropertyChanged(nameof(PreviousSessionComposition));
        OnPropertyChanged(nameof(HasSessionCompositionData));
        OnPropertyChanged(nameof(HasNoSessionCompositionData));
        OnPropertyChanged(nameof(HasSessionCompositionComparison));
        OnPropertyChanged(nameof(SessionCompositionInsight));
        OnPropertyChanged(nameof(SessionCompositionComparisonUnavailableMessage));
        OnPropertyChanged(nameof(SessionCompositionDataQualityMessage));
        OnPropertyChanged(nameof(HasSessionCompositionDataQualityNotice));
        OnPropertyChanged(nameof(SessionCompositionAutomationText));
    }

    /// <summary>
    /// Builds a bar from an empty session set with no comparison, giving zero counts and the "No
    /// eligible sessions" summary.
    /// </summary>
    private static SessionCompositionBar CreateEmptySessionCompositionBar(string label)
        => BuildSessionCompositionBar(label, SessionCompositionCalculator.Calculate([]), null, string.Empty);

    /// <summary>
    /// The local function advances the shared offset, so segments must be built in short, medium,
    /// long order. Each segment then starts where the previous one ended. For example, with short
    /// at 20% and medium at 50%, medium starts at 20 and long at 70.
    /// </summary>
    private static SessionCompositionBar BuildSessionCompositionBar(string label, SessionCompositionPeriod period, SessionCompositionPeriod? comparison, string comparisonLabel)
    {
        double offset = 0;
        var shortSegment = BuildSegment(SessionDurationCategory.Short, "Short sessions", "Less than 1 minute");
        var mediumSegment = BuildSegment(SessionDurationCategory.Medium, "Medium sessions", "1–5 minutes");
        var longSegment = BuildSegment(SessionDurationCategory.Long, "Long sessions", "More than 5 minutes");
        // Counts use N0 grouping and switch between "session" and "sessions" for exactly one.
        var totalSummary = period.HasEligibleSessions ? $"{period.EligibleSessionCount:N0} eligible {(period.EligibleSessionCount == 1 ? "session" : "sessions")}" : "No eligible sessions";
        var accessibleLabel = label + ": " + totalSummary + ". " + string.Join(" ", new[] { shortSegment, mediumSegment, longSegment }.Select(segment => segment.AccessibleLabel));
        return new SessionCompositionBar(label, totalSummary, shortSegment, mediumSegment, longSegment, accessibleLabel);

        SessionCompositionBarSegment BuildSegment(SessionDurationCategory category, string segmentLabel, string durationLabel)
        {
            var segment = period.GetSegment(category);
            var start = offset;
            offset += segment.Percentage;
            // With no comparison the text is empty. With a comparison period that has no eligible
            // sessions, that fact is stated instead of percentages.
            var comparisonText = comparison is null
                ? string.Empty
                : comparison.HasEligibleSessions
                    ? $" {comparisonLabel}: {comparison.GetSegment(category).DisplayPercentage}% ({comparison.GetSegment(category).SessionCount:N0} {(comparison.GetSegment(category).SessionCount == 1 ? "session" : "sessions")})."
                    : $" {comparisonLabel}: no eligible sessions.";
            var sessions = $"{segment.SessionCount:N0} {(segment.SessionCount == 1 ? "session" : "sessions")}";
            // Two labels are produced: a detailed one with the duration range and comparison text,
            // and a shorter one naming the bar's period label in lowercase.
            return new SessionCompositionBarSegment(segmentLabel, segment.SessionCount, segment.Percentage, start, segment.DisplayPercentage, segment.Percentage >= 13, $"{segmentLabel} ({durationLabel}): {segment.DisplayPercentage}% of sessions, {sessions}.{comparisonText}", $"{segmentLabel}: {segment.DisplayPercentage}% of {label.ToLower(System.Globalization.CultureInfo.CurrentCulture)} sessions; {sessions}.");
        }
    }

    /// <summary>
    /// The checks run in order: missing current data, then missing comparison, then empty
    /// comparison, then too few sessions (fewer than 3 on either side). Only after those does it
    /// compare segment shares.
    /// </summary>
    private static string BuildSessionCompositionInsight(SessionCompositionPeriod current, SessionCompositionPeriod? previous)
    {
        if (!current.HasEligibleSessions)
            return previous?.HasEligibleSessions == true
                ? "There are no completed dictation sessions with a measured duration in this period."
                : "No completed dictation sessions with a measured duration are available for this period.";
        if (previous is null)
            return "Choose a bounded period to compare how your session mix changes.";
        if (!previous.HasEligibleSessions)
            return "There are no earlier sessions with a measured duration to compare.";
        if (current.EligibleSessionCount < 3 || previous.EligibleSessionCount < 3)
            return "A few more completed sessions will make this comparison more reliable.";
        // Changes are differences in percentage points between the two periods' segment shares.
        double Change(SessionDurationCategory category) => current.GetSegment(category).Percentage - previous.GetSegment(category).Percentage;
        var shortChange = Change(SessionDurationCategory.Short);
        var mediumChange = Change(SessionDurationCategory.Medium);
        var longChange = Change(SessionDurationCategory.Long);
        // A shift needs at least 12 points and must be the largest change; ties are settled in the
        // order long, short, medium.
        if (longChange >= 12 && longChange >= shortChange && longChange >= mediumChange) return "Your dictation sessions are shifting towards longer sessions.";
        if (shortChange >= 12 && shortChange >= longChange && shortChange >= mediumChange) return "Your dictation sessions are becoming shorter.";
        if (mediumChange >= 12 && mediumChange >= shortChange && mediumChange >= longChange) return "Medium-length dictation sessions are becoming more common.";
        // When no segment gained 12 points, the mix counts as stable only if every change is under
        // 8 points in size. For example, short +10, medium −10 and long 0 fall through to the
        // "changing" message.
        if (Math.Max(Math.Abs(shortChange), Math.Max(Math.Abs(mediumChange), Math.Abs(longChange))) < 8) return "Your session composition has remained relatively stable.";
        return "Your session mix is changing, without a clear shift toward shorter or longer sessions.";
    }

    private void NotifyActivityTrendProperties()
    {
        OnPropertyChanged(nameof(ActivityTrendValues));
        OnPropertyChanged(nameof(HasActivityTrend));
        OnPropertyChanged(nameof(HasNoActivityTrend));
        OnPropertyChanged(nameof(ActivityTrendSummary));
        OnPropertyChanged(nameof(ActivityTrendBaselineLabel));
        OnPropertyChanged(nameof(ActivityTrendBaselineValue));
        OnPropertyChanged(nameof(ActivityTrendStartLabel));
        OnPropertyChanged(nameof(ActivityTrendEndLabel));
        OnPropertyChanged(nameof(ActivityTrendPointLabels));
        OnPropertyChanged(nameof(ActivityTrendAutomationText));
    }

    /// <summary>
    /// Fixes the slice count at nine for the trend series.
    /// </summary>
    internal static IReadOnlyList<double> BuildActivityTrend(DateTime start, DateTime today, IReadOnlyList<UsageHistoryEntry> entries, Func<UsageHistoryEntry, double?> selector)
        => BuildActivitySlices(start, today, entries, selector, 9);

    private static IReadOnlyList<double>? BuildActivitySlices(
        DateTime start,
        DateTime today,
        IReadOnlyList<UsageHistoryEntry> entries,
        Func<UsageHistoryEntry, double?> selector,
        int pointCount)
    {
        // Insufficient history remains unavailable rather than receiving KPI-level interpolation.
        if (pointCount <= 0 || entries.Count == 0 || entries.Any(row => selector(row) is null)) return null;

        var values = new double[pointCount];
        // The span runs from midnight of the start date to the midnight after today, so today is
        // fully included. A start date after today gives a non-positive span and null.
        var totalSeconds = (today.Date.AddDays(1) - start.Date).TotalSeconds;
        if (totalSeconds <= 0) return null;
        foreach (var entry in entries)
        {
            var local = entry.Timestamp.ToLocalTime();
            // The index is the entry's fraction of the span times the slice count, clamped so that
            // out-of-range timestamps land in the first or last slice. For example, with a
            // three-day span (72 hours), an entry 36 hours in gives 0.5 × 9 = 4.5, which lands in
            // slice 4.
            var index = Math.Clamp((int)(((local.DateTime - start.Date).TotalSeconds / totalSeconds) * pointCount), 0, pointCount - 1);
            // Negative values are floored at zero before summing.
            values[index] += Math.Max(0, selector(entry)!.Value);
        }

        return values;
    }

    internal static ActivityMomentumSeries? BuildActivityMomentum(
        DateTime start,
        DateTime today,
        IReadOnlyList<UsageHistoryEntry> selectedEntries,
        IReadOnlyList<UsageHistoryEntry> allEntries,
        Func<UsageHistoryEntry, double?> selector)
    {
        var actual = BuildActivitySlices(start, today, selectedEntries, selector, 9);
        if (actual is null) return null;

        // Despite its name, this holds the period length in days, inclusive of both ends.
        var totalSeconds = (today.Date - start.Date).Days + 1;
        if (totalSeconds <= 0) return null;
        // The baseline window covers the four period lengths immediately before start. Its 36
        // slices are four times nine, so each baseline slice spans the same time as a current
        // slice. For example, a 7-day period gets a 28-day window ending the day before start.
        var baselineStart = start.Date.AddDays(-totalSeconds * 4);
        var baselineEnd = start.Date.AddDays(-1);
        var eligibleEntries = allEntries.Where(row => row.Timestamp.ToLocalTime().Date < start.Date).ToArray();
        var baselineHistory = eligibleEntries.Where(row => row.Timestamp.ToLocalTime().Date >= baselineStart).ToArray();
        // The historical baseline is used only when the earliest earlier entry falls on or before
        // the window start, meaning history covers the whole window. If the window itself has no
        // entries, the slice builder returns null and the current average is used instead.
        var fourPeriodSlices = eligibleEntries.Length > 0 && eligibleEntries.Min(row => row.Timestamp.ToLocalTime().Date) <= baselineStart
            ? BuildActivitySlices(baselineStart, baselineEnd, baselineHistory, selector, 36)
            : null;
        var usesHistoricalBaseline = fourPeriodSlices is not null;
        var typicalValue = usesHistoricalBaseline ? fourPeriodSlices!.Average() : actual.Average();
        // A zero, negative or non-finite typical value gives no series. This happens, for example,
        // when every slice is zero.
        if (!double.IsFinite(typicalValue) || typicalValue <= 0) return null;

        // Deviations are each slice's actual value minus the typical per-slice value.
        return new ActivityMomentumSeries(
            actual.Select(value => value - typicalValue).ToArray(),
            actual,
            typicalValue,
            usesHistoricalBaseline);
    }

    internal static IReadOnlyList<string> BuildActivityTrendPointLabels(DateTime start, DateTime today, ActivityMomentumSeries momentum, UsageMetric metric)
    {
        var actual = momentum?.ActualValues;
        // Labels are produced only for a nine-value series; anything else yields an empty list.
        if (actual is not { Count: 9 }) return [];
        var periodStart = start.Date;
        var periodEndExclusive = today.Date.AddDays(1);
        var span = periodEndExclusive - periodStart;
        if (span <= TimeSpan.Zero) return [];

        return Enumerable.Range(0, 9).Select(index =>
        {
            // Slice boundaries are rounded tick positions at index/9 of the span. The inclusive
            // end is one tick before the next slice starts, so a three-day span gives slice 1 from
            // midnight to 07:59:59.9999999.
            var sliceStart = periodStart.AddTicks((long)Math.Round(span.Ticks * (index / 9d)));
            var sliceEnd = periodStart.AddTicks((long)Math.Round(span.Ticks * ((index + 1) / 9d)));
            var inclusiveEnd = sliceEnd.AddTicks(-1);
            var actualText = FormatActivityMomentumValue(momentum.ActualValues[index], metric);
            var typicalText = FormatActivityMomentumValue(momentum.TypicalValuePerSlice, metric);
            var deviationText = FormatSignedActivityMomentumValue(momentum.Deviations[index], metric, momentum.BaselineDescription);
            // Acceleration compares each slice with the one before it, so the first slice has
            // nothing to compare against.
            var accelerationText = index == 0
                ? "First interval in this period"
                : FormatAcceleration(momentum.ActualValues[index] - momentum.ActualValues[index - 1], momentum.TypicalValuePerSlice, metric);
            return $"Slice {index + 1} of 9 · {FormatActivityTrendInterval(sliceStart, inclusiveEnd)} · {actualText}; {momentum.BaselineDescription} {typicalText}; {deviationText} · {accelerationText}";
        }).ToArray();
    }

    private static string FormatActivityTrendInterval(DateTime start, DateTime end)
    {
        // A slice within one day shows the long date once with a time range; a slice crossing days
        // shows the general date and time at both ends.
        if (start.Date == end.Date) return $"{start.ToString("D", System.Globalization.CultureInfo.CurrentCulture)}, {start.ToString("t", System.Globalization.CultureInfo.CurrentCulture)}–{end.ToString("t", System.Globalization.CultureInfo.CurrentCulture)}";
        return start.ToString("g", System.Globalization.CultureInfo.CurrentCulture) + "–" + end.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }

    private string FormatActivityMomentumSummary(ActivityMomentumSeries momentum)
    {
        var percent = Math.Abs(momentum.RelativeDeviation).ToString("P0", System.Globalization.CultureInfo.CurrentCulture);
        // Without a historical baseline this message takes precedence over any deviation. A
        // relative deviation under 2.5% in size is reported as in line with the typical value.
        if (!momentum.UsesHistoricalBaseline)
            return "This period's average is used as the baseline while Lorsabex builds your longer-term activity history.";
        if (Math.Abs(momentum.RelativeDeviation) < 0.025)
            return $"Activity is in line with your typical {SelectedActivityTrendMetric.Label.ToLower(System.Globalization.CultureInfo.CurrentCulture)} for this period.";
        return $"Activity is {percent} {(momentum.RelativeDeviation > 0 ? "above" : "below")} your typical {SelectedActivityTrendMetric.Label.ToLower(System.Globalization.CultureInfo.CurrentCulture)} for this period.";
    }

    private static string FormatActivityMomentumValue(double rawValue, UsageMetric metric)
    {
        // Duration and time saved are stored in seconds and shown in minutes.
        var displayValue = metric is UsageMetric.Duration or UsageMetric.TimeSaved ? rawValue / 60 : rawValue;
        return FormatMetric(displayValue, metric);
    }

    private static string FormatSignedActivityMomentumValue(double rawValue, UsageMetric metric, string baselineDescription)
    {
        var magnitude = FormatActivityMomentumValue(Math.Abs(rawValue), metric);
        // A deviation of exactly zero reads as "at" the baseline, with no magnitude.
        return rawValue > 0 ? magnitude + " above " + baselineDescription : rawValue < 0 ? magnitude + " below " + baselineDescription : "at " + baselineDescription;
    }

    private static string FormatAcceleration(double rawChange, double baseline, UsageMetric metric)
    {
        // The threshold is 2% of the baseline in raw units, with a floor of 0.01. Changes within
        // it count as no material change.
        var threshold = Math.Max(0.01, baseline * 0.02);
        if (Math.Abs(rawChange) <= threshold)
            return "No material change from the previous slice";
        // A change up to a quarter of the baseline is gradual. For example, with a baseline of 100
        // words, +20 is a gradual increase and −40 is a substantial decrease.
        var magnitude = Math.Abs(rawChange) <= baseline * 0.25 ? "Gradual" : "Substantial";
        return $"{magnitude} {(rawChange > 0 ? "increase" : "decrease")}: {FormatActivityMomentumValue(Math.Abs(rawChange), metric)} {(rawChange > 0 ? "more" : "less")} than the previous slice";
    }
}
