/*
 * Drives the home screen. It mirrors status, auto-setup and usage figures from MainViewModel, or
 * from PersonalUsageViewModel when one is supplied. It also shows a searchable, paged,
 * date-grouped history list, lets the user copy the last transcript with timed feedback, and
 * rotates a headline statistic between words, pages and essays. Property changes from the main,
 * privacy and usage view models are raised again under this class's own property names so that
 * bindings refresh. History changes, search edits and show-more clicks all lead to
 * RebuildHistoryViewAsync, and a newer rebuild cancels an older one through the shared
 * _historySearchCancellation field.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;
using WpfClipboard = System.Windows.Clipboard;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class HomeViewModel : ViewModelBase
{
    /// <summary>
    /// Number of history rows shown at first and added by each ShowMoreHistoryCommand run; a search
    /// change resets the count to this value.
    /// </summary>
    private const int HistoryPageSize = 25;
    private const string DefaultCopyHint = "Click to copy";
    private const string SuccessCopyHint = "Copied to clipboard";
    private const string FailedCopyHint = "Copy failed";
    /// <summary>
    /// Variants of the headline statistic; which ones are offered depends on the total word count,
    /// as UpdateDisplay decides.
    /// </summary>
    private enum DisplayMode { Words, Pages, Essays }
    /// <summary>
    /// Debounce for search typing: each edit restarts the timer, so a rebuild runs only after 200
    /// ms with no further change.
    /// </summary>
    private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(200);

    private readonly MainViewModel _mainViewModel;
    private readonly PrivacyViewModel _privacyViewModel;
    /// <summary>
    /// Optional; when null, every usage total falls back to MainViewModel, and the trend and
    /// insight properties fall back to empty arrays or fixed text.
    /// </summary>
    private readonly PersonalUsageViewModel? _personalUsageViewModel;
    /// <summary>
    /// Index into _activeModes of the statistic now shown; UpdateDisplay resets it to 0 when the
    /// mode list shrinks below it.
    /// </summary>
    private int _currentModeIndex = 0;
    /// <summary>
    /// Captured at construction, so the view model must be created on the UI thread; history events
    /// raised on other threads are marshalled back through it.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    /// <summary>
    /// How many matching history entries may be shown; grows by HistoryPageSize on each show-more
    /// click.
    /// </summary>
    private int _visibleHistoryCount = HistoryPageSize;
    private string _searchText = string.Empty;
    private readonly List<DisplayMode> _activeModes = new();
    /// <summary>
    /// Incremented by every copy-feedback start and every reset; a pending feedback timeout clears
    /// the state only if the counter still holds the value that timeout took, so an older timeout
    /// cannot undo newer feedback.
    /// </summary>
    private int _copyFeedbackVersion;
    
    public HistoryViewModel History { get; }
    public System.ComponentModel.ICollectionView HistoryView { get; private set; }
    /// <summary>
    /// Created only by the constructor that takes a HistoryViewModel; the other constructors leave
    /// it null, which is why every use of it is null-conditional or null-checked.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _searchTimer;
    /// <summary>
    /// Token source of the rebuild now running; cancelling it makes that rebuild discard its
    /// result. The rebuild clears the field when it finishes, unless a newer rebuild has replaced
    /// it.
    /// </summary>
    private CancellationTokenSource? _historySearchCancellation;
    /// <summary>
    /// Set while a background-priority refresh is already queued, so a burst of collection-change
    /// events yields one refresh.
    /// </summary>
    private bool _historyRefreshQueued;
    /// <summary>
    /// True when the last rebuild found more matching entries than it was allowed to show.
    /// </summary>
    private bool _hasMoreHistoryEntries;
    public bool HasMoreHistoryEntries
    {
        get => _hasMoreHistoryEntries;
        private set => SetProperty(ref _hasMoreHistoryEntries, value);
    }
    public System.Windows.Input.ICommand ShowMoreHistoryCommand { get; private set; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string, which SelectHistoryEntries treats as no filter.
            if (SetProperty(ref _searchText, value ?? string.Empty))
            {
                // A new query starts again at one page and hides the show-more button until the
                // next rebuild decides again. The running rebuild is cancelled because its results
                // belong to the old query. Calling Stop and then Start restarts the full debounce
                // interval.
                _visibleHistoryCount = HistoryPageSize;
                HasMoreHistoryEntries = false;
                _historySearchCancellation?.Cancel();
                _searchTimer?.Stop();
                _searchTimer?.Start();
            }
        }
    }
    
    /// <summary>
    /// Builds its own PrivacyViewModel from the main settings. History, HistoryView and the search
    /// timer stay null with this constructor, so RebuildHistoryViewAsync returns at once and no
    /// history is listed.
    /// </summary>
    public HomeViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        _privacyViewModel = new PrivacyViewModel(
            mainViewModel.Settings,
            new AppSettingsStore(null),
            null,
            null,
            null);
        History = null!;
        HistoryView = null!;
        InitializeCore();
    }

    /// <summary>
    /// Same as the first constructor but with a privacy view model supplied by the caller; history
    /// support stays off.
    /// </summary>
    public HomeViewModel(MainViewModel mainViewModel, PrivacyViewModel privacyViewModel)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        _privacyViewModel = privacyViewModel ?? throw new ArgumentNullException(nameof(privacyViewModel));
        History = null!;
        HistoryView = null!;
        InitializeCore();
    }

    public HomeViewModel(
        MainViewModel mainViewModel,
        PrivacyViewModel privacyViewModel,
        HistoryViewModel historyViewModel,
        PersonalUsageViewModel? personalUsageViewModel = null)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        _privacyViewModel = privacyViewModel ?? throw new ArgumentNullException(nameof(privacyViewModel));
        _personalUsageViewModel = personalUsageViewModel;
        History = historyViewModel ?? throw new ArgumentNullException(nameof(historyViewModel));
        // Start with an empty grouped view so bindings have a value before the first rebuild
        // completes.
        HistoryView = CreateHistoryView(new List<HistoryEntryViewModel>());
        // Background priority places the debounced rebuild behind input and render work queued on
        // the dispatcher.
        _searchTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = SearchDelay
        };
        _searchTimer.Tick += (_, _) =>
        {
            // Stopping inside the handler makes the timer fire once per burst of edits rather than
            // repeatedly.
            _searchTimer.Stop();
            _ = RebuildHistoryViewAsync();
        };
        // Subscribe before the initial rebuild and the load, so later changes to Entries,
        // including any made while history loads, trigger a refresh.
        History.Entries.CollectionChanged += OnHistoryEntriesChanged;
        _ = RebuildHistoryViewAsync();
        History.LoadHistoryAsync();
        InitializeCore();
    }

/// <summary>
/// Shared final step of every constructor. It creates the commands, computes the first headline
/// statistic and then subscribes to the other view models.
/// </summary>
private void InitializeCore()
    {
        CycleDisplayModeCommand = new RelayCommand(CycleDisplayMode);
        CopyLastTranscriptCommand = new RelayCommand(CopyLastTranscript, () => CanCopyLastTranscript);
        // Each click widens the limit by HistoryPageSize and rebuilds at once, without the search
        // debounce; for example, 25 becomes 50 and matches 26 to 50 are added.
        ShowMoreHistoryCommand = new RelayCommand(() =>
        {
            _visibleHistoryCount += HistoryPageSize;
            _ = RebuildHistoryViewAsync();
        });
        UpdateDisplay();

        // Raises MainViewModel changes again under this view model's property names; names that
        // match no check below are ignored.
        _mainViewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Status)) OnPropertyChanged(nameof(Status));
            if (e.PropertyName == nameof(MainViewModel.IsAutoSetupVisible)) OnPropertyChanged(nameof(IsAutoSetupVisible));
            if (e.PropertyName == nameof(MainViewModel.IsAutoSetupIndeterminate)) OnPropertyChanged(nameof(IsAutoSetupIndeterminate));
            if (e.PropertyName == nameof(MainViewModel.AutoSetupProgress)) OnPropertyChanged(nameof(AutoSetupProgress));
            if (e.PropertyName == nameof(MainViewModel.AutoSetupTitle)) OnPropertyChanged(nameof(AutoSetupTitle));
            if (e.PropertyName == nameof(MainViewModel.AutoSetupMessage)) OnPropertyChanged(nameof(AutoSetupMessage));
            if (e.PropertyName == nameof(MainViewModel.AutoSetupTimeEstimate)) OnPropertyChanged(nameof(AutoSetupTimeEstimate));
            if (e.PropertyName == nameof(MainViewModel.AutoSetupProgressText)) OnPropertyChanged(nameof(AutoSetupProgressText));
            if (e.PropertyName == nameof(MainViewModel.AutoSetupAvailabilityMessage)) OnPropertyChanged(nameof(AutoSetupAvailabilityMessage));
            // A new transcript also clears any copied feedback and refreshes whether copying is
            // allowed.
            if (e.PropertyName == nameof(MainViewModel.LastTranscript))
            {
                OnPropertyChanged(nameof(LastTranscript));
                OnTranscriptAccessChanged();
            }

            if (e.PropertyName == nameof(MainViewModel.PrivateMode))
            {
                OnTranscriptAccessChanged();
            }

            if (e.PropertyName == nameof(MainViewModel.StreakInfo)) OnPropertyChanged(nameof(StreakInfo));
            
            // A change to any of the four totals refreshes all of them and every value derived
            // from them (average speed and its category, message and icon). It also recomputes the
            // headline statistic, which may add or remove modes.
            if (e.PropertyName == nameof(MainViewModel.TotalWordsDictated) || 
                e.PropertyName == nameof(MainViewModel.TotalSpeakingDurationSeconds) ||
                e.PropertyName == nameof(MainViewModel.TotalSpeakingWords) ||
                e.PropertyName == nameof(MainViewModel.TotalTimeSavedSeconds))
            {
                OnPropertyChanged(nameof(TotalWordsDictated));
                OnPropertyChanged(nameof(TotalSpeakingDurationSeconds));
                OnPropertyChanged(nameof(TotalSpeakingWords));
                OnPropertyChanged(nameof(TotalTimeSavedSeconds));
                OnPropertyChanged(nameof(TotalTimeSavedDisplay));
                OnPropertyChanged(nameof(AverageWpm));
                OnPropertyChanged(nameof(SpeedCategory));
                OnPropertyChanged(nameof(SpeedMotivationalMessage));
                OnPropertyChanged(nameof(SpeedIcon));
                UpdateDisplay();
            }
        };

        // Copy availability depends on SaveHistory, so privacy changes must refresh it as well.
        _privacyViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PrivacyViewModel.SaveHistory) ||
                e.PropertyName == nameof(PrivacyViewModel.PrivateMode))
            {
                OnTranscriptAccessChanged();
            }
        };

        if (_personalUsageViewModel is not null)
        {
            // Only the usage properties listed below trigger a full refresh through
            // NotifyUsageChanged; other names fall through the switch unmatched.
            _personalUsageViewModel.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(PersonalUsageViewModel.WordsDictated):
                    case nameof(PersonalUsageViewModel.AverageWpm):
                    case nameof(PersonalUsageViewModel.StreakInfo):
                    case nameof(PersonalUsageViewModel.TimeSaved):
                    case nameof(PersonalUsageViewModel.CanonicalSpeakingDurationSeconds):
                    case nameof(PersonalUsageViewModel.CanonicalTimeSavedSeconds):
                    case nameof(PersonalUsageViewModel.HomeTimeSavedTrend):
                    case nameof(PersonalUsageViewModel.HomeWordsTrend):
                    case nameof(PersonalUsageViewModel.HomeSpeedTrend):
                    case nameof(PersonalUsageViewModel.HomeWeekActivity):
                    case nameof(PersonalUsageViewModel.HomeWordsInsight):
                    case nameof(PersonalUsageViewModel.HomeSpeedInsight):
                    case nameof(PersonalUsageViewModel.HomeStreakInsight):
                    case nameof(PersonalUsageViewModel.HomeTimeSavedInsight):
                        NotifyUsageChanged();
                        break;
                }
            };
        }
    }

    /// <summary>
    /// Collection changes may arrive on any thread; calls from other threads re-enter on the UI
    /// dispatcher, so the flags below are only touched there.
    /// </summary>
    private void OnHistoryEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new Action(() =>
                OnHistoryEntriesChanged(sender, e)));
            return;
        }
        // A rebuild in progress is stale once the collection changes, so it is cancelled even when
        // a refresh is already queued.
        _historySearchCancellation?.Cancel();
        if (_historyRefreshQueued)
        {
            return;
        }

        _historyRefreshQueued = true;
        // Background priority merges a burst of changes into one refresh after they are
        // dispatched. If the search debounce is running, its Tick will rebuild anyway, so the
        // queued refresh skips its own run.
        _dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                _historyRefreshQueued = false;
                if (_searchTimer is null || !_searchTimer.IsEnabled)
                {
                    _ = RebuildHistoryViewAsync();
                }
            }));
    }

    /// <summary>
    /// Rebuilds HistoryView from the current entries, search text and page limit. It cancels the
    /// previous rebuild, and a result replaces the view only if it was not cancelled.
    /// </summary>
    private async Task RebuildHistoryViewAsync()
    {
        if (History is null)
        {
            return;
        }

        _historySearchCancellation?.Cancel();
        // The using statement disposes this source when the method ends. The field points at it so
        // that a later rebuild, a search edit or a collection change can cancel this run.
        using var cancellation = new CancellationTokenSource();
        _historySearchCancellation = cancellation;

        // Inputs are copied before any await, so the filter never reads a collection that is
        // changing; a change made during filtering is handled by the rebuild that change triggers.
        var snapshot = History.Entries.ToArray();
        var query = _searchText;
        var visibleCount = _visibleHistoryCount;

        try
        {
            // With a blank query, at most one page plus one entry is read, so it runs inline. A
            // filtered search may scan every transcript, so it runs on the thread pool.
            var result = string.IsNullOrWhiteSpace(query)
                ? SelectHistoryEntries(
                    snapshot,
                    query,
                    visibleCount,
                    cancellation.Token)
                : await Task.Run(
                    () => SelectHistoryEntries(
                        snapshot,
                        query,
                        visibleCount,
                        cancellation.Token),
                    cancellation.Token);

            // A cancel that arrives after filtering finished still drops the result here, so an
            // older query never overwrites a newer view.
            cancellation.Token.ThrowIfCancellationRequested();

            var entries = result.Entries;
            // A new collection view is built each time; the explicit HistoryView notification is
            // needed because its private setter raises none.
            HistoryView = CreateHistoryView(entries);
            HasMoreHistoryEntries = result.HasMore;
            OnPropertyChanged(nameof(HistoryView));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer query superseded this one.
        }
        finally
        {
            // Clear the field only if it still refers to this run; a newer rebuild may own it and
            // must stay cancellable.
            if (ReferenceEquals(_historySearchCancellation, cancellation))
            {
                _historySearchCancellation = null;
            }
        }
    }

    /// <summary>
    /// Groups rows by DateGroupKey over the list in its given order.
    /// </summary>
    private static ICollectionView CreateHistoryView(List<HistoryEntryViewModel> entries)
    {
        var view = new ListCollectionView(entries);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(HistoryEntryViewModel.DateGroupKey)));
        return view;
    }

    /// <summary>
    /// Walks entries in order, keeping those whose Transcript contains the search text (ignoring
    /// case) until visibleCount are kept. HasMore is true when one more match exists past that
    /// limit. For example, with visibleCount 25, 30 matches give the first 25 and true, while
    /// exactly 25 matches give 25 and false. Blank or null text disables the filter. The token is
    /// checked for each entry, so a superseded search stops early.
    /// </summary>
    internal static (List<HistoryEntryViewModel> Entries, bool HasMore) SelectHistoryEntries(
        IEnumerable<HistoryEntryViewModel> entries,
        string? searchText,
        int visibleCount,
        CancellationToken cancellationToken = default)
    {
        var selected = new List<HistoryEntryViewModel>(visibleCount);
        var filter = !string.IsNullOrWhiteSpace(searchText);

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (filter &&
                !entry.Transcript.Contains(searchText!, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (selected.Count == visibleCount)
            {
                return (selected, true);
            }

            selected.Add(entry);
        }

        return (selected, false);
    }

    // Streak Tracking
    public StreakInfo StreakInfo => _personalUsageViewModel?.StreakInfo ?? _mainViewModel.StreakInfo;
    /// <summary>
    /// Each total prefers the personal usage figures when that view model exists and otherwise uses
    /// MainViewModel.
    /// </summary>
    public long TotalWordsDictated => _personalUsageViewModel?.WordsDictated ?? _mainViewModel.TotalWordsDictated;
    public double TotalSpeakingDurationSeconds => _personalUsageViewModel?.CanonicalSpeakingDurationSeconds ?? _mainViewModel.TotalSpeakingDurationSeconds;
    /// <summary>
    /// With personal usage present, speaking words equal WordsDictated, so AverageWpm divides
    /// dictated words by speaking time.
    /// </summary>
    public long TotalSpeakingWords => _personalUsageViewModel?.WordsDictated ?? _mainViewModel.TotalSpeakingWords;

    public double TotalTimeSavedSeconds => _personalUsageViewModel?.CanonicalTimeSavedSeconds ?? _mainViewModel.TotalTimeSavedSeconds;
    public string TotalTimeSavedDisplay => TimeSavedFormatter.FormatSummary(TotalTimeSavedSeconds);
    /// <summary>
    /// Trends and insights exist only with personal usage; without it they are empty lists or fixed
    /// placeholder text.
    /// </summary>
    public IReadOnlyList<double> TimeSavedTrend
        => _personalUsageViewModel?.HomeTimeSavedTrend ?? Array.Empty<double>();
    public IReadOnlyList<double> WordsTrend
        => _personalUsageViewModel?.HomeWordsTrend ?? Array.Empty<double>();
    public IReadOnlyList<double> SpeedTrend
        => _personalUsageViewModel?.HomeSpeedTrend ?? Array.Empty<double>();
    public IReadOnlyList<KpiWeekdayActivity> WeekActivity
        => _personalUsageViewModel?.HomeWeekActivity
            ?? Array.Empty<KpiWeekdayActivity>();
    public string TimeSavedTrendSummary
        => _personalUsageViewModel?.HomeTimeSavedTrendSummary
            ?? "No recent time-saved trend yet.";
    public string WordsTrendSummary
        => _personalUsageViewModel?.HomeWordsTrendSummary
            ?? "No recent word trend yet.";
    public string SpeedTrendSummary
        => _personalUsageViewModel?.HomeSpeedTrendSummary
            ?? "No recent speaking-speed trend yet.";
    public string StreakInsight
        => _personalUsageViewModel?.HomeStreakInsight
            ?? "Start your first active week";
    public string TimeSavedInsight
        => _personalUsageViewModel?.HomeTimeSavedInsight
            ?? "No activity this week";
    public string WordsInsight
        => _personalUsageViewModel?.HomeWordsInsight
            ?? "No activity this week";
    public string SpeedInsight
        => _personalUsageViewModel?.HomeSpeedInsight
            ?? "Start dictating to compare your speed";
    public string StreakDetails
        => _personalUsageViewModel?.HomeStreakDetails
            ?? "A weekly streak counts consecutive calendar weeks with measured dictation activity.";
    public string TimeSavedDetails
        => _personalUsageViewModel?.HomeTimeSavedDetails
            ?? "Estimated locally from eligible dictation activity.";
    public string WordsDetails
        => _personalUsageViewModel?.HomeWordsDetails
            ?? "Counts words from completed local dictation sessions.";
    public string SpeedDetails
        => _personalUsageViewModel?.HomeSpeedDetails
            ?? "Average words per minute uses measured words and active speaking time.";

    /// <summary>
    /// True when the user has an active streak (count > 0).
    /// </summary>
    public bool IsStreakActive => StreakInfo.Count > 0;

    /// <summary>
    /// Words per minute over all measured speaking time, rounded to an integer; under one second of
    /// speech it returns 0, which keeps the division away from zero and tiny durations. For
    /// example, 1,200 words in 600 s gives 1200 / 600 * 60 = 120. Math.Round rounds halves to even
    /// by default, so 112.5 becomes 112.
    /// </summary>
    public int AverageWpm
    {
        get
        {
            if (TotalSpeakingDurationSeconds < 1) return 0;
            return (int)Math.Round(TotalSpeakingWords / TotalSpeakingDurationSeconds * 60.0);
        }
    }

    /// <summary>
    /// Bands include their lower bound: 79 wpm is Novice Orator and 80 is Steady Speaker.
    /// </summary>
    public string SpeedCategory
    {
        get
        {
            var wpm = AverageWpm;
            if (wpm < 5) return "Starting point";
            if (wpm < 80) return "Novice Orator";
            if (wpm < 110) return "Steady Speaker";
            if (wpm < 140) return "Natural Flow";
            if (wpm < 170) return "Power Talker";
            return "Elite Transcriber";
        }
    }

    /// <summary>
    /// Uses the same wpm bands as SpeedCategory; keep the thresholds in step when changing either
    /// one.
    /// </summary>
    public string SpeedMotivationalMessage
    {
        get
        {
            var wpm = AverageWpm;
            if (wpm < 5) return "Start transcribing to see your speed!";
            if (wpm < 80) return "Take your time! Accuracy is key for great results.";
            if (wpm < 110) return "Great pace! You're building a solid rhythm.";
            if (wpm < 140) return "Perfection! This is a great natural speaking speed.";
            if (wpm < 170) return "Impressive! You're transcribing at a high-performance rate.";
            return "Masterful! You've reached elite superhuman speed.";
        }
    }

    /// <summary>
    /// Same thresholds, except that everything below 80 shares one icon.
    /// </summary>
    public HeroIconKind SpeedIcon
    {
        get
        {
            var wpm = AverageWpm;
            if (wpm < 80) return HeroIconKind.Clock;
            if (wpm < 110) return HeroIconKind.Signal;
            if (wpm < 140) return HeroIconKind.Bolt;
            if (wpm < 170) return HeroIconKind.RocketLaunch;
            return HeroIconKind.Fire;
        }
    }

    // Rotating Display Stats
    private string _displayValue = "0";
    /// <summary>
    /// If SetProperty reports no change, the setter still raises the notification, so every
    /// assignment in UpdateDisplayContent notifies bindings.
    /// </summary>
    public string DisplayValue 
    { 
        get => _displayValue; 
        private set { if (!SetProperty(ref _displayValue, value)) OnPropertyChanged(); } 
    }

    private string _displayLabel = "DICTATED";
    public string DisplayLabel 
    { 
        get => _displayLabel; 
        private set { if (!SetProperty(ref _displayLabel, value)) OnPropertyChanged(); } 
    }

    private HeroIconKind _displayIcon = HeroIconKind.PencilSquare;
    public HeroIconKind DisplayIcon 
    { 
        get => _displayIcon; 
        private set { if (!SetProperty(ref _displayIcon, value)) OnPropertyChanged(); } 
    }

    private string _displayUnit = "words";
    public string DisplayUnit 
    { 
        get => _displayUnit; 
        private set { if (!SetProperty(ref _displayUnit, value)) OnPropertyChanged(); } 
    }

    /// <summary>
    /// Full refresh for personal usage updates: raises every usage-derived property again,
    /// including trends and insights, and then recomputes the headline statistic.
    /// </summary>
    private void NotifyUsageChanged()
    {
        OnPropertyChanged(nameof(StreakInfo));
        OnPropertyChanged(nameof(TotalWordsDictated));
        OnPropertyChanged(nameof(TotalSpeakingDurationSeconds));
        OnPropertyChanged(nameof(TotalSpeakingWords));
        OnPropertyChanged(nameof(TotalTimeSavedSeconds));
        OnPropertyChanged(nameof(TotalTimeSavedDisplay));
        OnPropertyChanged(nameof(AverageWpm));
        OnPropertyChanged(nameof(SpeedCategory));
        OnPropertyChanged(nameof(SpeedMotivationalMessage));
        OnPropertyChanged(nameof(SpeedIcon));
        OnPropertyChanged(nameof(IsStreakActive));
        OnPropertyChanged(nameof(TimeSavedTrend));
        OnPropertyChanged(nameof(WordsTrend));
        OnPropertyChanged(nameof(SpeedTrend));
        OnPropertyChanged(nameof(WeekActivity));
        OnPropertyChanged(nameof(TimeSavedTrendSummary));
        OnPropertyChanged(nameof(WordsTrendSummary));
        OnPropertyChanged(nameof(SpeedTrendSummary));
        OnPropertyChanged(nameof(StreakInsight));
        OnPropertyChanged(nameof(TimeSavedInsight));
        OnPropertyChanged(nameof(WordsInsight));
        OnPropertyChanged(nameof(SpeedInsight));
        UpdateDisplay();
    }

    /// <summary>
    /// Nothing awaits this command handler, so every exception from setting the clipboard is caught
    /// here and shown as failure feedback, which stays up for 2.2 s instead of 1.8 s.
    /// </summary>
    private async void CopyLastTranscript()
    {
        // Checked again so the copy never runs while history saving is off, private mode is on or
        // the transcript is blank.
        if (!CanCopyLastTranscript)
        {
            return;
        }

        try
        {
            WpfClipboard.SetText(LastTranscript);
            await ShowCopyFeedbackAsync(copied: true, SuccessCopyHint, delayMs: 1800);
        }
        catch
        {
            await ShowCopyFeedbackAsync(copied: false, FailedCopyHint, delayMs: 2200);
        }
    }

    public string Status => _mainViewModel.Status;
    public bool IsAutoSetupVisible => _mainViewModel.IsAutoSetupVisible;
    public bool IsAutoSetupIndeterminate => _mainViewModel.IsAutoSetupIndeterminate;
    public double AutoSetupProgress => _mainViewModel.AutoSetupProgress;
    public string AutoSetupTitle => _mainViewModel.AutoSetupTitle;
    public string AutoSetupMessage => _mainViewModel.AutoSetupMessage;
    public string AutoSetupTimeEstimate => _mainViewModel.AutoSetupTimeEstimate;
    public string AutoSetupProgressText => _mainViewModel.AutoSetupProgressText;
    public string AutoSetupAvailabilityMessage => _mainViewModel.AutoSetupAvailabilityMessage;
    public string LastTranscript => _mainViewModel.LastTranscript;
    public bool ShowLastTranscript => CanCopyLastTranscript;
    /// <summary>
    /// Both showing and copying the last transcript need history saving on, private mode off and a
    /// non-blank transcript.
    /// </summary>
    public bool CanCopyLastTranscript =>
        _privacyViewModel.SaveHistory &&
        !_mainViewModel.PrivateMode &&
        !string.IsNullOrWhiteSpace(LastTranscript);

    private bool _isLastTranscriptCopied;
    public bool IsLastTranscriptCopied
    {
        get => _isLastTranscriptCopied;
        private set => SetProperty(ref _isLastTranscriptCopied, value);
    }

    private string _lastTranscriptCopyHint = "Click to copy";
    public string LastTranscriptCopyHint
    {
        get => _lastTranscriptCopyHint;
        private set => SetProperty(ref _lastTranscriptCopyHint, value);
    }

    public System.Windows.Input.ICommand CycleDisplayModeCommand { get; private set; }
    public System.Windows.Input.ICommand CopyLastTranscriptCommand { get; private set; }

    /// <summary>
    /// Shows the feedback, waits, and then resets it only if no newer feedback or reset has changed
    /// the version in the meantime. For example, a copy at version 1 is followed by a second copy
    /// at version 2 one second later; the first timeout sees 2 ≠ 1 and returns, so the second
    /// message stays for its full time.
    /// </summary>
    private async Task ShowCopyFeedbackAsync(bool copied, string hint, int delayMs)
    {
        var version = Interlocked.Increment(ref _copyFeedbackVersion);
        IsLastTranscriptCopied = copied;
        LastTranscriptCopyHint = hint;

        await Task.Delay(delayMs);
        if (version != Volatile.Read(ref _copyFeedbackVersion))
        {
            return;
        }

        ResetCopyFeedbackState();
    }

    /// <summary>
    /// Runs whenever an input to CanCopyLastTranscript changes. It clears stale copied feedback,
    /// notifies the dependent properties and asks WPF to query command states again, so the copy
    /// command's enabled state updates.
    /// </summary>
    private void OnTranscriptAccessChanged()
    {
        ResetCopyFeedback();
        OnPropertyChanged(nameof(ShowLastTranscript));
        OnPropertyChanged(nameof(CanCopyLastTranscript));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Incrementing the version first makes any pending ShowCopyFeedbackAsync timeout skip its own
    /// reset.
    /// </summary>
    private void ResetCopyFeedback()
    {
        Interlocked.Increment(ref _copyFeedbackVersion);
        ResetCopyFeedbackState();
    }

    private void ResetCopyFeedbackState()
    {
        IsLastTranscriptCopied = false;
        LastTranscriptCopyHint = DefaultCopyHint;
    }

    /// <summary>
    /// Moves to the next active mode and wraps to the first; with a single mode there is nothing to
    /// rotate. For example, with three modes, index 2 goes to 0.
    /// </summary>
    private void CycleDisplayMode()
    {
        if (_activeModes.Count <= 1) return;
        _currentModeIndex = (_currentModeIndex + 1) % _activeModes.Count;
        UpdateDisplayContent();
    }

    /// <summary>
    /// Rebuilds the list of offered modes from the word total: words always, pages from 250 words,
    /// essays from 2,500. The current index is kept if still valid and otherwise reset; for
    /// example, if the total falls from 300 to 200 while Pages (index 1) is shown, only Words
    /// remains and the index returns to 0.
    /// </summary>
    private void UpdateDisplay()
    {
        var words = TotalWordsDictated;
        _activeModes.Clear();
        _activeModes.Add(DisplayMode.Words);
        
        if (words >= 250)
        {
            _activeModes.Add(DisplayMode.Pages);
        }
        
        if (words >= 2500)
        {
            _activeModes.Add(DisplayMode.Essays);
        }
        
        if (_currentModeIndex >= _activeModes.Count)
        {
            _currentModeIndex = 0;
        }

        UpdateDisplayContent();
    }

    /// <summary>
    /// Formats the total for the current mode with the invariant culture, so the output does not
    /// follow the user's locale.
    /// </summary>
    private void UpdateDisplayContent()
    {
        if (_activeModes.Count == 0) return;
        var mode = _activeModes[_currentModeIndex];
        var words = TotalWordsDictated;

        switch (mode)
        {
            case DisplayMode.Words:
                // N0 adds thousands separators without decimals: 12345 shows as 12,345.
                DisplayValue = words.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                DisplayLabel = "DICTATED";
                DisplayUnit = words == 1 ? "word" : "words";
                DisplayIcon = HeroIconKind.PencilSquare;
                break;
            case DisplayMode.Pages:
                // One page per 250 words, shown with one decimal: 375 words gives 1.5. The
                // singular unit is used only when the quotient is within 0.0001 of 1, so 260 words
                // shows 1.0 but still uses "pages".
                double pages = (double)words / 250.0;
                DisplayValue = pages.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                DisplayLabel = "WRITTEN";
                DisplayUnit = Math.Abs(pages - 1.0) < 0.0001 ? "page" : "pages";
                DisplayIcon = HeroIconKind.DocumentText;
                break;
            case DisplayMode.Essays:
                // One essay per 2,500 words, with the same rounding and singular rule as pages.
                double essays = (double)words / 2500.0;
                DisplayValue = essays.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                DisplayLabel = "COMPLETED";
                DisplayUnit = Math.Abs(essays - 1.0) < 0.0001 ? "essay" : "essays";
                DisplayIcon = HeroIconKind.AcademicCap;
                break;
        }
    }
}
