using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Presents local dictation totals without fabricating precise audio duration.
/// </summary>
public sealed partial class PersonalUsageViewModel : ViewModelBase, IViewActivationAware
{
    private readonly MainViewModel _mainViewModel;
    private readonly IPersonalUsageQueryService _queryService;
    private bool _reloadRequested;
    private IReadOnlyList<UsageHistoryEntry> _allEntries = Array.Empty<UsageHistoryEntry>();
    private IReadOnlyList<UsageSessionRecord> _usageSessions = Array.Empty<UsageSessionRecord>();
    private PersonalUsageTotals _canonicalTotals = new(0, 0, 0, 0);
    private PersonalUsageReliability _reliability = new(0, 0, 0, 0);
    private PersonalUsageCompleteness _completeness = new(0, 0, 0, 0, 0, 0, 0);
    private PersonalUsageSnapshot? _comparisonSnapshot;
    private StreakInfo _streakInfo = new() { Message = "Start your journey today!", Icon = Controls.HeroIconKind.Sparkles };
    private UsagePeriod _selectedPeriod = UsagePeriod.Last30Days;
    private UsageDashboardTab _selectedDashboardTab = UsageDashboardTab.Overview;
    private UsageSheetView _selectedSheetView = UsageSheetView.Usage;
    private readonly DispatcherTimer _dailyStreakClock = new() { Interval = TimeSpan.FromMinutes(1) };
    private DateOnly _lastDailyStreakDate;
    private TimeSpan _lastDailyStreakOffset;
    private bool _lastCollectionAvailable;
    private bool _dailyStreakReloadRequested;
    private string _lastDailyStreakZone = string.Empty;
    private readonly HashSet<string> _expandedHeatmapGroups = new(StringComparer.Ordinal);
    private UsageMetricOption _selectedMetric;
    private UsageMetricOption _selectedActivityTrendMetric;
    private UsageYearOption _selectedYear;
    private bool _isLoading;
    private bool _hasError;
    private bool _hasUsage;
    private string _errorMessage = string.Empty;
    private string _totalDuration = "0 min";
    private int _sessionCount;
    private int _activeDays;
    private int _longestStreak;
    private string _chartSummary = "No usage data is available for this period.";
    private string _heatmapMaximumLabel = "0";
    private string _weeklyDistributionPeak = string.Empty;
    private bool _hasWeeklyDistributionPeak;
    private string _weeklyDistributionEmptyMessage = string.Empty;
    private string _yearHeatmapSummary = string.Empty;
    private SessionCompositionPeriod _sessionComposition = SessionCompositionCalculator.Calculate(Array.Empty<UsageSessionRecord>());
    private SessionCompositionBar _currentSessionComposition = CreateEmptySessionCompositionBar("Current period");
    private SessionCompositionPeriod? _previousSessionComposition;
    private SessionCompositionBar? _previousSessionCompositionBar;
    private string _goalInput = string.Empty;
    private string _goalValidationMessage = string.Empty;
    private bool _isGoalEditorVisible;
    private bool _isAutomaticRecapPresentationInProgress;
    private readonly UsageRecapService _recapService = new();
    private UsageInsights _insights = UsageInsights.Empty;
    private ActivityMomentumSeries? _wordsActivityMomentum;
    private ActivityMomentumSeries? _durationActivityMomentum;
    private ActivityMomentumSeries? _sessionsActivityMomentum;
    private ActivityMomentumSeries? _timeSavedActivityMomentum;
    private SpeakingSpeedBenchmarkResult _speakingSpeedBenchmark = SpeakingSpeedBenchmarkCalculator.CalculateAggregate(0, 0, 0);

    /// <summary>
    /// Creates an instance of <see cref="PersonalUsageViewModel"/>.
    /// </summary>
    /// <param name="mainViewModel">The main shell state.</param>
    /// <param name="queryService">The personal usage query service.</param>
    public PersonalUsageViewModel(MainViewModel mainViewModel, IPersonalUsageQueryService queryService)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        _queryService = queryService ?? throw new ArgumentNullException(nameof(queryService));

