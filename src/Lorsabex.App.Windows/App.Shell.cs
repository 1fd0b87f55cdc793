using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using H.NotifyIcon;
using BalloonIcon = H.NotifyIcon.Core.NotificationIcon;
using Microsoft.Extensions.DependencyInjection;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Accounts;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Output;
using Lorsabex.Core.Updates;
using Lorsabex.Core.Usage;
using Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows;

/// <summary>
/// The App's state (declared by no other piece) and the steps that join the shell: the dashboard,
/// the tray icon, application-control monitoring and the update service.
/// </summary>
public partial class App
{
    private static readonly TimeSpan WorkdayStreakCheckInterval = TimeSpan.FromMinutes(15);
    private const string AppGuid = "Lorsabex-5C0E8B7A-3F42-4D1B-9E6A-2B7D1C9F4A10";

    private IServiceProvider? _services;
    private MainViewModel _viewModel = null!;
    private AppSettings _settings = null!;
    private DashboardViewModel? _dashboardViewModel;
    private DashboardWindow? _dashboardWindow;
    private TaskbarIcon? _trayIcon;
    private DiagnosticsWindow? _diagnosticsWindow;
    private SingleInstanceService? _singleInstanceService;
    private UiHangMonitor? _uiHangMonitor;

    private ModelManager _modelManager = null!;
    private DictationSession _dictationSession = null!;
    private DictationHotkeyController? _hotkeyController;
    private IOverlayController? _overlayController;
    private IOutputRouter _outputRouter = null!;
    private IHistoryService _historyService = null!;
    private UsageSessionRecorder? _usageSessionRecorder;
    private MetricsRecorder? _metricsRecorder;
    private ITelemetryService? _telemetryService;
    private IncidentStore? _incidentStore;
    private IIncidentLifecycleManager? _incidentLifecycleManager;

    private string? _loadedModelId;
    private ModelMetadata? _loadedModelArtifact;
    private string? _loadedEngineId;
    private int _engineSwitchDepth;
    private readonly object _modelSwitchLock = new();
    private CancellationTokenSource? _modelSwitchDebounceCancellation;

    private bool _accelerationAnalysisPending;
    private bool _enableAccelerationValidation = true;
    private long _accelerationDiagnosticRunSequence;
    private CancellationTokenSource? _accelerationInitializationCancellation;
    private HardwareInventory? _lastHardwareInventory;
    private RuntimeInventory? _lastRuntimeInventory;
    private IReadOnlyList<AccelerationCapability>? _lastCapabilities;
    private BackendValidationResult? _directMlValidation;
    private AccelerationStartupResult? _lastAccelerationStartupResult;
    private AccelerationCompatibilityPolicy? _accelerationPolicy;
    private AccelerationPolicyProvenance? _accelerationPolicyProvenance;
    private AutomaticAccelerationFieldEvidenceCampaignCoordinator? _automaticFieldEvidenceCoordinator;
    private int _automaticAccelerationFieldEvidenceUploadInProgress;

    private AppControlService? _appControlService;
    private IEntitlementClient? _entitlementClient;
    private CancellationTokenSource? _appControlMonitorCancellation;
    private string? _lastAppControlNotificationKey;
    private IUpdateService? _updateService;
    private AutomaticUpdateCoordinator? _automaticUpdateCoordinator;

    private Timer? _sessionHeartbeatTimer;
    private Timer? _telemetryFlushTimer;
    private Timer? _shutdownWatchdog;
    private DispatcherTimer? _workdayStreakTimer;
    private bool _workdayStreakCheckInProgress;
    private bool _isHandlingCriticalError;
    private int _shutdownResourcesDisposed;

