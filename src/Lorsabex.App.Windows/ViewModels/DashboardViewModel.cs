/*
 * Switches the dashboard between one child view model per section, with ActiveSection as the
 * single navigation input. Changing it makes UpdateCurrentView map the section name to a child
 * view model. The CurrentView setter then deactivates the outgoing view, keeps the latest non-home
 * view, raises change notifications and starts the new view's asynchronous activation, whose task
 * is kept in _currentViewActivation. The History handlers switch to Dictionary and await that task
 * before opening an editor, so the dictionary view is activated first. The constructor picks
 * onboarding or home as the first view by writing the fields directly, so none of the setter's
 * side effects run then.
 */
using System.Windows.Input;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Updates;
using Lorsabex.Core.Usage;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Services.Feedback;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Evaluated once per process because it is static; AppVersion only returns this cached value.
    /// </summary>
    private static readonly string CurrentAppVersion = ApplicationVersionInfo.GetDisplayVersion();
    private object _currentView;
    /// <summary>
    /// Holds the most recent view other than Home; moving to Home leaves it unchanged, so after
    /// Dictionary then Home it still refers to DictionaryViewModel.
    /// </summary>
    private object _nonHomeView;
    private string _activeSection = "Home";
    private bool _isEarlyAccessLicenseActive;
    /// <summary>
    /// Starts completed so that awaiting it before any navigation returns at once; each view change
    /// replaces it, with a completed task for views that are not activation-aware.
    /// </summary>
    private Task _currentViewActivation = Task.CompletedTask;

    public MainViewModel MainViewModel { get; }
    public HistoryViewModel HistoryViewModel { get; }
    public PrivacyViewModel PrivacyViewModel { get; }
    public HomeViewModel HomeViewModel { get; }
    public PersonalUsageViewModel PersonalUsageViewModel { get; }
    public DictionaryViewModel DictionaryViewModel { get; }
    public ModelsViewModel ModelsViewModel { get; }
    public SettingsViewModel SettingsViewModel { get; }
    public AccountViewModel AccountViewModel { get; }
    public LicensingViewModel LicensingViewModel { get; }
    public AccelerationViewModel AccelerationViewModel { get; }
    public OnboardingViewModel OnboardingViewModel { get; }
    public FeedbackViewModel FeedbackViewModel { get; }

    public string ActiveSection
    {
        get => _activeSection;
        set
        {
            // UpdateCurrentView runs only when SetProperty reports a change, so choosing the
            // section already shown does not reactivate its view.
            if (SetProperty(ref _activeSection, value))
            {
                UpdateCurrentView();
            }
        }
    }

    public object CurrentView 
    { 
        get => _currentView;
        private set
        {
            // Reference comparison, because the fields are typed object; without this early
            // return, reselecting the same instance would deactivate the view that stays on
            // screen.
            if (_currentView == value)
            {
                return;
            }

            // Deactivation runs before the field is replaced, while _currentView still refers to
            // the outgoing view.
            if (_currentView is IViewDeactivationAware deactivationAware)
            {
                deactivationAware.Deactivate();
            }

            if (SetProperty(ref _currentView, value))
            {
                if (value != HomeViewModel)
                {
                    NonHomeView = value;
                }

                // Both flags are computed from CurrentView and have no setters, so their change
                // notifications must be raised here.
                OnPropertyChanged(nameof(IsHomeViewActive));
                OnPropertyChanged(nameof(IsOnboardingViewActive));
                if (value is IViewActivationAware activationAware)
                {
                    // The setter is synchronous and cannot await, so the task is stored for
                    // callers to await instead. ActivateViewAsync catches every exception, so
                    // awaiting the stored task does not throw.
                    _currentViewActivation = ActivateViewAsync(activationAware);
                }
                else
                {
                    _currentViewActivation = Task.CompletedTask;
                }
            }
        }
    }

    public object NonHomeView
    {
        get => _nonHomeView;
        private set => SetProperty(ref _nonHomeView, value);
    }

    public bool IsHomeViewActive => CurrentView == HomeViewModel;
    public bool IsOnboardingViewActive => CurrentView == OnboardingViewModel;
    public event EventHandler? HomeViewActivated;
    public string AppVersion => CurrentAppVersion;
    public bool IsEarlyAccessLicenseActive
    {
        get => _isEarlyAccessLicenseActive;
        private set => SetProperty(ref _isEarlyAccessLicenseActive, value);
    }


    public ICommand NavigateCommand { get; }

    public DashboardViewModel(
        MainViewModel mainViewModel,
        HistoryViewModel historyViewModel,
        PrivacyViewModel privacyViewModel,
        IPersonalUsageQueryService? personalUsageQueryService = null,
        ITelemetryService? telemetryService = null,
        FeedbackViewModel? feedbackViewModel = null,
        IUpdateService? updateService = null,
        Action<UpdateInfo>? showUpdateNotification = null,
        PersonalDictionaryRepository? dictionaryRepository = null,
        IReplacementTemplateParser? replacementTemplateParser = null,
        IDictionaryCalibrationCoordinator? dictionaryCalibrationCoordinator = null)
    {
        MainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        HistoryViewModel = historyViewModel ?? throw new ArgumentNullException(nameof(historyViewModel));
        PrivacyViewModel = privacyViewModel ?? throw new ArgumentNullException(nameof(privacyViewModel));
        // The query service is optional in the signature, but a null value throws here, so callers
        // must supply it.
        PersonalUsageViewModel = new PersonalUsageViewModel(
            mainViewModel,
            personalUsageQueryService ?? throw new ArgumentNullException(nameof(personalUsageQueryService)));
        HomeViewModel = new HomeViewModel(mainViewModel, privacyViewModel, historyViewModel, PersonalUsageViewModel);
        // The returned task is neither awaited nor stored, so construction continues while the
        // usage view loads.
        PersonalUsageViewModel.ActivateAsync();
        // A single parser instance serves both the dictionary view model and, when none is
        // injected, the repository created for it.
        IReplacementTemplateParser parser = replacementTemplateParser ?? new ReplacementTemplateParser();
        DictionaryViewModel = new DictionaryViewModel(
            dictionaryRepository ?? new PersonalDictionaryRepository(parser),
            parser,
            dictionaryCalibrationCoordinator);
        ModelsViewModel = new ModelsViewModel(mainViewModel);
        AccountViewModel = new AccountViewModel();
        LicensingViewModel = new LicensingViewModel();
        AccelerationViewModel = new AccelerationViewModel(mainViewModel, telemetryService);
        SettingsViewModel = new SettingsViewModel(
            mainViewModel,
            AccelerationViewModel,
            updateService: updateService,
            showUpdateNotification: showUpdateNotification,
            privacyViewModel: PrivacyViewModel,
            accountViewModel: AccountViewModel,
            licensingViewModel: LicensingViewModel);
        // Setting ActiveSection swaps CurrentView synchronously and stores the new activation
        // task, so the await waits for the dictionary view to finish activating before the editor
        // opens. If Dictionary is already active, the earlier task is awaited instead. The two
        // handlers below follow the same pattern.
        HistoryViewModel.SetAddToDictionaryHandler(async (transcript, enableTranscriptWordPicker) =>
        {
            ActiveSection = "Dictionary";
            await _currentViewActivation;
            DictionaryViewModel.OpenEditor(transcript: transcript, enableTranscriptWordPicker: enableTranscriptWordPicker);
        });
        HistoryViewModel.SetCorrectAndRememberHandler(async entry =>
        {
            ActiveSection = "Dictionary";
            await _currentViewActivation;
            DictionaryViewModel.OpenTerminologyCorrection(entry.Transcript);
        });
        HistoryViewModel.SetOpenDictionaryCorrectionHandler(async request =>
        {
            ActiveSection = "Dictionary";
            await _currentViewActivation;
            DictionaryViewModel.OpenCorrection(request.Range, request.CorrectedText);
        });
        OnboardingViewModel = new OnboardingViewModel(mainViewModel);
        FeedbackViewModel = feedbackViewModel ?? new FeedbackViewModel(
            new FeedbackSubmissionService(),
            new FeedbackEnvironmentSummaryProvider(mainViewModel));
        // Returning to Home through ActiveSection also raises HomeViewActivated.
        OnboardingViewModel.Completed += (_, _) => ActiveSection = "Home";
        // Any string is accepted; a name the switch does not list still changes ActiveSection but
        // leaves CurrentView as it was.
        NavigateCommand = new RelayCommand<string>(section => ActiveSection = section);

        // Fields are written directly, so no deactivation, property notifications or
        // HomeViewActivated occur during construction. The onboarding view is therefore activated
        // explicitly, while on the home path NonHomeView stays null until the first navigation.
        if (!mainViewModel.Settings.OnboardingCompleted)
        {
            _currentView = OnboardingViewModel;
            _nonHomeView = OnboardingViewModel;
            _activeSection = "Onboarding";
            OnboardingViewModel.ActivateAsync();
        }
        else
        {
            _currentView = HomeViewModel;
            _activeSection = "Home";
        }
    }

    private void UpdateCurrentView()
    {
        // Matching is exact and case-sensitive, and there is no default branch, so unknown names
        // are ignored.
        switch (ActiveSection)
        {
            case "Home": 
                CurrentView = HomeViewModel;
                // Raised after CurrentView is set; because this method runs only when
                // ActiveSection changes, it fires once for each move into Home from another
                // section.
                HomeViewActivated?.Invoke(this, EventArgs.Empty);
                break;
            case "Onboarding":
                CurrentView = OnboardingViewModel;
                break;
            case "Models": 
                CurrentView = ModelsViewModel; 
                break;
            case "My Usage": 
                CurrentView = PersonalUsageViewModel; 
                break;
            case "Dictionary": 
                CurrentView = DictionaryViewModel; 
                break;
            case "Settings": 
                CurrentView = SettingsViewModel; 
                break;
            case "Privacy": 
                CurrentView = PrivacyViewModel; 
                break;
            case "Account":
                CurrentView = AccountViewModel;
                break;
            case "Licensing":
                CurrentView = LicensingViewModel;
                break;
            case "Feedback":
                CurrentView = FeedbackViewModel;
                break;
        }
    }

    public void ApplyAppControlResult(AppControlResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Both the trial and the paid status set the flag; every other status clears it.
        IsEarlyAccessLicenseActive = IsEarlyAccessActiveStatus(result.Status);
    }

    internal static bool IsEarlyAccessActiveStatus(AppControlStatus status)
        => status is AppControlStatus.ActiveTrial or AppControlStatus.ActivePaid;

    /// <summary>
    /// Catches and logs any activation failure with the exception type, message and view type name,
    /// so a failing view neither breaks navigation nor makes the History handlers throw.
    /// </summary>
    private static async Task ActivateViewAsync(IViewActivationAware activationAware)
    {
        try
        {
            await activationAware.ActivateAsync();
        }
        catch (Exception ex)
        {
            DebugLog.LogDiagnostic(
                "dashboard_view_activation_failed",
                $"[Dashboard] View activation failed: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Error,
                LogCategory.UI,
                component: activationAware.GetType().Name,
                result: "failure");
        }
    }
}
