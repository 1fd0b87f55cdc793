/*
 * Backs a WPF status card for hardware acceleration. It turns orchestrator startup results into
 * display strings, a rebuilt list of capability cards and a summary headline. It also exposes
 * commands that run validation, activation, repair, failure reset and diagnostics copying through
 * the orchestrator. SetOrchestrator must be called before any orchestrator-backed command can
 * execute, because those predicates check the field for null. Most long operations hold
 * IsRefreshing for their duration, which disables the other refresh-guarded commands and relabels
 * the refresh button. Background optimization is keyed by a host-supplied run id, and the
 * acceleration preference is delegated to MainViewModel when one is supplied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// ViewModel for the Acceleration status card on the main screen.
/// Consumes <see cref="IAccelerationOrchestrator.InitializeAsync"/> to show the
/// detected hardware, acceleration capabilities, and session validation state.
/// </summary>
public sealed class AccelerationViewModel : ViewModelBase
{
    // --- Summary overview ---

    private string _summaryHeadline = "Checking acceleration status...";
    private string _summaryDescription = string.Empty;

    /// <summary>
    /// Written by BuildSummary from ApplyState, then possibly overwritten by LoadState's CPU
    /// fallback branch, so the last writer in LoadState wins.
    /// </summary>
    public string SummaryHeadline
    {
        get => _summaryHeadline;
        private set => SetProperty(ref _summaryHeadline, value);
    }

    public string SummaryDescription
    {
        get => _summaryDescription;
        private set => SetProperty(ref _summaryDescription, value);
    }

    // --- Hardware summary ---

    private string _cpuSummary = "-";
    /// <summary>
    /// Each hardware string keeps its dash placeholder until ApplyState runs for the first time.
    /// </summary>
    private string _gpuSummary = "-";
    private string _ramSummary = "-";
    private string _osSummary = "-";
    private string _powerStateText = "-";

    public string CpuSummary
    {
        get => _cpuSummary;
        private set => SetProperty(ref _cpuSummary, value);
    }

    public string GpuSummary
    {
        get => _gpuSummary;
        private set => SetProperty(ref _gpuSummary, value);
    }

    public string RamSummary
    {
        get => _ramSummary;
        private set => SetProperty(ref _ramSummary, value);
    }

    public string OsSummary
    {
        get => _osSummary;
        private set => SetProperty(ref _osSummary, value);
    }

    public string PowerStateText
    {
        get => _powerStateText;
        private set => SetProperty(ref _powerStateText, value);
    }

    // --- Capabilities ---

    public ObservableCollection<AccelerationCapabilityViewModel> CapabilityCards { get; } = [];

    /// <summary>
    /// Holds the display name of the card marked active, or "CPU baseline" when no card's BackendId
    /// matched the active id.
    /// </summary>
    private string _activeBackendText = "-";
    public string ActiveBackendText
    {
        get => _activeBackendText;
        private set => SetProperty(ref _activeBackendText, value);
    }

    /// <summary>
    /// Only the LoadState overload taking an AccelerationStartupResult changes this. The overload
    /// taking raw inventories leaves it as it was.
    /// </summary>
    private string _modelSourceText = "Model source: Unavailable";
    public string ModelSourceText
    {
        get => _modelSourceText;
        private set => SetProperty(ref _modelSourceText, value);
    }

    /// <summary>
    /// ApplyState sets this from the active backend id. BuildSummary's DirectML-validated branch or
    /// LoadState's CPU fallback branch may then replace it.
    /// </summary>
    private string _accelerationStatusText = "Acceleration: Checking";
    public string AccelerationStatusText
    {
        get => _accelerationStatusText;
        private set => SetProperty(ref _accelerationStatusText, value);
    }

    /// <summary>
    /// Reflects only the DirectML validation passed into ApplyState. Validating other backends
    /// through the commands does not change it.
    /// </summary>
    private string _lastCheckedText = "Last checked: Not checked yet";
    public string LastCheckedText
    {
        get => _lastCheckedText;
        private set => SetProperty(ref _lastCheckedText, value);
    }

    // --- Refresh state ---

    private string _refreshButtonText = "Check again";
    public string RefreshButtonText
    {
        get => _refreshButtonText;
        private set => SetProperty(ref _refreshButtonText, value);
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        // HasStatusMessage is raised only when the message actually changed, so the derived flag
        // stays in sync without redundant notifications.
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
    }

    /// <summary>
    /// A whitespace-only message counts as no message.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    private bool _isRefreshing;
    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set
        {
            // The button text and the command requery are only triggered on a real transition, not
            // when the same value is assigned again.
            if (SetProperty(ref _isRefreshing, value))
            {
                RefreshButtonText = value ? "Checking..." : "Check again";
                // Asks WPF's CommandManager to re-query CanExecute. Most command predicates read
                // IsRefreshing, so buttons enable or disable as soon as work starts or ends.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private bool _hasData;
    public bool HasData
    {
        get => _hasData;
        private set => SetProperty(ref _hasData, value);
    }

    private bool _isBackgroundOptimizationRunning;
    public bool IsBackgroundOptimizationRunning
    {
        get => _isBackgroundOptimizationRunning;
        private set
        {
            if (SetProperty(ref _isBackgroundOptimizationRunning, value))
            {
                // SkipBackgroundOptimizationCommand's CanExecute reads this flag, so it is
                // re-queried on change.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private bool _isBackgroundOptimizationPromptVisible;
    public bool IsBackgroundOptimizationPromptVisible
    {
        get => _isBackgroundOptimizationPromptVisible;
        private set
        {
            if (SetProperty(ref _isBackgroundOptimizationPromptVisible, value))
            {
                // ContinueBackgroundOptimizationCommand's CanExecute reads this flag, so it is
                // re-queried on change.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Fixed strings for the background optimization prompt; they do not vary with state.
    /// </summary>
    public string BackgroundOptimizationTitle => "Optimizing transcription performance";

    public string BackgroundOptimizationMessage => "Lorsabex is testing the best AI processing method for this device. Other apps may feel slower temporarily.";

    public string BackgroundOptimizationAvailabilityMessage => "You can keep using Lorsabex. CPU transcription remains available while this runs.";

    // --- Commands ---

    public ICommand RefreshCommand { get; }
    public ICommand ActivateCapabilityCommand { get; }
    public ICommand ValidateCapabilityCommand { get; }
    public ICommand OpenDriverGuidanceCommand { get; }
    public ICommand ResetFailureCacheCommand { get; }
    public ICommand InstallComponentCommand { get; }
    public ICommand CopyDiagnosticsCommand { get; }
    public ICommand SkipBackgroundOptimizationCommand { get; }
    public ICommand ContinueBackgroundOptimizationCommand { get; }

    private readonly MainViewModel? _mainViewModel;
    private readonly Lorsabex.Core.Diagnostics.ITelemetryService? _telemetryService;
    /// <summary>
    /// Stays null until SetOrchestrator runs. Every orchestrator-backed method returns early or
    /// reports "not ready" while it is null.
    /// </summary>
    private IAccelerationOrchestrator? _orchestrator;
    /// <summary>
    /// Awaited after the validating refresh in RerunFullDiagnosticAsync, so the host's own
    /// diagnostic pass runs second.
    /// </summary>
    private Func<Task>? _fullDiagnosticRerunHandler;
    /// <summary>
    /// Invoked only from SkipBackgroundOptimization, and only while a run is marked as running.
    /// </summary>
    private Action? _backgroundOptimizationCancellationHandler;
    /// <summary>
    /// Read only when no MainViewModel was supplied; otherwise the property reads and writes
    /// through to MainViewModel.
    /// </summary>
    private AccelerationPreference _accelerationPreference;

    /// <summary>
    /// Latest inventories captured by ApplyState. TrackValidationTelemetry copies them for its
    /// background telemetry call.
    /// </summary>
    private HardwareInventory? _currentHardware;
    private RuntimeInventory? _currentRuntime;
    /// <summary>
    /// Fed back into LoadState on every refresh. A non-empty id here therefore takes precedence
    /// over the id reported by the new orchestrator result.
    /// </summary>
    private string? _activeBackendId;
    /// <summary>
    /// Identifies the most recent BeginBackgroundOptimization call, so a late completion from an
    /// older run cannot clear the flags.
    /// </summary>
    private long _backgroundOptimizationRunId;

    public AccelerationPreference AccelerationPreference
    {
        get => _mainViewModel?.AccelerationPreference ?? _accelerationPreference;
        set
        {
            // Comparing through the getter means that, with a MainViewModel present, the check is
            // against MainViewModel's current value rather than the local field.
            if (AccelerationPreference == value) return;
            if (_mainViewModel is not null)
            {
                // No notification is raised here. The PropertyChanged subscription set up in the
                // constructor relays MainViewModel's change to this view model's bindings.
                _mainViewModel.AccelerationPreference = value;
            }
            else
            {
                _accelerationPreference = value;
                OnPropertyChanged(nameof(AccelerationPreference));
                OnPropertyChanged(nameof(AccelerationPreferenceStatusText));
            }
        }
    }

    /// <summary>
    /// PreferSpeed and CpuOnly get specific texts; any other value, including Automatic, gets the
    /// automatic-selection text.
    /// </summary>
    public string AccelerationPreferenceStatusText => AccelerationPreference switch
    {
        AccelerationPreference.PreferSpeed => "Lorsabex will use the validated GPU acceleration engine when it is available.",
        AccelerationPreference.CpuOnly => "Lorsabex will use the CPU transcription engine only.",
        _ => "Lorsabex automatically selects the safest available engine and shows the active backend above."
    };

    /// <summary>
    /// Both dependencies are optional. Without a MainViewModel the preference is kept locally and
    /// model-path lookups return null. Without a telemetry service, validation telemetry is
    /// skipped. Command predicates are set up here but depend on state assigned later through
    /// SetOrchestrator.
    /// </summary>
    public AccelerationViewModel(MainViewModel? mainViewModel = null, Lorsabex.Core.Diagnostics.ITelemetryService? telemetryService = null)
    {
        _mainViewModel = mainViewModel;
        _telemetryService = telemetryService;
        // Seeds the local copy from MainViewModel when present, though the getter ignores this
        // field in that case.
        _accelerationPreference = mainViewModel?.AccelerationPreference ?? AccelerationPreference.Automatic;

        if (_mainViewModel is not null)
        {
            // Relays MainViewModel's preference changes so both the preference and its status text
            // refresh in this view model's bindings.
            _mainViewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.AccelerationPreference))
                {
                    OnPropertyChanged(nameof(AccelerationPreference));
                    OnPropertyChanged(nameof(AccelerationPreferenceStatusText));
                }
            };
        }

        // Enabled whenever no refresh is running, even before an orchestrator is set. In that case
        // RefreshAsync only reports that checks are not ready.
        RefreshCommand = new RelayCommand(
            async () => await RerunFullDiagnosticAsync(),
            () => !IsRefreshing);

        ActivateCapabilityCommand = new RelayCommand<AccelerationCapabilityViewModel>(
            async card => await ActivateCapabilityAsync(card),
            card => !IsRefreshing && _orchestrator is not null && (card?.CanEnableAcceleration ?? false));

        ValidateCapabilityCommand = new RelayCommand<AccelerationCapabilityViewModel>(
            async card => await ValidateCapabilityAsync(card),
            card => !IsRefreshing && _orchestrator is not null && (card?.CanRunValidation ?? false));

        // Driver guidance needs neither the orchestrator nor an idle state, because it only opens
        // an external link.
        OpenDriverGuidanceCommand = new RelayCommand<AccelerationCapabilityViewModel>(
            OpenDriverGuidance,
            card => card?.CanShowDriverGuidance ?? false);

        // Unlike most other card commands, resetting failures is not blocked while a refresh is
        // running.
        ResetFailureCacheCommand = new RelayCommand<AccelerationCapabilityViewModel>(
            async card => await ResetFailureCacheAsync(card),
            card => _orchestrator is not null && (card?.CanResetFailureCache ?? false));

        InstallComponentCommand = new RelayCommand<AccelerationCapabilityViewModel>(
            async card => await RepairOrInstallComponentAsync(card),
            card => !IsRefreshing && _orchestrator is not null && (card?.CanInstallFromApp ?? false));

        CopyDiagnosticsCommand = new RelayCommand(
            async () => await CopyDiagnosticsAsync(),
            () => !IsRefreshing && _orchestrator is not null);

        SkipBackgroundOptimizationCommand = new RelayCommand(
            SkipBackgroundOptimization,
            () => IsBackgroundOptimizationRunning);

        ContinueBackgroundOptimizationCommand = new RelayCommand(
            ContinueBackgroundOptimization,
            () => IsBackgroundOptimizationPromptVisible);
    }

    public void SetOrchestrator(IAccelerationOrchestrator orchestrator)
    {
        // A null orchestrator is rejected so that the null checks elsewhere keep meaning "not yet
        // set".
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        // Re-queries command availability because several CanExecute predicates depend on the
        // orchestrator being present.
        CommandManager.InvalidateRequerySuggested();
    }

    public void SetFullDiagnosticRerunHandler(Func<Task> handler)
    {
        _fullDiagnosticRerunHandler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public void SetBackgroundOptimizationCancellationHandler(Action handler)
    {
        _backgroundOptimizationCancellationHandler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    /// <summary>
    /// Shows the prompt as well as the running flag, and records the run id that a later
    /// CompleteBackgroundOptimization must match.
    /// </summary>
    public void BeginBackgroundOptimization(long runId)
    {
        _backgroundOptimizationRunId = runId;
        IsBackgroundOptimizationRunning = true;
        IsBackgroundOptimizationPromptVisible = true;
        StatusMessage = "Optimizing AI transcription performance for this device...";
    }

    public void CompleteBackgroundOptimization(long runId)
    {
        // Stale completions are ignored. For example, after Begin(5) then Begin(6), Complete(5)
        // returns here and the flags stay set until Complete(6) arrives.
        if (runId != _backgroundOptimizationRunId)
        {
            return;
        }

        IsBackgroundOptimizationRunning = false;
        IsBackgroundOptimizationPromptVisible = false;
    }

    private void ContinueBackgroundOptimization()
    {
        // Only hides the prompt; the run stays marked as running, so Skip remains available.
        IsBackgroundOptimizationPromptVisible = false;
    }

    private void SkipBackgroundOptimization()
    {
        // Guards against a skip after the run already finished, which would otherwise call the
        // cancellation handler and overwrite the status message.
        if (!IsBackgroundOptimizationRunning)
        {
            return;
        }

        // The handler may be unset. The flags and message are cleared either way, so the UI stops
        // showing the run even if nothing was cancelled.
        _backgroundOptimizationCancellationHandler?.Invoke();
        IsBackgroundOptimizationRunning = false;
        IsBackgroundOptimizationPromptVisible = false;
        StatusMessage = "Background optimization was skipped for now. CPU transcription remains available.";
    }

    public void SetStatusMessage(string message)
    {
        StatusMessage = message;
    }

    public void SetOptimizationCompletedStatus(AccelerationStartupResult result, string? effectiveActiveBackendId)
    {
        // A non-blank id from the caller overrides the id recorded in the startup result.
        var activeBackendId = string.IsNullOrWhiteSpace(effectiveActiveBackendId)
            ? result.ActiveBackendId
            : effectiveActiveBackendId;

        // CpuOnly preference takes priority over the backend id. Otherwise the ids "directml",
        // "cuda" and "vulkan" count as accelerated: "cuda" gives the completed message, while
        // "cpu" or null gives the CPU message.
        StatusMessage = result.Preference == AccelerationPreference.CpuOnly
            ? "CPU-only mode is active. Automatic hardware acceleration testing is skipped."
            : activeBackendId is "directml" or "cuda" or "vulkan"
                ? "Transcription optimization completed. The best available acceleration method has been selected."
                : "Hardware acceleration is not available on this device. Transcription will use the most compatible CPU configuration.";
    }

    public void LoadState(
        HardwareInventory hardware,
        RuntimeInventory runtime,
        IReadOnlyList<AccelerationCapability> capabilities,
        BackendValidationResult? directMlValidation,
        string? activeBackendId)
    {
        // Skips the model-source mapping and the CPU-fallback explanation that the result-based
        // overload applies.
        ApplyState(hardware, runtime, capabilities, directMlValidation, activeBackendId);
    }

    public void LoadState(AccelerationStartupResult result, string? activeBackendId)
    {
        // Returns without touching the existing cards or summaries, so the previously displayed
        // state stays visible alongside this message.
        if (result.Hardware is null || result.Runtime is null)
        {
            StatusMessage = "Acceleration status is not available yet.";
            return;
        }

        // TryGetValue leaves the validation null when the key is absent. ApplyState attaches it
        // only to the card whose BackendId is "directml".
        result.ValidationResults.TryGetValue("directml-onnx", out var directMlValidation);
        var effectiveActiveBackendId = string.IsNullOrWhiteSpace(activeBackendId)
            ? result.ActiveBackendId
            : activeBackendId;

        // Any unrecognized or null model source, including a missing context, maps to
        // "Unavailable".
        ModelSourceText = result.ModelSourceContext?.ModelSource switch
        {
            "machine-wide" => "Model source: Managed by your organization",
            "per-user-cache" => "Model source: This device",
            "packaged" => "Model source: App-installed asset",
            _ => "Model source: Unavailable"
        };

        // ApplyState rebuilds everything and runs BuildSummary first, so the fallback and
        // dashboard texts below are overrides on top of that summary.
        ApplyState(result.Hardware, result.Runtime, result.Capabilities, directMlValidation, effectiveActiveBackendId);

        // The fallback explanation replaces the headline, status and description set by
        // BuildSummary, and skips the dashboard summary.
        if (ShouldExplainCpuFallback(result, effectiveActiveBackendId))
        {
            SummaryHeadline = "CPU fallback active";
            AccelerationStatusText = "Acceleration: CPU fallback";
            SummaryDescription = BuildCpuFallbackSummary(result);
            return;
        }

        // Replaces only the description; the headline from BuildSummary is kept.
        if (!string.IsNullOrWhiteSpace(result.DashboardSummary))
        {
            SummaryDescription = result.DashboardSummary;
        }
    }

    private void ApplyState(
        HardwareInventory hw,
        RuntimeInventory rt,
        IReadOnlyList<AccelerationCapability> capabilities,
        BackendValidationResult? directMlValidation,
        string? activeBackendId)
    {
        // These are stored before the cards are built, so later telemetry and refreshes use this
        // state.
        _currentHardware = hw;
        _currentRuntime = rt;
        _activeBackendId = activeBackendId;

        // --- Hardware summary ---
        CpuSummary = $"{hw.CpuName} - {hw.CpuLogicalCores} logical cores";
        var gpu = hw.PrimaryGpu;
        // A null PrimaryGpu shows the no-GPU text instead of adapter details.
        GpuSummary = gpu is not null ? BuildGpuText(gpu) : "No discrete GPU detected";
        RamSummary = FormatBytes(hw.TotalRamBytes);
        OsSummary = $"Windows {hw.OsVersion} build {hw.OsBuild}";

        // --- Power state ---
        PowerStateText = BuildPowerStateText(hw);

        // --- Capability cards ---
        CapabilityCards.Clear();
        // The collection is cleared and filled with new card objects. Validation results applied
        // to earlier cards through UpdateValidationResult do not carry over unless the new
        // capabilities reflect them.
        foreach (var cap in capabilities)
        {
            // Only the "directml" card receives a validation result at construction; every other
            // card starts without one.
            var validation = cap.BackendId == "directml" ? directMlValidation : null;
            var vm = new AccelerationCapabilityViewModel(cap, validation)
            {
                IsActive = activeBackendId is not null && cap.BackendId == activeBackendId
            };
            CapabilityCards.Add(vm);
        }

        // --- Active backend ---
        var activeCard = CapabilityCards.FirstOrDefault(c => c.IsActive);
        ActiveBackendText = activeCard?.DisplayName ?? "CPU baseline";
        // Only the ids "directml", "cuda" and "vulkan" count as accelerated; anything else,
        // including null or a capability id such as "cuda-nvidia", reads as CPU mode.
        AccelerationStatusText = activeBackendId is "directml" or "cuda" or "vulkan"
            ? "Acceleration: Optimized for this device"
            : "Acceleration: CPU mode";
        // "g" formats with the current culture's short date and time pattern.
        LastCheckedText = directMlValidation is not null
            ? $"Last checked: {directMlValidation.ValidatedAt:g}"
            : "Last checked: Not checked yet";

        // --- Summary ---
        BuildSummary(capabilities, activeBackendId, activeCard, directMlValidation);

        HasData = true;
        // Uses local time; this also clears any earlier error message.
        StatusMessage = $"Last checked {DateTime.Now:g}.";
    }

    private void BuildSummary(
        IReadOnlyList<AccelerationCapability> capabilities,
        string? activeBackendId,
        AccelerationCapabilityViewModel? activeCard,
        BackendValidationResult? directMlValidation)
    {
        // Checks in order: an accelerated active backend, then a passed DirectML validation with
        // CPU still active, then plain CPU. Only the first matching branch writes the texts.
        if (activeBackendId is "directml" or "cuda" or "vulkan")
        {
            SummaryHeadline = "GPU acceleration active";
            SummaryDescription = activeCard is not null
                ? $"{activeCard.DisplayName} is the active transcription backend on this device."
                : "Lorsabex is using GPU-accelerated transcription.";
        }
        else if (directMlValidation?.Passed is true)
        {
            SummaryHeadline = "DirectML validated, CPU active";
            SummaryDescription = "DirectML provider validation passed, but transcription is currently running on CPU. Lorsabex is not claiming GPU acceleration until the active runtime provider is confirmed.";
            // Overrides the CPU mode text that ApplyState set just before, so the card shows that
            // DirectML validated but is not active.
            AccelerationStatusText = "Acceleration: CPU active (DirectML validated)";
        }
        else
        {
            SummaryHeadline = "CPU transcription is ready";

            // Counts non-CPU capabilities with Available status. For example, two available paths
            // produce "2 optional GPU acceleration paths", and one produces "path".
            var availableGpuCount = capabilities.Count(c =>
                c.BackendId != "cpu" && c.Status is AccelerationStatus.Available);

            if (availableGpuCount > 0)
            {
                SummaryDescription = $"CPU transcription is active. {availableGpuCount} optional GPU acceleration path{(availableGpuCount != 1 ? "s" : "")} available on this device.";
            }
            else
            {
                // Consulted only when no GPU path is available; it checks whether any non-CPU
                // capability could be installed from the app.
                var repairable = capabilities.FirstOrDefault(c => c.BackendId != "cpu" && c.CanInstallFromApp);
                SummaryDescription = repairable is not null
                    ? "CPU transcription is active. Optional GPU acceleration can be installed by the app."
                    : "CPU transcription is active. No optional GPU acceleration was detected on this device.";
            }
        }
    }

    private bool ShouldExplainCpuFallback(AccelerationStartupResult result, string? effectiveActiveBackendId)
    {
        // Applies only when the selected decision asked for one of the three GPU backend ids; a
        // missing decision or any other id returns false.
        if (result.SelectedBackendDecision is not { BackendId: var requestedBackendId }
            || requestedBackendId is not ("directml" or "cuda" or "vulkan"))
        {
            return false;
        }

        // Example: decision "cuda", effective id "cpu", result id "cpu" returns true. Decision
        // "cuda" with effective id "cuda" returns false because the active id is not CPU.
        return effectiveActiveBackendId is null or "cpu"
               && (result.UsedFallback || !string.Equals(result.ActiveBackendId, requestedBackendId, StringComparison.OrdinalIgnoreCase));
    }

    private string BuildCpuFallbackSummary(AccelerationStartupResult result)
    {
        var requestedBackendId = result.SelectedBackendDecision?.BackendId;
        // The card lookup is case-insensitive, unlike the IsActive match in ApplyState. A missing
        // card falls back to a generic name.
        var requestedCard = CapabilityCards.FirstOrDefault(card => string.Equals(card.BackendId, requestedBackendId, StringComparison.OrdinalIgnoreCase));
        var requestedName = requestedCard?.DisplayName ?? "Requested acceleration";

        // The Sherpa engine gets its own message, ahead of any dashboard summary.
        if (string.Equals(result.SelectedBackendDecision?.EngineId, "sherpa-onnx", StringComparison.OrdinalIgnoreCase))
        {
            return $"{requestedName} is available, but the current Sherpa transcription path is still running on CPU in this build.";
        }

        return string.IsNullOrWhiteSpace(result.DashboardSummary)
            ? $"{requestedName} was selected, but Lorsabex is currently running CPU transcription for reliability."
            : result.DashboardSummary;
    }

    public Task RefreshCachedStateAsync()
    {
        // Reloads state without running any validation checks.
        return RefreshAsync(runValidationChecks: false);
    }

    public Task RefreshAndValidateAsync()
    {
        return RefreshAsync(runValidationChecks: true);
    }

    private async Task RerunFullDiagnosticAsync()
    {
        // The validating refresh completes before the host's handler runs, so the handler sees the
        // refreshed state.
        await RefreshAndValidateAsync();

        if (_fullDiagnosticRerunHandler is not null)
        {
            await _fullDiagnosticRerunHandler();
        }
    }

    private async Task RefreshAsync(bool runValidationChecks = false)
    {
        // A refresh already in progress makes this call return immediately without a message.
        // Callers that set IsRefreshing themselves must clear it before calling.
        if (IsRefreshing) return;
        if (_orchestrator is null)
        {
            StatusMessage = "Acceleration checks are not ready yet.";
            return;
        }

        IsRefreshing = true;
        StatusMessage = runValidationChecks
            ? "Optimizing AI transcription performance for this device..."
            : "Refreshing acceleration status...";

        try
        {
            DebugLog.LogDiagnostic("acceleration_diagnostics_refresh_started", "[AccelerationViewModel] Refreshing acceleration diagnostics from inventory and cached validation state. source=diagnostics", LogSeverity.Info, LogCategory.Engine, nameof(AccelerationViewModel));
            // Always requests DiagnosticsOnly, even when validating; validation runs afterwards as
            // separate per-card calls.
            var result = await _orchestrator.InitializeAsync(AccelerationStartupMode.DiagnosticsOnly);

            // Marshals LoadState to the UI thread when a WPF application is running, because it
            // rebuilds the bound card collection.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                await dispatcher.InvokeAsync(() => LoadState(result, _activeBackendId));
            }
            else
            {
                LoadState(result, _activeBackendId);
            }

            if (runValidationChecks)
            {
                // Runs against the cards just rebuilt by LoadState.
                await RunApplicableValidationChecksAsync();
            }
        }
        catch (Exception ex)
        {
            // Catches failures from the load and from the validation pass; IsRefreshing is still
            // cleared in finally.
            StatusMessage = $"Acceleration check failed: {ex.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private async Task RunApplicableValidationChecksAsync()
    {
        if (_orchestrator is null) return;

        // Takes a snapshot list so that iteration does not depend on later changes to the
        // collection.
        var validationCards = CapabilityCards.Where(c => c.CanRunValidation).ToList();
        if (validationCards.Count == 0)
        {
            StatusMessage = "Acceleration status is current. No runnable acceleration checks apply to this machine.";
            return;
        }

        StatusMessage = "Optimizing transcription performance for this device...";

        foreach (var card in validationCards)
        {
            try
            {
                StatusMessage = $"Optimizing transcription performance for this device... Checking {card.DisplayName}.";
                // The model path is non-null only for the CUDA and Vulkan capability ids when a
                // whisper-cpp model is selected.
                var result = await _orchestrator.RunValidationAsync(card.CapabilityId, GetWhisperModelPathForBackend(card.CapabilityId));
                card.UpdateValidationResult(result);
                TrackValidationTelemetry(result);
            }
            catch (Exception ex)
            {
                // A thrown validation is turned into a failed result, so the card and telemetry
                // record it and the loop moves on to the next card.
                var failedResult = new BackendValidationResult
                {
                    CapabilityId = card.CapabilityId,
                    Passed = false,
                    ValidatedAt = DateTimeOffset.UtcNow,
                    DurationMs = 0,
                    ErrorMessage = ex.Message,
                    CacheKey = new ValidationCacheKey
                    {
                        AppVersion = ApplicationVersionInfo.GetDisplayVersion()
                    }
                };
                card.UpdateValidationResult(failedResult);
                TrackValidationTelemetry(failedResult);
            }
        }

        // Any single passed card yields the success message; it does not reflect which backend is
        // actually active.
        var acceleratedCount = validationCards.Count(c => c.ValidationPassed);
        StatusMessage = acceleratedCount > 0
            ? "Transcription optimization completed. The best available acceleration method has been selected."
            : "Hardware acceleration is not available on this device. Transcription will use the most compatible CPU configuration.";
    }

    private async Task ValidateCapabilityAsync(AccelerationCapabilityViewModel? card)
    {
        if (card is null || _orchestrator is null) return;

        // This method does not check IsRefreshing itself; it relies on the command's CanExecute to
        // prevent overlap.
        IsRefreshing = true;
        StatusMessage = "Optimizing transcription performance for this device...";
        DebugLog.LogDiagnostic("acceleration_manual_validation_started", $"[AccelerationViewModel] Running acceleration validation for {card.CapabilityId}. source=manual", LogSeverity.Info, LogCategory.Engine, nameof(AccelerationViewModel));

        try
        {
            var result = await _orchestrator.RunValidationAsync(
                card.CapabilityId,
                GetWhisperModelPathForBackend(card.CapabilityId));
            card.UpdateValidationResult(result);
            TrackValidationTelemetry(result);

            // Only a passed Vulkan validation goes on to the speed proof, which then writes the
            // final status message.
            if (result.Passed && string.Equals(card.CapabilityId, "vulkan-cross-vendor", StringComparison.OrdinalIgnoreCase))
            {
                await RunWhisperSpeedProofForVulkanAsync(card);
            }
            else
            {
                StatusMessage = result.Passed
                    ? $"{card.DisplayName} acceleration check passed in {result.DurationMs} ms."
                    : $"{card.DisplayName} was disabled for reliability: {result.ErrorMessage ?? "provider did not load"}.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"{card.DisplayName} acceleration check failed: {ex.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private async Task RunWhisperSpeedProofForVulkanAsync(AccelerationCapabilityViewModel card)
    {
        if (_orchestrator is null) return;

        // Without a MainViewModel or a selected model path, the proof is skipped with an
        // explanatory message.
        var modelPath = _mainViewModel?.GetSelectedModelPath();
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            StatusMessage = $"{card.DisplayName} loader passed. Whisper speed proof needs an installed Whisper model.";
            return;
        }

        StatusMessage = "Measuring Whisper CPU vs Vulkan performance...";
        var speedResult = await _orchestrator.RunWhisperSpeedProofAsync(modelPath);
        if (speedResult is null)
        {
            StatusMessage = $"{card.DisplayName} loader passed. Whisper speed proof was not applicable for the active model.";
            return;
        }

        // Vulkan must be preferred and at least 10% faster. A ratio of 1.25 reports Vulkan, while
        // 1.05 falls through to the checks below.
        if (string.Equals(speedResult.PreferredBackendId, "vulkan", StringComparison.OrdinalIgnoreCase)
            && speedResult.VulkanSpeedupRatio >= 1.1)
        {
            StatusMessage = $"Whisper speed proof prefers Vulkan ({speedResult.VulkanSpeedupRatio:0.##}x faster than CPU). Use GPU acceleration to activate it.";
            return;
        }

        if (speedResult.FailureCategory == BackendValidationFailureCategory.CpuSlowerThresholdFailed)
        {
            StatusMessage = $"CPU remains active because Whisper speed proof prefers CPU (Vulkan speedup {speedResult.VulkanSpeedupRatio:0.##}x).";
            return;
        }

        // Falls back to the failure category name when no error message is given.
        StatusMessage = $"Vulkan loader passed, but Whisper Vulkan proof failed: {speedResult.ErrorMessage ?? speedResult.FailureCategory.ToString()}.";
    }

    private string? GetWhisperModelPathForBackend(string capabilityId)
    {
        // Only the CUDA and Vulkan capability ids use a Whisper model; every other capability gets
        // null.
        if (!string.Equals(capabilityId, "cuda-nvidia", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(capabilityId, "vulkan-cross-vendor", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // When MainViewModel is null the comparison sees null, which is not "whisper-cpp", so it
        // returns null before GetSelectedModelPath could be reached.
        return _mainViewModel?.SelectedModel?.EngineId != "whisper-cpp"
            ? null
            : _mainViewModel.GetSelectedModelPath();
    }

    private async Task ActivateCapabilityAsync(AccelerationCapabilityViewModel? card)
    {
        if (card is null || _orchestrator is null) return;

        IsRefreshing = true;
        StatusMessage = $"Enabling faster transcription with {card.DisplayName}...";

        try
        {
            // Passes the current preference, which is MainViewModel's when present.
            var result = await _orchestrator.ActivateAsync(card.CapabilityId, AccelerationPreference);
            if (result.ValidationResult is not null)
            {
                card.UpdateValidationResult(result.ValidationResult);
                TrackValidationTelemetry(result.ValidationResult);
            }

            // When activation fails, the message is the error text, then the first reason, then a
            // CPU default, whichever is non-null first.
            StatusMessage = result.Activated
                ? "Faster transcription is ready. CPU fallback remains available."
                : result.ErrorMessage
                    ?? result.Reasons.FirstOrDefault()
                    ?? "CPU transcription remains active.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not enable faster transcription: {ex.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private async Task RepairOrInstallComponentAsync(AccelerationCapabilityViewModel? card)
    {
        if (card is null || _orchestrator is null) return;

        IsRefreshing = true;
        StatusMessage = $"Preparing local acceleration files for {card.DisplayName}...";

        try
        {
            // Progress<T> posts callbacks to the context captured at construction, here the UI
            // thread. A value of 0.42 shows as 42 percent.
            var progress = new Progress<double>(value =>
                StatusMessage = $"Downloading local acceleration files: {value:P0}");
            var result = await _orchestrator.RepairAsync(card.CapabilityId, progress);
            StatusMessage = result.Succeeded
                ? "Local acceleration files are ready. Checking acceleration again..."
                : result.ErrorMessage ?? "Local acceleration files could not be repaired.";
            // Cleared early because RefreshAsync returns immediately while IsRefreshing is true;
            // the finally block clears it again afterwards.
            IsRefreshing = false;
            // The refresh runs whether or not the repair succeeded. The repair's own message is
            // then replaced by the refresh's messages.
            await RefreshAndValidateAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"{card.DisplayName} local acceleration file repair failed: {ex.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private static void OpenDriverGuidance(AccelerationCapabilityViewModel? card)
    {
        if (card is null) return;

        try
        {
            // Shell execution lets the system's default handler open the web page or the
            // ms-settings URI. Any failure to launch is silently ignored.
            Process.Start(new ProcessStartInfo(BuildDriverGuidanceUri(card)) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    internal static string BuildDriverGuidanceUri(AccelerationCapabilityViewModel card)
    {
        // "directml" and every unknown backend id both open the Windows Update settings page.
        return card.BackendId switch
        {
            "cuda" => "https://www.nvidia.com/Download/index.aspx",
            "vulkan" => "https://www.lunarg.com/vulkan-sdk/",
            "directml" => "ms-settings:windowsupdate",
            _ => "ms-settings:windowsupdate"
        };
    }

    private async Task ResetFailureCacheAsync(AccelerationCapabilityViewModel? card)
    {
        if (card is null || _orchestrator is null) return;

        try
        {
            // The card itself is not updated here; its state changes only after a later refresh
            // rebuilds the cards.
            await _orchestrator.ResetFailuresAsync(card.CapabilityId);
            StatusMessage = $"Acceleration failures were reset for {card.DisplayName}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not reset acceleration failures: {ex.Message}";
        }
    }

    private async Task CopyDiagnosticsAsync()
    {
        if (_orchestrator is null) return;

        // IsRefreshing is held so that other refresh-guarded commands stay disabled while the
        // snapshot is built.
        IsRefreshing = true;
        try
        {
            var snapshot = await _orchestrator.BuildDiagnosticsSnapshotAsync();
            var json = AccelerationDiagnosticsJsonFormatter.Format(snapshot);
            // Any exception from formatting or from the clipboard is reported through the status
            // message below.
            Clipboard.SetText(json);
            StatusMessage = "Acceleration diagnostics copied for support.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not copy acceleration diagnostics: {ex.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private void TrackValidationTelemetry(BackendValidationResult validation)
    {
        if (_telemetryService is null) return;

        // Copies the inventories now so the background task reports the state from the time of
        // this call, even if ApplyState replaces them meanwhile.
        var hardware = _currentHardware;
        var runtime = _currentRuntime;
        // Fire-and-forget: the caller does not wait for telemetry, and failures are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                // The orchestrator's model source context is read when the task runs, not when it
                // was queued.
                await _telemetryService.TrackAccelerationValidationWithModelSourceAsync(
                    validation,
                    hardware,
                    runtime,
                    _orchestrator?.ModelSourceContext).ConfigureAwait(false);
                await _telemetryService.ProcessQueueAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DebugLog.LogDiagnostic("telemetry_track_failed", $"[{nameof(AccelerationViewModel)}] Validation telemetry failed: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning, LogCategory.Engine, nameof(AccelerationViewModel), "failure");
            }
        });
    }

    // --- Helpers ---

    private static string BuildGpuText(HardwareAdapter gpu)
    {
        // Example output: "Name (Vendor, 8.0 GB VRAM, DX12)". The VRAM part is omitted at zero or
        // below, and the DX12 part when it is unsupported.
        var sb = new StringBuilder(gpu.Name);
        sb.Append($" ({gpu.Vendor}");
        if (gpu.DedicatedVramBytes > 0)
            sb.Append($", {FormatBytes(gpu.DedicatedVramBytes)} VRAM");
        if (gpu.SupportsDx12)
            sb.Append(", DX12");
        sb.Append(')');
        return sb.ToString();
    }

    private static string BuildPowerStateText(HardwareInventory hw)
    {
        // Battery saver is mentioned on both power sources, but only the battery text says GPU
        // acceleration is disabled.
        if (hw.OnAcPower)
        {
            return hw.BatterySaverEnabled
                ? "On AC power (battery saver is on)"
                : "On AC power";
        }

        return hw.BatterySaverEnabled
            ? "On battery (battery saver is on - GPU acceleration disabled)"
            : "On battery";
    }

    internal static string FormatBytes(long bytes)
    {
        // Uses binary units: 17179869184 gives "16.0 GB", 536870912 gives "512 MB", 2048 gives "2
        // KB". Zero or negative values give "0 B".
        const long GB = 1024L * 1024L * 1024L;
        const long MB = 1024L * 1024L;

        if (bytes >= GB)
            return ((double)bytes / GB).ToString("F1", CultureInfo.InvariantCulture) + " GB";
        if (bytes >= MB)
            return ((double)bytes / MB).ToString("F0", CultureInfo.InvariantCulture) + " MB";
        if (bytes > 0)
            return ((double)bytes / 1024).ToString("F0", CultureInfo.InvariantCulture) + " KB";
        return "0 B";
    }
}