    /// <summary>
    /// Builds the shell on the UI thread: the view model from the service provider, the services the
    /// dashboard sections need, the dashboard window and the tray icon. Engine work follows in the background.
    /// </summary>
    private async Task InitializeUiShellAsync()
    {
        var services = _services ?? throw new InvalidOperationException("The service provider is not ready.");
        _viewModel = services.GetRequiredService<MainViewModel>();
        _settings = _viewModel.Settings;
        _outputRouter = services.GetRequiredService<IOutputRouter>();
        _incidentStore = new IncidentStore(_appSessionId);
        _incidentLifecycleManager = new IncidentLifecycleManager(_incidentStore);
        _metricsRecorder = new MetricsRecorder();
        _telemetryService = new TelemetryService(
            new HttpClient(),
            Uri.TryCreate(Environment.GetEnvironmentVariable(TelemetryService.EndpointEnvironmentVariable), UriKind.Absolute, out var telemetryEndpoint)
                ? telemetryEndpoint
                : null,
            consentGranted: IsTelemetryConsentEnabled);
        var historyService = new HistoryService(incidentLifecycleManager: _incidentLifecycleManager);
        _historyService = historyService;
        var usageRecorder = services.GetRequiredService<UsageSessionRecorder>();
        _usageSessionRecorder = usageRecorder;
        // Once a start, on the recorder's own queue (it logs its errors): sessions a crash left open are closed
        // as interrupted, and the legacy history and totals are carried into usage (the repository does that only once).
        _ = usageRecorder.RecoverInterruptedSessionsAsync();
        _ = usageRecorder.MigrateLegacyHistoryAsync(new LegacyUsageMigrationRequest(
            historyService.DatabasePath,
            _settings.TotalWordsDictated,
            _settings.TotalSpeakingDurationSeconds,
            _settings.TotalTimeSavedSeconds));

        // The personal dictionary rewrites every transcript; its matcher is recompiled whenever an entry changes.
        var templateParser = new ReplacementTemplateParser();
        var personalFeatures = new PersonalFeaturesScope
        {
            app = this,
            dictionaryRepository = new PersonalDictionaryRepository(templateParser),
            dictionaryMatcher = new PersonalDictionaryMatcher(templateParser),
            usageRecorder = usageRecorder,
            personalUsageQueryService = services.GetRequiredService<IPersonalUsageQueryService>()
        };
        personalFeatures.RebuildDictionarySnapshot();
        personalFeatures.dictionaryRepository.DictionaryChanged += personalFeatures.OnDictionaryChanged;
        _ = Task.Run(() => personalFeatures.dictionaryRepository.ReloadAsync());
        _transcriptTransformationPipeline = new TranscriptTransformationPipeline(personalFeatures.dictionaryMatcher);
        _overlayController = new OverlayController(personalFeatures.GetOverlayStyle);

        var historyViewModel = new HistoryViewModel(_historyService, _settings);
        var privacyViewModel = new PrivacyViewModel(
            _settings,
            _viewModel.SettingsStore,
            personalFeatures.ApplyRetentionAsync,
            personalFeatures.ResetUsageAsync);
        // The Privacy page writes the setting itself; the app follows private mode through MainViewModel.
        privacyViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PrivacyViewModel.PrivateMode))
                _viewModel.NotifyPrivateModeChanged();
        };
        EnsureUpdateService();
        _dashboardViewModel = new DashboardViewModel(
            _viewModel,
            historyViewModel,
            privacyViewModel,
            personalFeatures.personalUsageQueryService,
            _telemetryService,
            services.GetService<FeedbackViewModel>(),
            updateService: _updateService,
            dictionaryRepository: personalFeatures.dictionaryRepository,
            replacementTemplateParser: templateParser,
            dictionaryCalibrationCoordinator: new DictionaryCalibrationCoordinator(
                personalFeatures.GetDictationSession, CreateAudioCaptureService, personalFeatures.GetPreferredAudioInputDeviceId));
        _dashboardViewModel.AccelerationViewModel.SetFullDiagnosticRerunHandler(RerunAccelerationDiagnosticAsync);
        _dashboardViewModel.AccelerationViewModel.SetBackgroundOptimizationCancellationHandler(CancelBackgroundAccelerationOptimization);
        InitializeAutomaticAccelerationFieldEvidenceCoordinator();
        TrackAutomaticAccelerationFieldEvidenceStartupEligibility();
        _dashboardWindow = new DashboardWindow { DataContext = _dashboardViewModel };
        MainWindow = _dashboardWindow;

        _trayIcon = CreateTrayIcon();
        _viewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.Status) or nameof(MainViewModel.PrivateMode))
                UpdateTrayStatus();
        };
        _viewModel.ActivationHotkeyChangeRequested += OnActivationHotkeyChangeRequested;
        // MainViewModel carries the settings' changes (private mode, usage retention) as its own property changes.
        _viewModel.PropertyChanged += personalFeatures.OnSettingsPropertyChanged;
        _workdayStreakTimer = new DispatcherTimer { Interval = WorkdayStreakCheckInterval };
        _workdayStreakTimer.Tick += personalFeatures.OnWorkdayStreakTick;
        _workdayStreakTimer.Start();
        personalFeatures.OnWorkdayStreakTick(this, EventArgs.Empty);
        _ = personalFeatures.ObserveStreakAvailabilityAsync();

        ActivateShell();
        QueueMinimalStartupTelemetry();
        StartTelemetryHeartbeat();
        StartTelemetryQueueFlush();
        await Dispatcher.Yield(DispatcherPriority.Background);
        // A pending weekly or monthly recap opens once the start has finished.
        _ = Dispatcher.InvokeAsync(() => _ = personalFeatures.PresentAutomaticRecapAsync(), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Shows the dashboard (also when a second launch signals this instance).</summary>
    private void ActivateShell() => WindowManagementService.ActivateWindow(_dashboardWindow);

    private void SaveAppSettings() => _viewModel.SaveSettings();

    private TaskbarIcon CreateTrayIcon()
    {
        var exitCommand = new RelayCommand(() => RequestShutdown("tray-exit"));
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "Open Lorsabex", Command = new RelayCommand(ActivateShell) });
        menu.Items.Add(new MenuItem { Header = "Microphone setup", Command = new RelayCommand(ShowMicrophoneSetup) });
        menu.Items.Add(new MenuItem { Header = "Diagnostics", Command = new RelayCommand(ShowDiagnostics) });
        menu.Items.Add(new Separator());
        var exitItem = new MenuItem { Header = "Exit" };
        exitItem.Click += (_, _) => _trayExitCommandDispatcher.TryDispatch(
            exitCommand,
            () => menu.IsOpen = false,
            action => Dispatcher.BeginInvoke(action));
        menu.Items.Add(exitItem);

        var trayIcon = new TaskbarIcon
        {
            IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/lorsabex.ico")),
            ContextMenu = menu,
            LeftClickCommand = new RelayCommand(ActivateShell),
            DoubleClickCommand = new RelayCommand(ActivateShell)
        };
        trayIcon.ForceCreate(false);
        UpdateTrayStatus();
        return trayIcon;
    }

    private static HttpClient CreateStartupHttpClient(TimeSpan timeout) => new() { Timeout = timeout };

    /// <summary>Re-checks the application-control policy on its interval until shutdown.</summary>
    private void StartAppControlMonitoring(TimeSpan? interval)
    {
        CancelAndDispose(ref _appControlMonitorCancellation);
        if (_appControlService == null)
            return;

        var cancellation = new CancellationTokenSource();
        _appControlMonitorCancellation = cancellation;
        var period = NormalizeAppControlInterval(interval);
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(period);
            while (await timer.WaitForNextTickAsync(cancellation.Token).ConfigureAwait(false))
            {
                var result = await _appControlService.CheckStatusAsync(AppControlCheckContext.Background, cancellation.Token).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    _viewModel.ApplyAccessStatus(result);
                    _dashboardViewModel?.ApplyAppControlResult(result);
                    ApplyRefreshedAccelerationPolicy(result);
                    if (Lorsabex.App.Windows.Startup.AppStartupPolicy.ShouldBlockOnStartup(result))
                        EnforceBlockingAppControlResult(result);
                    else
                        NotifyForNonBlockingAppControlResult(result, isStartup: false);
                });
            }
        }, cancellation.Token);
    }

    /// <summary>
    /// A blocking policy (update required, expired, access denied) shows the app-control dialog, which offers the update,
    /// the changelog and exit; the app closes when the dialog does.
    /// </summary>
    private void EnforceBlockingAppControlResult(AppControlResult result)
    {
        DebugLog.Log($"[App] Application control blocks this version: {result.Status}");
        EnsureUpdateService();
        new AppControlDialog(result, _updateService).ShowDialog();
        RequestShutdown("app-control-blocked", 1);
    }

    /// <summary>One update service for the whole app: the automatic coordinator and the Settings section share it, one operation at a time.</summary>
    private void EnsureUpdateService() => _updateService ??= new SerializedUpdateService(new VelopackUpdateService());

    private void EnsureAutomaticUpdateCoordinator()
    {
        EnsureUpdateService();
        _automaticUpdateCoordinator ??= new AutomaticUpdateCoordinator(
            _updateService!,
            () => _viewModel.IsRecording || IsEngineSwitchInProgress()
                ? new AutomaticUpdateIdleState(false, _viewModel.IsRecording ? "dictating" : "engine-switch")
                : AutomaticUpdateIdleState.Idle,
            _settings,
            _viewModel.SettingsStore,
            notifyRestartCountdown: (update, seconds) => Dispatcher.InvokeAsync(() => ShowTrayBalloon(
                "Lorsabex update ready",
                $"Lorsabex {update.NewVersion} is ready. Lorsabex restarts in {seconds} seconds to finish the update.",
                BalloonIcon.Info)));
    }

    private void CheckForUpdatesOnStartupAsync()
    {
        EnsureAutomaticUpdateCoordinator();
        _ = _automaticUpdateCoordinator!.CheckAndInstallIfAvailableAsync("startup");
    }

    /// <summary>Offers the crash-recovery review for crash artifacts the user has not seen yet.</summary>
    private void OpenCrashManager()
    {
        var crashArtifactService = new CrashArtifactService();
        var artifacts = crashArtifactService.DiscoverUnreviewed();
        if (artifacts.Count == 0)
            return;

        new StartupScope { app = this, crashArtifactService = crashArtifactService, discoveredCrashArtifacts = artifacts }
            .ShowCrashRecovery();
    }

    /// <summary>After a model switch: the dashboard shows the model's state, and acceleration is re-evaluated for its files.</summary>
    private void PublishModelRuntimeResolution(ModelMetadata model, ModelRuntimeResolution? resolution)
    {
        _viewModel.RefreshModelStatus();
        if (resolution != null)
            StartAccelerationInitializationInBackground(model, resolution.Path, resolution.Context, modelChange: true);
    }

    /// <summary>After a failed model switch the dashboard shows the model's state again.</summary>
    private void PublishCurrentModelRuntimeFailure() => _viewModel.RefreshModelStatus();

    /// <summary>Private mode: the running session forgets the destination it observed.</summary>
    private void ApplyDestinationPrivacyRestriction() => _dictationSession?.DiscardDestinationObservationForPrivacy();

    /// <summary>Points the log at the error just captured, for a support request.</summary>
    private static void errorReport() =>
        DebugLog.Log($"[App] Error details were written to {DebugLog.GetErrorLogPath()}.", LogSeverity.Error);
}