        Metrics =
        [
            new UsageMetricOption(UsageMetric.Duration, "Dictation time"),
            new UsageMetricOption(UsageMetric.Words, "Words dictated"),
            new UsageMetricOption(UsageMetric.Sessions, "Sessions"),
            new UsageMetricOption(UsageMetric.TimeSaved, "Time saved")
        ];
        _selectedMetric = Metrics[0];
        _selectedActivityTrendMetric = Metrics[1];
        _selectedYear = new UsageYearOption(DateTime.Today.Year, DateTime.Today.Year.ToString(CultureInfo.CurrentCulture));
        RefreshCommand = new RelayCommand(async () => await LoadAsync());
        EditGoalCommand = new RelayCommand(BeginGoalEdit);
        SaveGoalCommand = new RelayCommand(SaveGoal);
        CancelGoalEditCommand = new RelayCommand(CancelGoalEdit);
        UseAutomaticGoalCommand = new RelayCommand(UseAutomaticGoal);
        SetGoalPresetCommand = new RelayCommand<string>(SetGoalPreset);
        ToggleHeatmapGroupCommand = new RelayCommand<string>(ToggleHeatmapGroup);
        OpenWeeklyRecapCommand = new RelayCommand(() => OpenRecap(UsageRecapType.Weekly));
        OpenMonthlyRecapCommand = new RelayCommand(() => OpenRecap(UsageRecapType.Monthly));
        OpenRecapCommand = new RelayCommand<UsageRecapListItem>(item => { if (item is not null) OpenRecap(item.Period); });
        _queryService.UsageChanged += OnUsageChanged;
        _dailyStreakClock.Tick += (_, _) =>
        {
            var collectionAvailable = _mainViewModel.Settings.CollectPersonalUsage && !_mainViewModel.Settings.PrivateMode;
            if (DateOnly.FromDateTime(DateTime.Now) != _lastDailyStreakDate
                || TimeZoneInfo.Local.Id != _lastDailyStreakZone
                || DateTimeOffset.Now.Offset != _lastDailyStreakOffset
                || collectionAvailable != _lastCollectionAvailable)
                _ = LoadAsync();
        };
    }

    /// <summary>
    /// Creates an instance that adapts a usage history service.
    /// </summary>
    /// <param name="mainViewModel">The main shell state.</param>
    /// <param name="historyService">The usage history service.</param>
    public PersonalUsageViewModel(MainViewModel mainViewModel, IUsageHistoryService historyService)
        : this(mainViewModel, new HistoryUsageQueryAdapter(historyService))
    {
    }

    /// <summary>
    /// Gets or sets the visible section within the usage overview.
    /// </summary>
    public UsageSheetView SelectedSheetView
    {
        get => _selectedSheetView;
        set
        {
            if (!SetProperty(ref _selectedSheetView, value)) return;
            OnPropertyChanged(nameof(IsRecapsSheetSelected));
            OnPropertyChanged(nameof(IsStreaksSheetSelected));
            if (value == UsageSheetView.Streaks)
            {
                _dailyStreakClock.Start();
                _ = RefreshDailyStreaksAsync();
            }
            else _dailyStreakClock.Stop();
        }
    }

    public bool IsRecapsSheetSelected => SelectedSheetView == UsageSheetView.Recaps;
    public bool IsStreaksSheetSelected => SelectedSheetView == UsageSheetView.Streaks;
    public string WeeklyRecapPeriodLabel
    {
        get
        {
            var period = _recapService.GetMostRecentCompletedPeriod(UsageRecapType.Weekly, DateTime.Today, CultureInfo.CurrentCulture);
            return $"Week of {period.Start:d MMM}–{period.End:d MMM yyyy}";
        }
    }
    public string MonthlyRecapPeriodLabel => _recapService.GetMostRecentCompletedPeriod(UsageRecapType.Monthly, DateTime.Today, CultureInfo.CurrentCulture)
        .Start.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
    public ICommand RefreshCommand { get; }
    public ICommand EditGoalCommand { get; }
    public ICommand SaveGoalCommand { get; }
    public ICommand CancelGoalEditCommand { get; }
    public ICommand UseAutomaticGoalCommand { get; }
    public ICommand SetGoalPresetCommand { get; }
    public ICommand ToggleHeatmapGroupCommand { get; }
    public ICommand OpenWeeklyRecapCommand { get; }
    public ICommand OpenMonthlyRecapCommand { get; }
    public ICommand OpenRecapCommand { get; }

    /// <summary>
    /// Gets the available metric options.
    /// </summary>
    public ObservableCollection<UsageMetricOption> Metrics { get; }

    /// <summary>
    /// Gets the selected metric.
    /// </summary>
    public UsageMetricOption SelectedMetric
    {
        get => _selectedMetric;
        set
        {
            if (value is null || !SetProperty(ref _selectedMetric, value)) return;
            Rebuild();
        }
    }

    /// <summary>Gets or sets the metric used for activity-trend analysis.</summary>
    public UsageMetricOption SelectedActivityTrendMetric
    {
        get => _selectedActivityTrendMetric;
        set
        {
            if (value is null || !SetProperty(ref _selectedActivityTrendMetric, value)) return;
            NotifyActivityTrendProperties();
        }
    }

    /// <summary>
    /// Gets or sets whether future weekly recaps should be available.
    /// </summary>
    public bool WeeklyRecapsEnabled
    {
        get => _mainViewModel.Settings.WeeklyRecapsEnabled;
        set
        {
            if (_mainViewModel.Settings.WeeklyRecapsEnabled == value) return;
            _mainViewModel.Settings.WeeklyRecapsEnabled = value;
            _mainViewModel.SaveSettings();
            OnPropertyChanged(nameof(WeeklyRecapsEnabled));
        }
    }

    /// <summary>
    /// Gets or sets whether future monthly recaps should be available.
    /// </summary>
    public bool MonthlyRecapsEnabled
    {
        get => _mainViewModel.Settings.MonthlyRecapsEnabled;
        set
        {
            if (_mainViewModel.Settings.MonthlyRecapsEnabled == value) return;
            _mainViewModel.Settings.MonthlyRecapsEnabled = value;
            _mainViewModel.SaveSettings();
            OnPropertyChanged(nameof(MonthlyRecapsEnabled));
        }
    }

    /// <summary>
    /// Gets or sets whether completed recap popups should appear automatically.
    /// </summary>
    public bool AutomaticRecapPopupsEnabled
    {
        get => _mainViewModel.Settings.AutomaticRecapPopupsEnabled;
        set
        {
            if (_mainViewModel.Settings.AutomaticRecapPopupsEnabled == value) return;
            _mainViewModel.Settings.AutomaticRecapPopupsEnabled = value;
            _mainViewModel.SaveSettings();
            OnPropertyChanged(nameof(AutomaticRecapPopupsEnabled));
        }
    }

    /// <summary>
    /// Gets or sets whether future streak reminders are enabled.
    /// </summary>
    public bool StreakRemindersEnabled
    {
        get => _mainViewModel.Settings.StreakRemindersEnabled;
        set
        {
            if (_mainViewModel.Settings.StreakRemindersEnabled == value) return;
            _mainViewModel.Settings.StreakRemindersEnabled = value;
            _mainViewModel.SaveSettings();
            OnPropertyChanged(nameof(StreakRemindersEnabled));
        }
    }

    /// <summary>
    /// Gets the selected time period.
    /// </summary>
    public UsagePeriod SelectedPeriod
    {
        get => _selectedPeriod;
        set
        {
            if (!SetProperty(ref _selectedPeriod, value)) return;
            OnPropertyChanged(nameof(IsAllTimeSelected));
            OnPropertyChanged(nameof(SelectedPeriodLabel));
            OnPropertyChanged(nameof(SpeakingSpeedSampleSummary));
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Gets whether the current filter includes every recorded use.
    /// </summary>
    public bool IsAllTimeSelected => SelectedPeriod == UsagePeriod.AllTime;

    /// <summary>
    /// Gets the current period's display name.
    /// </summary>
    public string SelectedPeriodLabel => GetPeriodLabel(SelectedPeriod);

    /// <summary>
    /// Gets or sets the usage-dashboard section.
    /// </summary>
    public UsageDashboardTab SelectedDashboardTab
    {
        get => _selectedDashboardTab;
        set
        {
            if (!SetProperty(ref _selectedDashboardTab, value)) return;
            OnPropertyChanged(nameof(IsOverviewTabSelected));
            OnPropertyChanged(nameof(IsTrendsTabSelected));
            OnPropertyChanged(nameof(IsPatternsTabSelected));
            OnPropertyChanged(nameof(IsReliabilityTabSelected));
        }
    }

    public bool IsOverviewTabSelected => SelectedDashboardTab == UsageDashboardTab.Overview;
    public bool IsTrendsTabSelected => SelectedDashboardTab == UsageDashboardTab.Trends;
    public bool IsPatternsTabSelected => SelectedDashboardTab == UsageDashboardTab.Patterns;
    public bool IsReliabilityTabSelected => SelectedDashboardTab == UsageDashboardTab.Reliability;

    /// <summary>
    /// Gets selectable calendar years.
    /// </summary>
    public ObservableCollection<UsageYearOption> AvailableYears { get; } = [];

    /// <summary>
    /// Gets or sets the calendar year shown by the year heatmap.
    /// </summary>
    public UsageYearOption SelectedYear
    {
        get => _selectedYear;
        set
        {
            if (value is null || !SetProperty(ref _selectedYear, value)) return;
            OnPropertyChanged(nameof(SelectedYearAutomationName));
            BuildYearHeatmap(DateTime.Today);
        }
    }

    public string SelectedYearAutomationName => "Calendar year: " + SelectedYear.Label;

    /// <summary>
    /// Gets a value indicating whether a query is running.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Gets a value indicating whether loading failed.
    /// </summary>
    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    /// <summary>
    /// Gets a value indicating whether the period contains measurable usage.
    /// </summary>
    public bool HasUsage
    {
        get => _hasUsage;
        private set
        {
            if (SetProperty(ref _hasUsage, value)) OnPropertyChanged(nameof(HasNoUsage));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the loaded period has no usage to display.
    /// </summary>
    public bool HasNoUsage => !HasUsage && !IsLoading && !HasError;

    /// <summary>
    /// Gets usage grouped by application archetype.
    /// </summary>
    public ObservableCollection<ApplicationArchetypeUsage> ApplicationUsage { get; } = [];

    /// <summary>
    /// Gets the previously completed recaps.
    /// </summary>
    public ObservableCollection<UsageRecapListItem> PreviousRecaps { get; } = [];

    /// <summary>Gets the daily-streak dashboard.</summary>
    public DailyStreakSheetViewModel DailyStreaks { get; } = new();

    /// <summary>
    /// Gets whether any applications contributed to the selected period.
    /// </summary>
    public bool HasApplicationUsage => ApplicationUsage.Count > 0;

    /// <summary>
    /// Gets whether no applications contributed to the selected period.
    /// </summary>
    public bool HasNoApplicationUsage => !HasApplicationUsage;

    /// <summary>
    /// Gets the total transcription uses across all applications.
    /// </summary>
    public int TotalTranscriptionUses => ApplicationUsage.Sum(static item => item.Count);

    /// <summary>
    /// Gets the transcription use count with its singular or plural noun.
    /// </summary>
    public string TotalTranscriptionUsesDisplay =>
        $"{TotalTranscriptionUses:N0} transcription {(TotalTranscriptionUses == 1 ? "use" : "uses")}";

    /// <summary>
    /// Gets the destination attempt count with its singular or plural noun.
    /// </summary>
    public string TotalDestinationAttemptsDisplay =>
        $"{TotalTranscriptionUses:N0} destination {(TotalTranscriptionUses == 1 ? "attempt" : "attempts")}";

    /// <summary>
    /// Gets the user-visible load failure.
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// Gets the total recorded dictation time for the selected period.
    /// </summary>
    public string TotalDuration
    {
        get => _totalDuration;
        private set => SetProperty(ref _totalDuration, value);
    }

    /// <summary>
    /// Gets the number of completed dictations.
    /// </summary>
    public int SessionCount
    {
        get => _sessionCount;
        private set => SetProperty(ref _sessionCount, value);
    }

    /// <summary>
    /// Gets the number of calendar days with completed dictations.
    /// </summary>
    public int ActiveDays
    {
        get => _activeDays;
        private set => SetProperty(ref _activeDays, value);
    }

    /// <summary>Gets the displayed period's total dictated words.</summary>
    public long SelectedWords => CurrentEntries().Sum(static row => row.WordCount ?? 0L);

    /// <summary>Gets the displayed period's aggregate saved time.</summary>
    public string SelectedTimeSaved => TimeSavedFormatter.FormatSummary(
        CurrentEntries().Sum(row => row.TimeSavedSeconds ?? 0));

    public int LongestStreak
    {
        get => _longestStreak;
        private set => SetProperty(ref _longestStreak, value);
    }

    public KpiTrendBadge WordsTrend => BuildTrend(
        KpiDefinitions.Words,
        KnownIntSum(CurrentEntries(), static row => row.WordCount),
        KnownIntSum(ComparisonEntries(), static row => row.WordCount),
        false);

    public KpiTrendBadge DurationTrend => BuildTrend(
        KpiDefinitions.Duration,
        KnownSum(CurrentEntries(), static row => row.SpeechDurationSeconds),
        KnownSum(ComparisonEntries(), static row => row.SpeechDurationSeconds),
        false);

    public KpiTrendBadge SessionsTrend => BuildTrend(
        KpiDefinitions.Sessions,
        CurrentEntries().Count,
        ComparisonEntries().Count,
        false);

    public KpiTrendBadge TimeSavedTrend => BuildTrend(
        KpiDefinitions.TimeSaved,
        KnownSum(CurrentEntries(), static row => row.TimeSavedSeconds),
        KnownSum(ComparisonEntries(), static row => row.TimeSavedSeconds),
        true);

    private ActivityMomentumSeries? SelectedActivityMomentum => SelectedActivityTrendMetric.Value switch
    {
        UsageMetric.Words => _wordsActivityMomentum,
        UsageMetric.Duration => _durationActivityMomentum,
        UsageMetric.Sessions => _sessionsActivityMomentum,
        UsageMetric.TimeSaved => _timeSavedActivityMomentum,
        _ => null
    };

    /// <summary>Gets the relative deviations from the typical activity level.</summary>
    public IReadOnlyList<double>? ActivityTrendValues => SelectedActivityMomentum?.Deviations;

    /// <summary>Gets whether a trend series is available for the selected metric.</summary>
    public bool HasActivityTrend => ActivityTrendValues is not null;

    /// <summary>Gets whether no trend series is available.</summary>
    public bool HasNoActivityTrend => !HasActivityTrend;

    /// <summary>Gets a concise textual equivalent of the temporal change sequence.</summary>
    public string ActivityTrendSummary => HasActivityTrend
        ? FormatActivityMomentumSummary(SelectedActivityMomentum!)
        : "No measured " + SelectedActivityTrendMetric.Label.ToLower(CultureInfo.CurrentCulture) + " is available to calculate an activity baseline.";

    /// <summary>Gets the historical or selected-period basis for the dotted level.</summary>
    public string ActivityTrendBaselineLabel => HasActivityTrend
        ? (SelectedActivityMomentum!.UsesHistoricalBaseline ? "Typical activity baseline" : "Selected-period average baseline") +
          " · " + FormatActivityMomentumValue(SelectedActivityMomentum.TypicalValuePerSlice, SelectedActivityTrendMetric.Value) + " per slice"
        : "Measured activity is needed to establish an average baseline.";

    /// <summary>Gets the average value represented by the dotted baseline.</summary>
    public double ActivityTrendBaselineValue => SelectedActivityMomentum?.TypicalValuePerSlice ?? 0;

    /// <summary>Gets the first date covered by the displayed trend window.</summary>
    public string ActivityTrendStartLabel => GetStartDate(SelectedPeriod, DateTime.Today, _allEntries).ToString("d MMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>Gets the most recent date covered by the displayed trend window.</summary>
    public string ActivityTrendEndLabel => DateTime.Today.ToString("d MMM yyyy", CultureInfo.CurrentCulture);

    public IReadOnlyList<string> ActivityTrendPointLabels => BuildActivityTrendPointLabels(
        GetStartDate(SelectedPeriod, DateTime.Today, _allEntries), DateTime.Today, SelectedActivityMomentum,
        SelectedActivityTrendMetric.Value);

    /// <summary>Gets automation detail containing the equal-slice numeric deviations.</summary>
    public string ActivityTrendAutomationText => ActivityTrendValues is null
        ? ActivityTrendSummary
        : $"{ActivityTrendSummary} {ActivityTrendBaselineLabel} Relative deviations from earliest to latest: {string.Join("; ", ActivityTrendValues.Select((value, index) => $"slice {index + 1}: {FormatSignedActivityMomentumValue(value, SelectedActivityTrendMetric.Value, SelectedActivityMomentum!.BaselineDescription)}"))}.";

    public KpiTrendBadge ActiveDaysTrend => BuildTrend(
        KpiDefinitions.ActiveDays,
        ActiveDays,
        GetComparisonActiveDays(),
        false);

    /// <summary>
    /// Gets a concise textual equivalent of the selected period.
    /// </summary>
    public string ChartSummary
    {
        get => _chartSummary;
        private set => SetProperty(ref _chartSummary, value);
    }

    /// <summary>
    /// Gets the numeric value represented by the highest heatmap intensity.
    /// </summary>
    public string HeatmapMaximumLabel
    {
        get => _heatmapMaximumLabel;
        private set => SetProperty(ref _heatmapMaximumLabel, value);
    }

    /// <summary>
    /// Gets calendar-day uses grouped by weekday.
    /// </summary>
    public ObservableCollection<UsageHeatmapRow> HeatmapRows { get; } = [];

    /// <summary>
    /// Gets the weekday labels displayed beside the local-time axis.
    /// </summary>
    public ObservableCollection<string> HeatmapWeekdays { get; } = [];

    /// <summary>
    /// Gets the weekly distribution rows.
    /// </summary>
    public ObservableCollection<WeeklyDistributionRow> WeeklyDistributionRows { get; } = [];

    /// <summary>
    /// Gets the weekly time axis labels.
    /// </summary>
    public ObservableCollection<WeeklyDistributionTimeAnchor> WeeklyDistributionTimeAnchors { get; } = [];

    /// <summary>
    /// Gets the highest-activity weekly cell summary.
    /// </summary>
    public string WeeklyDistributionPeak
    {
        get => _weeklyDistributionPeak;
        private set => SetProperty(ref _weeklyDistributionPeak, value);
    }

    public bool HasWeeklyDistributionPeak
    {
        get => _hasWeeklyDistributionPeak;
        private set => SetProperty(ref _hasWeeklyDistributionPeak, value);
    }

    /// <summary>
    /// Gets the explicit empty-state copy for weekly usage patterns.
    /// </summary>
    public string WeeklyDistributionEmptyMessage
    {
        get => _weeklyDistributionEmptyMessage;
        private set => SetProperty(ref _weeklyDistributionEmptyMessage, value);
    }

    /// <summary>
    /// Gets the month columns of the year heatmap.
    /// </summary>
    public ObservableCollection<YearHeatmapMonth> YearHeatmapMonths { get; } = [];

    /// <summary>
    /// Gets weekday rows for the year heatmap.
    /// </summary>
    public ObservableCollection<YearHeatmapRow> YearHeatmapRows { get; } = [];

    /// <summary>
    /// Gets the year-heatmap maximum concisely.
    /// </summary>
    public string YearHeatmapSummary
    {
        get => _yearHeatmapSummary;
        private set => SetProperty(ref _yearHeatmapSummary, value);
    }

    /// <summary>Gets the session composition bar for the selected period.</summary>
    public SessionCompositionBar CurrentSessionComposition => _currentSessionComposition;
    public SessionCompositionBar? PreviousSessionComposition => _previousSessionCompositionBar;
    /// <summary>Gets whether the selected or previous period contains eligible sessions.</summary>
    public bool HasSessionCompositionData => _sessionComposition.HasEligibleSessions || _previousSessionComposition?.HasEligibleSessions == true;
    public bool HasNoSessionCompositionData => !HasSessionCompositionData;
    /// <summary>Gets whether the computed previous equivalent period is available.</summary>
    public bool HasSessionCompositionComparison => _previousSessionCompositionBar is not null;
    /// <summary>Gets a summary comparing the current and previous session composition.</summary>
    public string SessionCompositionInsight => BuildSessionCompositionInsight(_sessionComposition, _previousSessionComposition);
    public string SessionCompositionComparisonUnavailableMessage =>
        SelectedPeriod == UsagePeriod.AllTime ? "All time has no equivalent earlier period for comparison." : "No earlier period is available for comparison.";

    /// <summary>
    /// Gets visible chart points.
    /// </summary>
    public ObservableCollection<UsageChartPoint> ChartPoints { get; } = [];

    public IReadOnlyList<double> HomeTimeSavedTrend { get; private set; } = Array.Empty<double>();
    public IReadOnlyList<double> HomeWordsTrend { get; private set; } = Array.Empty<double>();
    public IReadOnlyList<double> HomeSpeedTrend { get; private set; } = Array.Empty<double>();
    public IReadOnlyList<KpiWeekdayActivity> HomeWeekActivity { get; private set; } = Array.Empty<KpiWeekdayActivity>();
    public string HomeTimeSavedTrendSummary { get; private set; } = "No recent time-saved trend yet.";
    public string HomeWordsTrendSummary { get; private set; } = "No recent word trend yet.";
    public string HomeSpeedTrendSummary { get; private set; } = "No recent speaking-speed trend yet.";
    public string HomeStreakInsight { get; private set; } = "Start your first active week";
    public string HomeTimeSavedInsight { get; private set; } = "No activity this week";
    public string HomeWordsInsight { get; private set; } = "No activity this week";
    public string HomeSpeedInsight { get; private set; } = "Start dictating to compare your speed";
    public string HomeStreakDetails { get; private set; } =
        "A weekly streak counts consecutive calendar weeks with measured dictation activity.";
    public string HomeTimeSavedDetails { get; private set; } =
        "Estimated locally by comparing speaking time with Lorsabex's configured typing-speed assumption. The chart shows daily estimates for the last seven days.";
    public string HomeWordsDetails { get; private set; } =
        "Counts words from completed local dictation sessions. The bars show the last seven days; the final bar is today.";
    public string HomeSpeedDetails { get; private set; } =
        "Average words per minute uses measured words and active speaking time. The dotted line represents an estimated typical typing speed of 38 words per minute.";
}
