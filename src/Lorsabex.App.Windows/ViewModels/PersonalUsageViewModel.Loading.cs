/*
 * Loads personal usage snapshots and turns them into bindable text, numbers and flags for the
 * usage screen. LoadAsync starts the detail query and, when a comparison range exists, the
 * comparison query, then stores totals, reliability, completeness, entries, speaking-speed
 * benchmark and streak in fields. It then raises change notifications for the properties that read
 * those fields and calls Rebuild. Nearly all properties here are computed on each get from those
 * fields, so they only refresh when a load raises their names. A call made while a load is running
 * sets a flag, and the running load starts one more load when it finishes. Usage-change events are
 * moved onto the UI dispatcher, trigger a reload and then advance the workday streak.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class PersonalUsageViewModel : ViewModelBase, IViewActivationAware
{
    public string SessionCompositionDataQualityMessage
    {
        get
        {
            // Adds excluded sessions from the current and previous compositions, with a missing
            // previous one counted as zero. For example, 2 + 1 gives "3 completed sessions without
            // valid durations are not included". Exactly one uses the singular sentence, and zero
            // gives an empty string.
            var excluded = _sessionComposition.ExcludedSessionCount
                           + (_previousSessionComposition?.ExcludedSessionCount ?? 0);
            return excluded switch
            {
                0 => string.Empty,
                1 => "One completed session without a valid duration is not included.",
                _ => $"{excluded:N0} completed sessions without valid durations are not included."
            };
        }
    }

    /// <summary>
    /// Derived from the message, so the notice flag and its text cannot disagree.
    /// </summary>
    public bool HasSessionCompositionDataQualityNotice =>
        !string.IsNullOrEmpty(SessionCompositionDataQualityMessage);

    /// <summary>
    /// Drops null or blank parts before joining with single spaces, so a missing previous
    /// composition or an absent notice leaves no doubled spaces.
    /// </summary>
    public string SessionCompositionAutomationText => string.Join(" ", new[]
    {
        SessionCompositionInsight,
        CurrentSessionComposition.AutomationText,
        PreviousSessionComposition?.AutomationText,
        HasSessionCompositionDataQualityNotice ? SessionCompositionDataQualityMessage : null
    }.Where(text => !string.IsNullOrWhiteSpace(text)));

    public string GoalInput
    {
        get => _goalInput;
        set
        {
            // The validation error is cleared only when the input actually changes, because
            // SetProperty returns true only then. Assigning the same text keeps a shown error.
            if (SetProperty(ref _goalInput, value))
                GoalValidationMessage = string.Empty;
        }
    }

    public bool IsGoalEditorVisible
    {
        get => _isGoalEditorVisible;
        private set
        {
            // ShowGoalProgress is the inverse of this flag, so its notification is raised here to
            // keep the editor and the progress view mutually exclusive in bindings.
            if (SetProperty(ref _isGoalEditorVisible, value))
                OnPropertyChanged(nameof(ShowGoalProgress));
        }
    }

    public string GoalValidationMessage
    {
        get => _goalValidationMessage;
        private set
        {
            // HasGoalValidationError is derived from this message, so it is notified with it.
            if (SetProperty(ref _goalValidationMessage, value))
                OnPropertyChanged(nameof(HasGoalValidationError));
        }
    }

    public bool HasGoalValidationError => !string.IsNullOrEmpty(GoalValidationMessage);
    public bool IsAutomaticWeeklyGoal => _mainViewModel.WeeklyGoalMode == WeeklyGoalMode.Automatic;
    public bool HasCustomWeeklyGoal => !IsAutomaticWeeklyGoal;
    public bool ShowGoalProgress => !IsGoalEditorVisible;
    public int CurrentWeekWords => _insights.CurrentWeekWords;
    public int WeeklyGoal => _insights.EffectiveGoal;
    /// <summary>
    /// Any progress value above 100 is clamped to 100, so a bar bound to it never overfills.
    /// </summary>
    public double WeeklyGoalProgress => Math.Min(100, _insights.GoalProgress);
    public string WeeklyGoalHeadline => $"{CurrentWeekWords:N0} / {WeeklyGoal:N0} words";
    /// <summary>
    /// A goal of zero or less shows "0%" instead of dividing. Otherwise 1,250 words against a goal
    /// of 1,000 gives 1250 * 100 / 1000 = "125%", and 333 against 1,000 gives "33.3%".
    /// </summary>
    public string WeeklyGoalPercentage => WeeklyGoal <= 0 ? "0%" : $"{CurrentWeekWords * 100d / WeeklyGoal:0.#}%";
    /// <summary>
    /// Below the goal the insights status is shown. At or above it, 1,250 words against 1,000 reads
    /// "Goal reached · 250 words above target", and reaching the goal exactly reads "0 words above
    /// target".
    /// </summary>
    public string WeeklyGoalOverflowStatus => CurrentWeekWords < WeeklyGoal
        ? _insights.GoalStatus
        : $"Goal reached · {CurrentWeekWords - WeeklyGoal:N0} words above target";
    public string WeeklyGoalStatus => _insights.GoalStatus;

    public string WeeklyGoalBasisText
    {
        get
        {
            if (!IsAutomaticWeeklyGoal)
                return "Custom weekly goal";
            // A baseline count of zero selects the starter wording. Any other count is written
            // into the automatic-goal sentence.
            return _insights.BaselineWeekCount == 0
                ? "Starter goal · adapts after your first completed week"
                : $"Automatic goal · 10% above your recent {_insights.BaselineWeekCount}-week average";
        }
    }

    public string NextWeekGoalText => IsAutomaticWeeklyGoal
        ? $"Projected next week · {_insights.NextWeekGoal:N0} words · updates as you dictate"
        : $"Next week · {_insights.NextWeekGoal:N0} words · your custom goal continues";
    public string GoalEditButtonText => "Edit goal";

    public string WeeklyGoalAutomationHelpText => IsAutomaticWeeklyGoal
        ? $"Automatic weekly goal of {WeeklyGoal:N0} words. {WeeklyGoalBasisText}. {NextWeekGoalText}."
        : $"Custom weekly goal of {WeeklyGoal:N0} words. {NextWeekGoalText}.";

    public string ThisWeekTimeSaved => TimeSavedFormatter.FormatSummary(_insights.CurrentWeekTimeSavedSeconds);
    public int ThisWeekActiveDays => _insights.CurrentWeekActiveDays;
    public int ThisWeekSessions => _insights.CurrentWeekSessions;
    public int ThisWeekAverageWordsPerSession => _insights.CurrentWeekAverageWordsPerSession;
    public string MomentumSummary => _insights.MomentumSummary;
    public string BestDaySummary => _insights.BestDaySummary;
    public string StrongestWeekdaySummary => _insights.StrongestWeekdaySummary;
    public bool HasPersonalPatterns => _insights.HasPersonalPatterns;
    public bool HasLimitedWordData => _insights.HasLimitedWordData;
    public PersonalUsageCompleteness Completeness => _completeness;
    /// <summary>
    /// Estimated usage covers reconstructed older sessions and sessions whose time distribution is
    /// estimated. Unavailable usage, below, covers missing durations and time distributions that
    /// are unavailable.
    /// </summary>
    public bool HasEstimatedUsage =>
        _completeness.LegacyReconstructedSessions > 0
        || _completeness.EstimatedTimeDistributionSessions > 0;
    public bool HasUnavailableUsage =>
        _completeness.MissingDurationSessions > 0
        || _completeness.UnavailableTimeDistributionSessions > 0;
    public bool HasCompletenessNotice => HasEstimatedUsage || HasUnavailableUsage;
    /// <summary>
    /// Checked in this order: both kinds present, unavailable only, estimated only, then neither.
    /// </summary>
    public string CompletenessSummary => HasEstimatedUsage && HasUnavailableUsage
        ? "Some activity in this period is estimated, and some sessions have unavailable metrics. Missing values are not shown as zero."
        : HasUnavailableUsage
            ? "Some sessions in this period have unavailable metrics. Missing values are not shown as zero."
            : HasEstimatedUsage
                ? "Some activity in this period is estimated from older or incomplete records."
                : "All displayed usage metrics are based on complete local records.";
    public string LimitedWordDataMessage =>
        "Some older sessions do not include word totals, so weekly word insights may be incomplete.";
    public StreakInfo StreakInfo => _streakInfo;
    public string TimeSaved => TimeSavedFormatter.FormatSummary(_canonicalTotals.TimeSavedSeconds);
    public long WordsDictated => _canonicalTotals.WordCount;
    public double CanonicalSpeakingDurationSeconds => _canonicalTotals.SpeakingDurationSeconds;
    public double CanonicalTimeSavedSeconds => _canonicalTotals.TimeSavedSeconds;

    /// <summary>
    /// Words per minute is words divided by seconds, times 60, then rounded. For example, 900 words
    /// over 300 seconds gives 180. A zero or negative duration returns 0 instead of dividing.
    /// </summary>
    public int AverageWpm => _canonicalTotals.SpeakingDurationSeconds <= 0
        ? 0
        : (int)Math.Round(_canonicalTotals.WordCount / _canonicalTotals.SpeakingDurationSeconds * 60);
    public bool HasSpeakingSpeedBenchmark => _speakingSpeedBenchmark.HasEnoughData;
    public bool NeedsMoreSpeakingSpeedData => !_speakingSpeedBenchmark.HasEnoughData;
    /// <summary>
    /// Null benchmark values fall back to 0. They are only meaningful when
    /// HasSpeakingSpeedBenchmark is true.
    /// </summary>
    public int SpeakingSpeedWpm => _speakingSpeedBenchmark.WordsPerMinute ?? 0;
    public int SpeakingSpeedPercentile => _speakingSpeedBenchmark.EstimatedPercentile ?? 0;
    public string SpeakingSpeedPaceLabel => _speakingSpeedBenchmark.PaceLabel;
    public string SpeakingSpeedComparison =>
        HasSpeakingSpeedBenchmark
            ? $"{SpeakingSpeedPaceLabel} · estimated {SpeakingSpeedPercentile}th percentile"
            : "Record a little more to estimate your speaking pace.";
    public string SpeakingSpeedSampleSummary => HasSpeakingSpeedBenchmark
        ? $"Based on canonical local usage · {_speakingSpeedBenchmark.EligibleRecordingCount:N0} retained sessions"
        : $"Needs 300 words and 2 minutes of active speech · currently {_speakingSpeedBenchmark.EligibleWordCount:N0} words";
    public string SpeakingSpeedMethodExplanation =>
        "This is an approximate comparison based on a reference distribution of typical speaking speeds. It is not currently calculated from other Lorsabex users. Your result may also be affected by pauses, recording length, transcription accuracy, language, multiple speakers, and recording conditions.";
    public string SpeakingSpeedAutomationText => HasSpeakingSpeedBenchmark
        ? $"{SpeakingSpeedWpm} words per minute. {SpeakingSpeedComparison}. {SpeakingSpeedPaceLabel}. Estimated comparison. {SpeakingSpeedMethodExplanation}"
        : $"Estimated speaking-speed comparison unavailable. {SpeakingSpeedComparison} {SpeakingSpeedSampleSummary}";

    public bool HasReliabilityData => _reliability.AttemptCount > 0;
    public string CompletionRateDisplay => FormatReliabilityRate(_reliability.CompletionRate);
    public string CompletionRateSupport => _reliability.IsCompletionRateAvailable
        ? $"{_reliability.CompletionCount:N0} of {_reliability.AttemptCount:N0} attempts completed"
        : $"Not enough data · {5:N0} attempts required";

    public string InsertionSuccessRateDisplay => FormatReliabilityRate(_reliability.InsertionSuccessRate);
    public string InsertionSuccessRateSupport => _reliability.IsInsertionSuccessRateAvailable
        ? $"{_reliability.InsertionSuccessCount:N0} of {_reliability.InsertionAttemptCount:N0} insertions succeeded"
        : $"Not enough data · {5:N0} insertion attempts required";

    public int FailedAttemptCount => _reliability.FailedCount;
    public int CancelledAttemptCount => _reliability.CancelledCount;
    public int BlockedAttemptCount => _reliability.BlockedCount;
    public int InterruptedAttemptCount => _reliability.InterruptedCount;
    public int UnsuccessfulAttemptCount => _reliability.UnsuccessfulAttemptCount;
    /// <summary>
    /// With no attempts an em dash is shown instead of dividing. For example, 3 unsuccessful out of
    /// 40 gives "7.5% of attempts".
    /// </summary>
    public string UnsuccessfulAttemptRateDisplay =>
        _reliability.AttemptCount == 0
            ? "—"
            : $"{_reliability.UnsuccessfulAttemptCount * 100d / _reliability.AttemptCount:0.#}% of attempts";
    /// <summary>
    /// Adds the plural "s" for every count except 1.
    /// </summary>
    public string AttemptOutcomeSummary => _reliability.UnsuccessfulAttemptCount == 0
        ? "No unsuccessful attempts recorded."
        : $"{_reliability.UnsuccessfulAttemptCount:N0} unsuccessful attempt{(_reliability.UnsuccessfulAttemptCount == 1 ? string.Empty : "s")} recorded.";

    public Task ActivateAsync()
    {
        // Each activation triggers a full reload instead of reusing earlier data.
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A call made during a load does not start a second load. It only records the request, and
        // the running load's finally block starts one more load, so many calls in a row collapse
        // into a single follow-up.
        if (IsLoading)
        {
            _reloadRequested = true;
            return;
        }

        IsLoading = true;
        HasError = false;
        // Raised here and again in finally, so bindings re-read it at both the start and the end
        // of a load.
        OnPropertyChanged(nameof(HasNoUsage));
        try
        {
            // Both queries are started before either is awaited, so they run at the same time. A
            // null comparison range leaves the comparison task null.
            var detailRange = GetDetailQueryRange(_selectedPeriod, DateTime.Today);
            var detailTask = _queryService.GetSnapshotAsync(detailRange.From, detailRange.To);
            var comparisonRange = GetComparisonQueryRange(_selectedPeriod, DateTime.Today);
            var comparisonTask = comparisonRange is null
                ? null
                : _queryService.GetSnapshotAsync(comparisonRange.Value.From, comparisonRange.Value.To);
            PersonalUsageSnapshot snapshot = await detailTask;
            // A null comparison snapshot makes GetComparisonActiveDays return null and
            // ComparisonEntries return an empty list.
            _comparisonSnapshot = comparisonTask is null ? null : await comparisonTask;
            _usageSessions = snapshot.Sessions;
            _canonicalTotals = snapshot.Totals;
            _reliability = snapshot.Reliability;
            _completeness = snapshot.Completeness;
            // Projected once into an array, so CurrentEntries can filter it many times without
            // converting the sessions again.
            _allEntries = snapshot.Sessions.Select(ToUsageEntry).ToArray();
            // The benchmark is computed from the aggregated canonical totals, not from each
            // session.
            _speakingSpeedBenchmark = SpeakingSpeedBenchmarkCalculator.CalculateAggregate(
                _canonicalTotals.SessionCount,
                _canonicalTotals.WordCount,
                _canonicalTotals.SpeakingDurationSeconds);
            // Week boundaries follow the current culture's first day of the week, so the same data
            // can give different streaks in different locales.
            _streakInfo = BuildWeeklyStreak(
                _allEntries,
                DateTime.Today,
                CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);

            // All fields are assigned before any notification, so each property reads a consistent
            // snapshot. Any new property that reads these fields must also be raised here, or it
            // will show stale values.
            OnPropertyChanged(nameof(StreakInfo));
            OnPropertyChanged(nameof(TimeSaved));
            OnPropertyChanged(nameof(WordsDictated));
            OnPropertyChanged(nameof(AverageWpm));
            NotifySpeakingSpeedProperties();
            OnPropertyChanged(nameof(CanonicalSpeakingDurationSeconds));
            OnPropertyChanged(nameof(CanonicalTimeSavedSeconds));
            OnPropertyChanged(nameof(HasReliabilityData));
            OnPropertyChanged(nameof(CompletionRateDisplay));
            OnPropertyChanged(nameof(CompletionRateSupport));
            OnPropertyChanged(nameof(InsertionSuccessRateDisplay));
            OnPropertyChanged(nameof(InsertionSuccessRateSupport));
            OnPropertyChanged(nameof(FailedAttemptCount));
            OnPropertyChanged(nameof(CancelledAttemptCount));
            OnPropertyChanged(nameof(BlockedAttemptCount));
            OnPropertyChanged(nameof(InterruptedAttemptCount));
            OnPropertyChanged(nameof(UnsuccessfulAttemptCount));
            OnPropertyChanged(nameof(UnsuccessfulAttemptRateDisplay));
            OnPropertyChanged(nameof(AttemptOutcomeSummary));
            OnPropertyChanged(nameof(Completeness));
            OnPropertyChanged(nameof(HasEstimatedUsage));
            OnPropertyChanged(nameof(HasUnavailableUsage));
            OnPropertyChanged(nameof(HasCompletenessNotice));
            OnPropertyChanged(nameof(CompletenessSummary));
            // Runs only after every field is assigned, so it sees the new snapshot.
            Rebuild();
            // Daily streaks are refreshed only while the streaks sheet is selected.
            if (SelectedSheetView == UsageSheetView.Streaks)
                await RefreshDailyStreaksAsync();
        }
        catch (Exception ex)
        {
            // Fields assigned before the failure keep their new values. The user sees a generic
            // message, and only the exception type and message are written to the diagnostic log.
            HasError = true;
            ErrorMessage = "Your usage data could not be loaded. Dictation is not affected.";
            DebugLog.LogDiagnostic(
                "personal_usage_load_failed",
                "[PersonalUsage] " + ex.GetType().Name + ": " + ex.Message,
                LogSeverity.Error,
                LogCategory.System,
                nameof(PersonalUsageViewModel),
                "failure");
        }
        finally
        {
            // Runs after both success and failure. The flag is cleared before the follow-up load
            // starts, and IsLoading is already false, so that load runs instead of being deferred
            // again. Its task is discarded, and its own failures are handled by its catch block.
            IsLoading = false;
            OnPropertyChanged(nameof(HasNoUsage));
            if (_reloadRequested)
            {
                _reloadRequested = false;
                _ = LoadAsync();
            }
        }
    }

    /// <summary>
    /// Counts distinct local calendar days in the comparison snapshot that have a completed session
    /// with words or speech. It uses the same completed, stopped, started timestamp fallback as
    /// ToUsageEntry. It returns null, not zero, when there is no comparison snapshot.
    /// </summary>
    private int? GetComparisonActiveDays() =>
        _comparisonSnapshot is null ? null : _comparisonSnapshot.Sessions
            .Where(row => row.Outcome == UsageSessionOutcome.Completed
                && (row.WordCount > 0 || row.ActiveSpeechDurationSeconds > 0))
            .Select(row => (row.CompletedAtUtc ?? row.RecordingStoppedAtUtc ?? row.RecordingStartedAtUtc).ToLocalTime().Date)
            .Distinct()
            .Count();

    private IReadOnlyList<UsageHistoryEntry> CurrentEntries()
    {
        var today = DateTime.Today;
        // Both bounds are compared as local dates, so entries dated after today are excluded even
        // if they are in the snapshot.
        var start = GetStartDate(_selectedPeriod, today, _allEntries);
        return _allEntries.Where(row => row.Timestamp.ToLocalTime().Date >= start
                                        && row.Timestamp.ToLocalTime().Date <= today)
            .ToArray();
    }

    private IReadOnlyList<UsageHistoryEntry> ComparisonEntries()
    {
        // Converted again on every call instead of being cached.
        return _comparisonSnapshot?.Sessions.Select(ToUsageEntry).ToArray()
               ?? Array.Empty<UsageHistoryEntry>();
    }

    /// <summary>
    /// Tells "no data" apart from zero. An empty list gives 0, a list whose values are all null
    /// gives null, and otherwise the known values are summed. For example, [5, null, 3] gives 8 and
    /// [null, null] gives null.
    /// </summary>
    private static double? KnownSum(IReadOnlyList<UsageHistoryEntry> entries, Func<UsageHistoryEntry, double?> selector)
    {
        if (entries.Count == 0) return 0;
        var known = entries.Select(selector).Where(value => value.HasValue).Select(value => value!.Value).ToArray();
        return known.Length == 0 ? null : known.Sum();
    }

    /// <summary>
    /// Converts an int? selector to double? so it can reuse KnownSum and keep its null rules.
    /// </summary>
    private static double? KnownIntSum(IReadOnlyList<UsageHistoryEntry> entries, Func<UsageHistoryEntry, int?> selector) =>
        KnownSum(entries, row => selector(row) is { } value ? value : null);

    private KpiTrendBadge? BuildTrend(
        KpiDefinition definition,
        double? current,
        double? previous,
        bool isEstimated = false)
    {
        // No badge is built for the all-time period or when there is no previous value to compare
        // with.
        if (_selectedPeriod == UsagePeriod.AllTime || previous is null) return null;
        var trend = KpiTrendCalculator.Calculate(definition, current, previous);
        // The three special states get fixed icons. Otherwise the icon follows the trend
        // direction, and an unchanged trend uses the minus icon.
        var icon = trend.State switch
        {
            KpiTrendState.InsufficientData => HeroIconKind.Sparkles,
            KpiTrendState.NoActivity => HeroIconKind.MinusCircle,
            KpiTrendState.NewActivity => HeroIconKind.QuestionMarkCircle,
            _ when trend.Direction == KpiTrendDirection.Up => HeroIconKind.ArrowTrendingUp,
            _ when trend.Direction == KpiTrendDirection.Down => HeroIconKind.ArrowTrendingDown,
            _ => HeroIconKind.MinusCircle
        };
        var comparison = "vs. previous " + GetComparisonPeriodLabel(_selectedPeriod);
        // Magnitudes are shown without a sign because the icon and the automation text already
        // give the direction. For example, a relative change of -12.5 reads "12.5%", and a change
        // in points reads "12.5 percentage points".
        var label = trend.State switch
        {
            KpiTrendState.InsufficientData => "No previous-period comparison",
            KpiTrendState.NoActivity => "No activity yet",
            KpiTrendState.NewActivity => "Not enough data",
            _ when trend.Direction == KpiTrendDirection.Unchanged && definition.ChangeKind == KpiTrendChangeKind.RelativePercent => "0%",
            _ when trend.Direction == KpiTrendDirection.Unchanged => "No change",
            _ when definition.ChangeKind == KpiTrendChangeKind.RelativePercent =>
                Math.Abs(trend.Change!.Value).ToString("0.#", CultureInfo.CurrentCulture) + "%",
            _ when definition.ChangeKind == KpiTrendChangeKind.PercentagePoints =>
                Math.Abs(trend.Change!.Value).ToString("0.#", CultureInfo.CurrentCulture) + " percentage points",
            _ => Math.Abs(trend.Change!.Value).ToString("0.#", CultureInfo.CurrentCulture) + " " + definition.Unit
        };
        // Labels for the special states are shown alone, without the "vs. previous" phrase.
        var qualifiedLabel = trend.State is KpiTrendState.InsufficientData
            or KpiTrendState.NoActivity or KpiTrendState.NewActivity
            ? label
            : label + " " + comparison;
        var direction = trend.Direction == KpiTrendDirection.Up
            ? "increased"
            : trend.Direction == KpiTrendDirection.Down ? "decreased" : "did not change";
        // Reads like "{Name} decreased: 12.5%, vs. previous {period}." for screen readers.
        var automation = $"{definition.Name} {direction}: {label}, {comparison}.";
        var estimateNote = isEstimated
            ? " Time saved is estimated from Lorsabex's configured typing-speed assumption."
            : string.Empty;
        // The note about typing speed is added only for badges marked as estimated.
        var tooltip = $"Compared with the immediately preceding {GetComparisonPeriodLabel(_selectedPeriod)} of equal length. The change is {(definition.ChangeKind == KpiTrendChangeKind.RelativePercent ? "relative" : "absolute")}.{estimateNote}";
        return new KpiTrendBadge(qualifiedLabel, automation, tooltip, trend.Tone, icon, trend.Direction);
    }

    internal static string FormatReliabilityRate(double? rate)
    {
        // Uses the current culture's percent format with one decimal, so 0.925 shows as 92.5% in
        // an English culture. A null rate shows "Not enough data".
        return rate is null
            ? "Not enough data"
            : rate.Value.ToString("P1", CultureInfo.CurrentCulture);
    }

    private void NotifySpeakingSpeedProperties()
    {
        OnPropertyChanged(nameof(HasSpeakingSpeedBenchmark));
        OnPropertyChanged(nameof(NeedsMoreSpeakingSpeedData));
        OnPropertyChanged(nameof(SpeakingSpeedWpm));
        OnPropertyChanged(nameof(SpeakingSpeedPercentile));
        OnPropertyChanged(nameof(SpeakingSpeedPaceLabel));
        OnPropertyChanged(nameof(SpeakingSpeedComparison));
        OnPropertyChanged(nameof(SpeakingSpeedSampleSummary));
        OnPropertyChanged(nameof(SpeakingSpeedMethodExplanation));
        OnPropertyChanged(nameof(SpeakingSpeedAutomationText));
    }

    /// <summary>
    /// Timestamps fall back from completed to recording stopped to recording started. Duration
    /// prefers active speech and falls back to captured audio length.
    /// </summary>
    private static UsageHistoryEntry ToUsageEntry(UsageSessionRecord row)
    {
        return new UsageHistoryEntry(
            row.SessionId,
            row.CompletedAtUtc ?? row.RecordingStoppedAtUtc ?? row.RecordingStartedAtUtc,
            row.ActiveSpeechDurationSeconds ?? row.CapturedAudioDurationSeconds,
            row.TimeSavedSeconds,
            row.WordCount);
    }

    private void OnUsageChanged(object? sender, EventArgs args)
    {
        // The event can arrive on another thread. It is moved onto the UI dispatcher when one
        // exists and the current thread lacks access. With no running Application, the refresh
        // runs directly on the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(async () =>
            {
                await RefreshAfterUsageChangeAsync();
            });
            return;
        }

        _ = RefreshAfterUsageChangeAsync();
    }

    private async Task RefreshAfterUsageChangeAsync()
    {
        // Reloads first, then advances the workday streak only when the streaks sheet is not
        // selected. The flag passed tells whether personal usage collection is enabled and private
        // mode is off.
        await LoadAsync();
        if (SelectedSheetView == UsageSheetView.Streaks)
            return;

        try
        {
            await _queryService.AdvanceWorkdayStreakAsync(
                DateTimeOffset.UtcNow,
                _mainViewModel.Settings.CollectPersonalUsage && !_mainViewModel.Settings.PrivateMode);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, because the callers discard this task.
            DebugLog.LogDiagnostic("workday_streak_advance_failed", "[WorkdayStreak] " + ex.GetType().Name + ": " + ex.Message, LogSeverity.Error, LogCategory.System, nameof(PersonalUsageViewModel), "failure");
        }
    }
}
