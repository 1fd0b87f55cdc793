/*
 * Chooses and prepares the speech-recognition backend: it picks a model automatically, starts an
 * installed fallback model, and runs a cancellable background analysis that may swap the dictation
 * session's engine for a faster backend. Each background run gets a sequence number and a fresh
 * cancellation source, and its results are applied on the UI dispatcher. A run's results are
 * dropped when a newer run started or the loaded model changed. Engines are built from a path
 * decision, initialized off the UI thread, wrapped in a new dictation session and committed on the
 * dispatcher. It also repairs app-installable components, builds support diagnostics and creates
 * or uploads field-evidence bundles.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Buffers.Binary;
using Lorsabex.App.Windows.Startup;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.App.Windows.Views;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using WpfApplication = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace Lorsabex.App.Windows;

public partial class App : WpfApplication
{
    /// <summary>
    /// Applies the automatic model decision to the view model; it only selects the model and
    /// reports progress, and any download or engine load is left to later steps.
    /// </summary>
    private void ApplyAutomaticModelSelection()
    {
        // Both the model manager and detected hardware are needed to evaluate a decision, so
        // without either the method silently does nothing.
        if (_modelManager == null || _viewModel?.HardwareInfo == null)
        {
            return;
        }

        var decision = _viewModel.EvaluateAutomaticModelSelection();

        if (decision.SelectedModel == null)
        {
            // The first reason from the decision becomes the failure message; an empty reason list
            // falls back to the generic text.
            _viewModel.FailAutoSetup(decision.Reasons.FirstOrDefault() ?? "Automatic model setup could not choose a compatible model.");
            return;
        }

        _viewModel.SelectModelFromAutoSetup(decision.SelectedModel);
        // The progress text differs only by whether the decision requires downloading a trusted
        // model; the progress value 3 is passed in both cases.
        _viewModel.UpdateAutoSetup(
            decision.RequiredAction == ModelSelectionAction.DownloadTrustedModel
                ? "Preparing the recommended transcription setup."
                : "Preparing transcription for this device.",
            progress: 3);

        DebugLog.LogDiagnostic(
            "auto_setup_model_selected",
            $"[AutoSetup] Selected model '{decision.SelectedModel.Id}' with action '{decision.RequiredAction}'.",
            LogSeverity.Info,
            LogCategory.System,
            "AutoSetup",
            properties: new Dictionary<string, object>
            {
                ["modelId"] = decision.SelectedModel.Id,
                ["action"] = decision.RequiredAction.ToString(),
                ["reasons"] = string.Join(" | ", decision.Reasons)
            });
    }

    /// <summary>
    /// Returns null whenever no usable fallback exists, so callers must treat null as "no fallback"
    /// rather than as an error; any exception from reconciling or initializing the engine
    /// propagates.
    /// </summary>
    private async Task<StartupFallbackInitialization?> TryInitializeInstalledStartupFallbackAsync(ModelMetadata failedModel)
    {
        if (_modelManager == null || _viewModel == null)
        {
            return null;
        }

        // Candidates come from the current automatic decision filtered by the manager's
        // availability check; the first one whose Id differs from the failed model, ignoring case,
        // is taken, so a failed "Base" never retries as "base".
        var fallback = AppStartupPolicy
            .BuildInstalledModelFallbackCandidates(_viewModel.EvaluateAutomaticModelSelection(), _modelManager.IsModelAvailable)
            .FirstOrDefault(model => !string.Equals(model.Id, failedModel.Id, StringComparison.OrdinalIgnoreCase));
        if (fallback == null)
        {
            return null;
        }

        var modelPath = _modelManager.GetModelPath(fallback.Id);
        // A model may be stored either as a single file or as a directory, so either existing is
        // accepted.
        if (string.IsNullOrWhiteSpace(modelPath) || (!File.Exists(modelPath) && !Directory.Exists(modelPath)))
        {
            return null;
        }

        DebugLog.LogDiagnostic(
            "startup_installed_model_fallback_selected",
            $"[App] Trying installed cloud-free startup fallback model '{fallback.Id}' after '{failedModel.Id}' was not ready.",
            properties: new Dictionary<string, object>
            {
                ["failedModel"] = failedModel.Id,
                ["fallbackModel"] = fallback.Id,
                ["modelPath"] = modelPath
            });

        // The decision follows the current acceleration policy; reconciling first swaps the live
        // dictation session (if one exists) onto this fallback, and that call returns early when
        // there is no session or view model.
        var decision = DecidePathForCurrentAccelerationPolicy(fallback);
        await TryReconcileEngineBackendAsync(fallback, modelPath, decision, CancellationToken.None);

        // GetModelPath resolved above, so the runtime resolution (same resolver) is present.
        var runtimeResolution = _modelManager.GetModelRuntimeResolution(fallback.Id)!;
        var fallbackModelPath = runtimeResolution.Path;
        // A second, separate engine is created and initialized for the returned result;
        // initialization runs on the thread pool so the caller's thread is not blocked while the
        // model loads.
        var engine = CreateEngineFromDecision(decision, fallback.Id);
        await Task.Run(() => engine.InitializeAsync(fallbackModelPath));

        // The reported backend is resolved from the initialized engine and the decision, so it can
        // differ from the decision's requested backend when the engine fell back.
        return new StartupFallbackInitialization(engine, fallback, runtimeResolution, ResolveActualBackendId(engine, decision));
    }

    /// <summary>
    /// True only when the view model exists, selection mode is Auto, the download policy allows
    /// trusted auto-downloads, and the model has a non-blank download URL; a null view model yields
    /// false because null never equals Auto.
    /// </summary>
    private bool ShouldAutoDownloadSelectedModel(ModelMetadata model)
        => _viewModel?.ModelSelectionMode == ModelSelectionMode.Auto
           && _viewModel.ModelDownloadPolicy == ModelDownloadPolicy.AutoDownloadTrusted
           && !string.IsNullOrWhiteSpace(model.File.Url);

    /// <summary>
    /// Starts a fire-and-forget background run; calling it again cancels the previous run before
    /// the new one begins, so at most one run's token is live at a time.
    /// </summary>
    private void StartAccelerationInitializationInBackground(
        ModelMetadata activeModel,
        string modelPath,
        ModelRuntimeSourceContext? modelSourceContext = null,
        bool policyRefresh = false,
        bool modelChange = false)
    {
        // The previous source is cancelled before being disposed so a run still observing its
        // token sees cancellation; the field is then replaced by a new source whose token this run
        // captures.
        _accelerationInitializationCancellation?.Cancel();
        _accelerationInitializationCancellation?.Dispose();
        _accelerationInitializationCancellation = new CancellationTokenSource();
        var ct = _accelerationInitializationCancellation.Token;
        // Each run gets a strictly increasing id; completion and error handlers compare it against
        // the field's current value so only the newest run may clear the pending flag or apply
        // results.
        var diagnosticRunId = Interlocked.Increment(ref _accelerationDiagnosticRunSequence);
        // The pending flag is set before refreshing the session context so the refreshed context
        // already reflects that analysis is in progress.
        _accelerationAnalysisPending = true;
        RefreshActiveSessionAccelerationContext();
        _dashboardViewModel?.AccelerationViewModel.BeginBackgroundOptimization(diagnosticRunId);

        DebugLog.LogDiagnostic(
            "acceleration_background_init_queued",
            "[App] Queued non-blocking acceleration initialization after CPU dictation readiness.");

        // The token is also passed to Task.Run, so a run cancelled before it is scheduled never
        // starts; the returned task is discarded because all outcomes are logged and handled
        // inside.
        _ = Task.Run(
            async () => await InitializeAccelerationInBackgroundAsync(
                activeModel,
                modelPath,
                modelSourceContext,
                diagnosticRunId,
                ct,
                policyRefresh,
                modelChange),
            ct);
    }

    /// <summary>
    /// Cancels only the token; the source stays in place until the next run replaces it, and the
    /// background method's cancellation handlers perform the clean-up.
    /// </summary>
    private void CancelBackgroundAccelerationOptimization()
    {
        _accelerationInitializationCancellation?.Cancel();
        DebugLog.LogDiagnostic(
            "acceleration_background_init_skipped",
            "[App] User skipped the current background acceleration optimization run.",
            result: "cancelled");
    }

    /// <summary>
    /// Every branch returns an already completed task: the rerun itself is started in the
    /// background and its outcome is reported through the acceleration view model.
    /// </summary>
    private Task RerunAccelerationDiagnosticAsync()
    {
        // CPU-only preference blocks a rerun entirely, since there is no accelerated backend to
        // measure.
        if (_settings?.AccelerationPreference == Lorsabex.Core.Acceleration.AccelerationPreference.CpuOnly)
        {
            _dashboardViewModel?.AccelerationViewModel.SetStatusMessage("CPU-only mode is active. Select Automatic or GPU acceleration to rerun optimization.");
            return Task.CompletedTask;
        }

        var activeModel = _modelManager?.ActiveModel;
        if (activeModel == null)
        {
            _dashboardViewModel?.AccelerationViewModel.SetStatusMessage("Install or select a transcription model before rerunning the acceleration test.");
            return Task.CompletedTask;
        }

        // The manager is known non-null here because the active model came from it; the runtime
        // resolution may still be null, which leaves the path null and hits the next check.
        var runtimeResolution = _modelManager!.GetModelRuntimeResolution(activeModel.Id);
        var modelPath = runtimeResolution?.Path;

        if (string.IsNullOrWhiteSpace(modelPath) || (!File.Exists(modelPath) && !Directory.Exists(modelPath)))
        {
            _dashboardViewModel?.AccelerationViewModel.SetStatusMessage("The selected transcription model is not available locally. Install it before rerunning the acceleration test.");
            return Task.CompletedTask;
        }

        // A rerun passes neither policyRefresh nor modelChange, so a reload only happens when the
        // selected backend differs or is a GPU upgrade.
        StartAccelerationInitializationInBackground(activeModel, modelPath, runtimeResolution?.Context);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Background pipeline: build an orchestrator, run a fast non-blocking initialization,
    /// optionally validate or speed-probe, then on the UI thread decide whether to swap backends,
    /// run the baseline and optimizer, and record the outcome. Every exit path clears the pending
    /// flag only when this run is still the newest.
    /// </summary>
    private async Task InitializeAccelerationInBackgroundAsync(
        ModelMetadata activeModel,
        string modelPath,
        ModelRuntimeSourceContext? modelSourceContext,
        long diagnosticRunId,
        CancellationToken ct,
        bool policyRefresh,
        bool modelChange)
    {
        try
        {
            // The orchestrator is handed to the dashboard on the UI thread before initialization
            // so its progress is visible while the run proceeds.
            var orchestrator = CreateAccelerationOrchestrator(activeModel, modelPath, modelSourceContext);
            await Dispatcher.InvokeAsync(() => _dashboardViewModel?.AccelerationViewModel.SetOrchestrator(orchestrator));
            var preLoadResult = await orchestrator.InitializeAsync(Lorsabex.Core.Acceleration.AccelerationStartupMode.FastNonBlocking, ct);
            // Extra preparation data may replace the startup result; the context refresh after it
            // is marshalled to the dispatcher because it touches UI-bound state.
            preLoadResult = await EnsureAccelerationBackgroundPrepData(preLoadResult, ct, orchestrator);
            await Dispatcher.InvokeAsync(RefreshActiveSessionAccelerationContext);

            // With validation enabled the selected accelerated backend is validated here;
            // otherwise a Whisper speed probe runs, but only when the selection is not already
            // CPU.
            if (_enableAccelerationValidation)
            {
                preLoadResult = await ValidateSelectedAcceleratedBackendAsync(preLoadResult, activeModel, orchestrator, modelPath, ct);
            }
            else if (!string.Equals(preLoadResult.SelectedBackendId, "cpu", StringComparison.OrdinalIgnoreCase))
            {
                await RunWhisperSpeedProbeIfNeededAsync(activeModel, modelPath, ct);
            }

            // Marshal final acceleration analysis back to UI thread before mutating loaded engine state.
            await Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // A newer run has incremented the sequence, so this run's results are
                    // discarded without touching the engine or the pending flag.
                    if (Volatile.Read(ref _accelerationDiagnosticRunSequence) != diagnosticRunId)
                    {
                        DebugLog.LogDiagnostic("acceleration_background_init_stale", "[App] Skipping stale acceleration initialization completion.");
                        return;
                    }

                    var activeSession = _dictationSession;
                    // Results measured for one model must not be applied to another; both the
                    // loaded artifact and the manager's active model must still match this run's
                    // model.
                    if (activeSession == null || !IsCurrentLoadedArtifact(activeModel))
                    {
                        DebugLog.LogDiagnostic("acceleration_background_init_skipped", "[App] Skipping acceleration initialization after model change.");
                        return;
                    }

                    // Example: active "cpu" and a decision for "vulkan" with PreferGpu gives
                    // reloadForSelectedChoice true, selectedBackendId "vulkan" and isUpgrade true.
                    // If the decision names the already active backend, selectedChoice is null and
                    // the id falls back to the runtime-actual, then active, backend id.
                    var reloadForSelectedChoice = preLoadResult.SelectedBackendDecision is { } initialDecision
                        && !string.Equals(_activeBackendId, initialDecision.BackendId, StringComparison.OrdinalIgnoreCase);
                    var selectedChoice = reloadForSelectedChoice
                        ? preLoadResult.SelectedBackendDecision
                        : null;
                    var selectedBackendId = selectedChoice?.BackendId
                        ?? preLoadResult.RuntimeActualBackendId ?? preLoadResult.ActiveBackendId;
                    var isUpgrade = selectedChoice?.PreferGpu == true;

                    // Inside the later branch that requires the active backend to be "cpu", this
                    // reduces to "the startup result did not use a fallback".
                    bool canSelfHeal = !preLoadResult.UsedFallback || !string.Equals(_activeBackendId, "cpu", StringComparison.OrdinalIgnoreCase);

                    // Only apply the newly selected backend when it differs, the user changed policy, or the optimum was upgraded.
                    bool reloaded = false;
                    // Any one of these triggers the apply step; a plain rerun with the same
                    // backend and no upgrade skips straight to recording the result.
                    if (!string.Equals(_activeBackendId, selectedBackendId, StringComparison.OrdinalIgnoreCase)
                        || modelChange
                        || policyRefresh
                        || isUpgrade)
                    {
                        if (selectedChoice != null)
                        {
                            // Loads an engine for the selected backend and swaps it into the dictation session
                            // (the replaced session and engine are disposed there).
                            await TryReconcileEngineBackendAsync(activeModel, modelPath, selectedChoice, ct);
                        }
                        else if (policyRefresh || modelChange)
                        {
                            // If no backend reload is required (e.g. when switching from GPU policy
                            // to CPU policy with the same backend as CPU), explicitly update the
                            // reported runtime diagnostics to match the new user preference.
                            RefreshActiveSessionAccelerationContext();
                        }

                        // Checked after a possible reconcile, so it reflects the backend now
                        // running; only the session config's thread count changes, no model is
                        // loaded.
                        if (_activeBackendId.Equals("cpu", StringComparison.OrdinalIgnoreCase) && canSelfHeal)
                        {
                            // Ensure a healthy fallback by loading the CPU backend with the baseline thread count.
                            LoadCpuModelWithThreadCount(Lorsabex.Core.Asr.CpuInferenceThreadPolicy.BaselineStartupThreadCount);
                            DebugLog.LogDiagnostic("acceleration_init_cpu_baseline",
                                $"[App] Initializing CPU backend with fixed baseline {Lorsabex.Core.Asr.CpuInferenceThreadPolicy.BaselineStartupThreadCount} threads for instantaneous startup and quality verification.");
                        }

                        // Run a fixed CPU baseline for GPU engines before the selected backend takes over.
                        // Skip CPU capture baseline when we are replacing the same CPU session for policy/model refresh.
                        var isSameCpuRuntime = string.Equals(_activeBackendId, "cpu", StringComparison.OrdinalIgnoreCase);
                        // For a GPU or other non-CPU runtime, a CPU baseline is taken first and
                        // the adaptive optimizer then validates the best backend.
                        if (!isSameCpuRuntime)
                        {
                            bool fallbackBeforeSelectedBackendLoad = false;
                            // For whisper-cpp the orchestrator's speed proof supplies the
                            // baseline; other engines get the baseline thread count applied to
                            // their session config instead.
                            if (string.Equals(activeModel.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase))
                            {
                                // The orchestrator's Whisper speed proof measures the CPU baseline against the
                                // selected GPU backend on this model.
                                await Task.Run(() => orchestrator.RunWhisperSpeedProofAsync(modelPath, ct));
                                reloaded = true;
                                fallbackBeforeSelectedBackendLoad = true;
                            }
                            else
                            {
                                LoadCpuModelWithThreadCount(Lorsabex.Core.Asr.CpuInferenceThreadPolicy.BaselineStartupThreadCount);
                                reloaded = true;
                                DebugLog.LogDiagnostic(
                                    "acceleration_no_probe_cpu_baseline",
                                    $"[App] Loaded CPU Whisper baseline before optimizer backend load: engine={activeModel.EngineId}, threads={Lorsabex.Core.Asr.CpuInferenceThreadPolicy.BaselineStartupThreadCount}.");
                            }

                            // Keep the CPU instance active but WARM (model stays loaded in memory)
                            // so the optimizer can run a true transparent A/B baseline comparison.
                            await Dispatcher.InvokeAsync(() =>
                            {
                                if (_dashboardViewModel?.AccelerationViewModel != null)
                                {
                                    _dashboardViewModel.AccelerationViewModel.SetStatusMessage("Optimizing transcription performance...");
                                }
                            });

                            // Run the adaptive optimizer to find the true optimum backend and thread count
                            var validationResult = await ValidateSelectedAcceleratedBackendAsync(preLoadResult, activeModel, orchestrator, modelPath, ct);

                            // Double-check cancellation right before returning or replacing engine instances
                            ct.ThrowIfCancellationRequested();

                            // The optimizer may run long, so the session and model are re-checked;
                            // a change during the run discards the result rather than swapping an
                            // engine for a stale model.
                            var freshActiveSession = _dictationSession;
                            if (freshActiveSession == null || !IsCurrentLoadedArtifact(activeModel))
                            {
                                DebugLog.LogDiagnostic("acceleration_background_init_stale", "[App] Discarding completed background optimization because the model or engine changed during execution.");
                                return;
                            }

                            // A swap happens only when the validated active backend differs from
                            // the current one and the validation carries a decision to apply.
                            bool engineReplaced = !string.Equals(_activeBackendId, validationResult.ActiveBackendId, StringComparison.OrdinalIgnoreCase);

                            if (engineReplaced && validationResult.SelectedBackendDecision is { } validatedDecision)
                            {
                                // Swaps the validated backend's engine into the session and sets _activeBackendId.
                                await TryReconcileEngineBackendAsync(activeModel, modelPath, validatedDecision, ct);
                            }
                        }

                        // Optimization was applied successfully (or switched to CPU), so stop animations
                        _accelerationAnalysisPending = false;
                    }

                    // The startup result is stored and the dashboard is loaded before the live
                    // runtime is read, so the final backend id comes from the running engine
                    // rather than from any decision.
                    RecordAccelerationDiagnosticCompletion(preLoadResult, diagnosticRunId);
                    _dashboardViewModel?.AccelerationViewModel.LoadState(preLoadResult, _activeBackendId);
                    var finalRuntimeState = CaptureLiveAccelerationRuntimeState();
                    _activeBackendId = finalRuntimeState.ActualBackendId;
                    RefreshActiveSessionAccelerationContext();
                    DebugLog.LogDiagnostic(
                        "acceleration_background_init_completed",
                        $"[App] Background acceleration completed. Active backend: {_activeBackendId}, Reloaded: {reloaded}");

                    // Field-evidence collection is signalled only after a successful completion on
                    // the newest run, with this run's orchestrator, model and hardware inventory.
                    SignalAutomaticAccelerationFieldEvidenceReady(
                        orchestrator,
                        activeModel,
                        modelPath,
                        modelSourceContext!,
                        _lastHardwareInventory);
                }
                catch (OperationCanceledException)
                {
                    DebugLog.LogDiagnostic("acceleration_background_init_cancelled", "[App] Background acceleration initialization was cancelled.");
                    // A cancelled older run must not clear the flag that a newer run set.
                    if (Volatile.Read(ref _accelerationDiagnosticRunSequence) == diagnosticRunId)
                    {
                        _accelerationAnalysisPending = false;
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.LogDiagnostic(
                        "acceleration_background_init_failed",
                        $"[App] Background acceleration initialization failed: {ex.GetType().Name}",
                        LogSeverity.Error);
                    // Failures are recorded for the dashboard with the run id, which ends the
                    // optimization banner while CPU transcription continues.
                    if (Volatile.Read(ref _accelerationDiagnosticRunSequence) == diagnosticRunId)
                    {
                        _accelerationAnalysisPending = false;
                    }
                    RecordAccelerationDiagnosticFailure(ex, diagnosticRunId);
                }
            });
        }
        catch (OperationCanceledException)
        {
            DebugLog.LogDiagnostic("acceleration_background_init_cancelled", "[App] Background acceleration initialization was cancelled (pre-dispatch).");
            if (Volatile.Read(ref _accelerationDiagnosticRunSequence) == diagnosticRunId)
            {
                _accelerationAnalysisPending = false;
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogDiagnostic(
                "acceleration_background_init_failed_pre_dispatch",
                $"[App] Background acceleration initialization failed before dispatch: {ex.GetType().Name}",
                LogSeverity.Error);
            if (Volatile.Read(ref _accelerationDiagnosticRunSequence) == diagnosticRunId)
            {
                _accelerationAnalysisPending = false;
            }
            // This handler may run off the UI thread, so the failure is posted to the dispatcher
            // rather than written to view models directly.
            _ = Dispatcher.InvokeAsync(() => RecordAccelerationDiagnosticFailure(ex, diagnosticRunId));
        }
    }

    /// <summary>
    /// Repairs App-managed acceleration components before backend validation starts.
    ///
    /// This is intentionally limited to the digest-pinned Lorsabex component profile. It
    /// must never contact an external maintainer service, repair an unrelated runtime, or
    /// call the MSIX-owned packaged runtime helper. A failed repair is downgraded to
    /// CPU-only so a failure-capable GPU machine cannot bypass its confirmed policy.
    /// </summary>
    private async Task<Lorsabex.Core.Acceleration.AccelerationStartupResult>
        RepairAppManagedAccelerationComponentsIfNeededAsync(
            Lorsabex.Core.Acceleration.IAccelerationOrchestrator orchestrator,
            Lorsabex.Core.Acceleration.AccelerationStartupResult result,
            CancellationToken ct)
    {
        // No repair is attempted when nothing repairable failed or hardware inventory is unknown;
        // the result is returned unchanged, with an error logged when CPU was the selected or
        // active backend.
        if (!ShouldRepairAfterStartupFailure(result)
            || _lastHardwareInventory is null)
        {
            bool cpuBlocked = string.Equals(result.SelectedBackendId, "cpu", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result.ActiveBackendId, "cpu", StringComparison.OrdinalIgnoreCase);
            if (cpuBlocked)
            {
                DebugLog.LogDiagnostic(
                    "acceleration_backend_failed_cpu_blocked",
                    "[App] CPU-only solution failed due to library/process issues.",
                    LogSeverity.Error);
            }

            return result;
        }

        try
        {
            DebugLog.LogDiagnostic(
                "acceleration_component_repair_started",
                "[App] Attempting one-time startup repair of digest-pinned App-managed acceleration components.",
                LogSeverity.Warning);

            // The orchestrator repairs (downloads, verifies and validates) the App-installable
            // component of each capability that failed.
            var repairs = new List<Lorsabex.Core.Acceleration.AccelerationRepairResult>();
            // Repairs run one capability at a time in order; a cancellation during any repair
            // propagates through the rethrow below.
            foreach (var capability in result.Capabilities.Where(IsRepairableAppComponent))
            {
                repairs.Add(await orchestrator.RepairAsync(capability.CapabilityId, null, ct).ConfigureAwait(false));
            }

            // A single successful repair is enough to refresh the runtime inventory and re-run the
            // orchestrator's fast initialization once; its result replaces the original.
            if (repairs.Any(repair => repair.Succeeded))
            {
                var repairedRuntime =
                    new Lorsabex.Platform.Windows.Acceleration.WindowsRuntimeInventoryService()
                        .GetInventory();
                // With ConfigureAwait(false) this assignment may run on a thread-pool thread.
                _lastRuntimeInventory = repairedRuntime;

                var repairedResult = await orchestrator
                    .InitializeAsync(Lorsabex.Core.Acceleration.AccelerationStartupMode.FastNonBlocking, ct)
                    .ConfigureAwait(false);

                DebugLog.LogDiagnostic(
                    "acceleration_component_repair_completed",
                    "[App] Startup repair validated a pinned component update; retrying acceleration preparation once.",
                    properties: new Dictionary<string, object>
                    {
                        ["componentIds"] = repairs
                            .Where(repair => repair.Succeeded)
                            .Select(repair => repair.ComponentId ?? repair.CapabilityId)
                            .ToArray()
                    });

                // The retried result is returned as is, even if it again reports a fallback; no
                // second repair round happens.
                return repairedResult;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Non-cancellation failures are only logged as a warning; the method falls through to
            // return the original result.
            DebugLog.LogDiagnostic(
                "acceleration_component_repair_preflight_failed",
                $"[App] Startup component repair preflight stopped before download: {exception.GetType().Name}",
                LogSeverity.Warning);
        }

        DebugLog.LogDiagnostic(
            "acceleration_backend_failed_cpu_blocked",
            "[App] CPU-only solution failed due to library/process issues.",
            LogSeverity.Error);
        return result;
    }


    /// <summary>
    /// Runs the Whisper CPU-versus-GPU speed benchmark at most once per app version, hardware and
    /// runtime combination; every failure, including cancellation, is logged and swallowed so the
    /// background run continues.
    /// </summary>
    private async Task RunWhisperSpeedProbeIfNeededAsync(
        ModelMetadata activeModel,
        string modelPath,
        CancellationToken ct)
    {
        if (!string.Equals(activeModel.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Cached inventories from earlier analysis are preferred; fresh inventory is taken
            // only when none was recorded yet.
            var hardware = _lastHardwareInventory
                ?? new Lorsabex.Platform.Windows.Acceleration.WindowsHardwareInventoryService().GetInventory();
            var runtime = _lastRuntimeInventory
                ?? new Lorsabex.Platform.Windows.Acceleration.WindowsRuntimeInventoryService().GetInventory();
            var appVersion = NormalizeVersion(GetApplicationVersion()).ToString();
            // The key combines app version, hardware and runtime, so changing any of them (for
            // example a driver update visible in the runtime inventory) misses the cache and
            // triggers a new measurement.
            var cacheKey = Lorsabex.Core.Acceleration.ValidationCacheKey.Build(appVersion, hardware, runtime, null);
            var speedStore = new Lorsabex.Platform.Windows.Acceleration.JsonWhisperBackendSpeedStore();

            if (await speedStore.GetCachedResultAsync(activeModel.Id, cacheKey, ct).ConfigureAwait(false) != null)
            {
                return;
            }

            // When CUDA is the preferred startup candidate the CPU-versus-Vulkan proof does not
            // apply and is skipped.
            if (Lorsabex.Platform.Windows.Acceleration.WindowsWhisperBackendSpeedBenchmarkService
                .IsCudaStartupCandidate(hardware, runtime))
            {
                DebugLog.LogDiagnostic(
                    "whisper_backend_speed_probe_skipped",
                    "[App] Whisper CPU-vs-Vulkan speed proof skipped because CUDA is the preferred startup candidate.",
                    LogSeverity.Info,
                    LogCategory.System,
                    "WhisperSpeedProbe",
                    "not-applicable");
                return;
            }

            // The status text is set on the UI thread; it mentions optimization only when a system
            // Vulkan runtime is present, otherwise only a CPU baseline is measured.
            await Dispatcher.InvokeAsync(() =>
            {
                if (_dashboardViewModel?.AccelerationViewModel != null)
                {
                    _dashboardViewModel.AccelerationViewModel.SetStatusMessage(
                        runtime.SystemVulkanPresent
                            ? "Optimizing transcription performance for this device..."
                            : "Measuring CPU transcription baseline for this device...");
                }
            });

            var service = new Lorsabex.Platform.Windows.Acceleration.WindowsWhisperBackendSpeedBenchmarkService(
                speedStore,
                appVersion);
            await service.RunIfNeededAsync(
                activeModel,
                modelPath,
                hardware,
                runtime,
                ct: ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            DebugLog.LogDiagnostic(
                "automatic_acceleration_field_evidence_cancelled",
                "[App] Automatic acceleration field evidence campaign was cancelled before upload completed.",
                result: "cancelled");
        }
        catch (Exception ex)
        {
            DebugLog.LogDiagnostic(
                "whisper_backend_speed_probe_failed",
                $"[App] Whisper backend speed probe skipped after failure: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Warning,
                LogCategory.System,
                "WhisperSpeedProbe",
                "failure");
        }
    }

    /// <summary>
    /// Runs the acceleration benchmark to make an informed selection for the selected model/hardware.
    /// </summary>
    private async Task<Lorsabex.Core.Acceleration.AccelerationStartupResult> ValidateSelectedWhisperAccelerationAsync(
        Lorsabex.Core.Acceleration.IAccelerationOrchestrator orchestrator,
        Lorsabex.Core.Acceleration.AccelerationStartupResult result,
        ModelMetadata activeModel,
        string modelPath,
        CancellationToken ct)
    {
        // Hardware and runtime may be null here; they are used only for log properties, with
        // defaults when missing.
        var hardware = _lastHardwareInventory;
        var runtime = _lastRuntimeInventory;

        // Only whisper-cpp models are benchmarked; other engines get the input result back
        // unchanged.
        if (!string.Equals(activeModel.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        DebugLog.LogDiagnostic(
            "backend_recommendation_benchmark",
            "[App] Running Backend Recommendation benchmark",
            properties: new Dictionary<string, object>
            {
                ["hardwareLabel"] = hardware?.CpuName ?? "Unknown CPU (Vulkan/DXGI Metrics)",
                ["gpuPresent"] = runtime?.SystemVulkanPresent ?? false
            });

        // The snapshot carries the backend selection and the Whisper speed proof used for logging
        // and the returned result.
        var diagnostics = await orchestrator.BuildDiagnosticsSnapshotAsync(ct).ConfigureAwait(false);

        DebugLog.LogDiagnostic(
            "backend_recommendation_completed",
            "[App] Backend Recommendation benchmark completed",
            properties: new Dictionary<string, object>
            {
                ["selectedBackend"] = result.RuntimeActualBackendId ?? "unknown",
                ["benchmarkComplete"] = diagnostics.WhisperSpeedProof?.MeasuredAt != null
            });

        DebugLog.LogDiagnostic(
            result.UsedFallback ? "backend_recommendation_fallback" : "backend_recommendation_selected",
            result.UsedFallback
                ? "[App] Backend Recommendation selected a fallback backend"
                : "backend_recommendation_applied Backend Recommendation applied directly",
            properties: new Dictionary<string, object>
            {
                ["selectedBackend"] = result.RuntimeActualBackendId ?? "unknown",
                // The Whisper speed proof times the selected (Vulkan) backend against the CPU baseline.
                ["performanceGainPercent"] = diagnostics.WhisperSpeedProof is not { VulkanTotalMs: { } selectedMs, CpuTotalMs: { } baselineMs }
                        ? 0
                        : ((double)(selectedMs - baselineMs) /
                            Math.Max(1.0, baselineMs)) * 100.0
            });

        // Only the backend-selection fields and evidence come from the snapshot; every other field
        // of the input result is kept.
        return result with
        {
            SelectedBackendId = diagnostics.SelectedBackendId,
            RuntimeActualBackendId = diagnostics.RuntimeActualBackendId,
            ActiveBackendId = diagnostics.ActiveBackendId,
            UsedFallback = diagnostics.UsedFallback,
            SelectionEvidence = diagnostics.SelectionEvidence
        };
    }

    /// <summary>
    /// Builds but does not initialize an engine; callers must call InitializeAsync with a model
    /// path before use.
    /// </summary>
    private Lorsabex.Core.Asr.IAsrEngine CreateEngineFromDecision(TranscriptionPathDecision decision, string modelId)
    {
        // Reasons and fallbacks are joined only for the log line, with fixed text when a list is
        // empty.
        var reasoning = decision.Reasons.Count > 0 ? string.Join(" | ", decision.Reasons) : "No additional reasoning.";
        var fallbacks = decision.FallbackBackendIds.Count > 0 ? string.Join(" -> ", decision.FallbackBackendIds) : "none";
        TranscriptionBackendDiagnostics.LogSelected(decision, modelId);
        DebugLog.Log($"[App] Path decision: engine={decision.EngineId}, backend={decision.BackendId}, preferGpu={decision.PreferGpu}, " +
                     $"fallbacks={fallbacks}, reasons={reasoning}");

        // Any engine id other than the two named ones, including an unknown one, produces a
        // Whisper engine.
        IAsrEngine engine = decision.EngineId switch
        {
            "gemma-transformers" => new GemmaTransformersEngine(
                decision.BackendId,
                decision.FallbackBackendIds.Contains("cpu"),
                runtimeRequirements: _modelManager?.AvailableModels
                    .FirstOrDefault(model => model.Id == modelId)?.RuntimeAvailability?.Gemma),
            "sherpa-onnx" => new SherpaOnnxEngine(new AsrEngineRuntimeOptions
            {
                BackendId = decision.BackendId,
                AllowFallback = decision.FallbackBackendIds.Count > 0,
                CpuThreadCount = CpuInferenceThreadPolicy.GetRecommendedThreadCount(),
                BackendFailureRecorder = RecordBackendFailure
            }),
            _ => new WhisperCppEngine(decision.PreferGpu, decision.BackendId, decision.GpuDeviceId)
        };
        return engine;
    }

    /// <summary>
    /// Without a view model or a live dictation session there is nothing to swap into, so the
    /// method returns without creating an engine.
    /// </summary>
    private async Task TryReconcileEngineBackendAsync(ModelMetadata activeModel, string modelPath, TranscriptionPathDecision decision, CancellationToken ct)
    {
        if (_viewModel is null)
        {
            return;
        }

        // The loaded engine lives in the dictation session: applying the decision loads an engine for its
        // backend and swaps it into a new session (the replaced session and its engine are disposed).
        if (_dictationSession is null)
        {
            return;
        }

        // Waiting first ensures no dictation is in progress while the engine is replaced.
        await WaitForInactiveSessionBeforeEngineSwapAsync("backend reconcile", ct);
        var engine = CreateEngineFromDecision(decision, activeModel.Id);
        var initStopwatch = Stopwatch.StartNew();
        string actualBackendId;
        Lorsabex.Core.Dictation.DictationSession newSession;
        try
        {
            // The stopwatch covers only engine initialization; its elapsed time is passed to the
            // new session.
            await Task.Run(() => engine.InitializeAsync(modelPath, ct), ct);
            initStopwatch.Stop();
            actualBackendId = ResolveActualBackendId(engine, decision);
            // The same view model instance fills two parameters of the session factory.
            newSession = CreateDictationSession(
                engine,
                _viewModel,
                _outputRouter,
                _viewModel,
                _metricsRecorder,
                CreateAudioCaptureService(),
                _historyService,
                _telemetryService,
                _incidentLifecycleManager,
                _settings,
                new AsrSessionConfig
                {
                    EngineId = engine.EngineId,
                    ModelName = activeModel.DisplayName,
                    Language = ResolveSessionLanguage(activeModel, engine.EngineId),
                    DictionaryLanguageCode = ResolveDictionaryLanguage(activeModel)
                },
                activeModel,
                actualBackendId,
                initStopwatch.ElapsedMilliseconds);
        }
        catch
        {
            // If initialization or session creation fails, the new engine is disposed and the
            // exception propagates; the existing session stays in use.
            engine.Dispose();
            throw;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            // The view model is attached to the new session before the commit so the UI follows
            // the replacement session from the start.
            _viewModel.AttachToDictationSession(newSession);
            // The nested scopes carry the new engine, the old and new sessions and the reconcile
            // inputs into one commit that runs on the UI thread.
            new EngineInitializationScope
            {
                newEngine = engine,
                actualBackendId = actualBackendId,
                initStopwatch = initStopwatch,
                oldSession = _dictationSession,
                replacement = new EngineReplacementScope
                {
                    replacementSession = newSession,
                    reconcile = new BackendReconcileScope
                    {
                        app = this,
                        decision = decision,
                        modelPath = modelPath,
                        ct = ct,
                        activeModel = activeModel
                    }
                }
            }.CommitReplacement();
        });
    }

    /// <summary>
    /// True only when the model matches both the artifact loaded into the engine and the manager's
    /// active model.
    /// </summary>
    private bool IsCurrentLoadedArtifact(ModelMetadata model)
        => ModelArtifactIdentity.IsSame(_loadedModelArtifact, model)
           && ModelArtifactIdentity.IsSame(_modelManager?.ActiveModel, model);

    /// <summary>
    /// Returns null when no model is active; otherwise a formatted JSON report whose backend fields
    /// reflect the engine actually running.
    /// </summary>
    private async Task<string?> BuildAccelerationDiagnosticsForSupportAsync()
    {
        var activeModel = _modelManager?.ActiveModel;
        if (activeModel == null)
        {
            return null;
        }
        // The orchestrator is created without a model path or source context, so this snapshot
        // describes the model by metadata only.
        var diagnostics = await CreateAccelerationOrchestrator(activeModel).BuildDiagnosticsSnapshotAsync();
        var liveState = CaptureLiveAccelerationRuntimeState();
        // Example: selected "vulkan" while the live engine runs "cpu" marks UsedFallback true, but
        // only when no analysis is pending; during a pending analysis the snapshot's own flag is
        // kept.
        diagnostics = diagnostics with
        {
            RuntimeActualBackendId = liveState.ActualBackendId,
            ActiveBackendId = liveState.ActualBackendId,
            RuntimeDetails = liveState.RuntimeDetails,
            UsedFallback = diagnostics.UsedFallback
                || (!_accelerationAnalysisPending
                    && !string.Equals(
                        diagnostics.SelectedBackendId,
                        liveState.ActualBackendId,
                        StringComparison.OrdinalIgnoreCase))
        };
        return Lorsabex.Core.Acceleration.AccelerationDiagnosticsJsonFormatter.Format(diagnostics);
    }

    /// <summary>
    /// The Platform acceleration orchestrator for one model: hardware and runtime inventory, the
    /// App-installable component catalog, backend validation and the persisted backend failures
    /// (the same store <see cref="RecordBackendFailure"/> writes).
    /// </summary>
    private Lorsabex.Core.Acceleration.IAccelerationOrchestrator CreateAccelerationOrchestrator(
        ModelMetadata activeModel,
        string? modelPath = null,
        ModelRuntimeSourceContext? modelSourceContext = null)
    {
        // The app version is normalized before use so it matches the form used for validation
        // cache keys elsewhere.
        var appVersion = NormalizeVersion(GetApplicationVersion()).ToString();
        // Every call builds new inventory, catalog and store instances; only the failure store's
        // folder under local application data is shared between orchestrators.
        return new Lorsabex.Platform.Windows.Acceleration.WindowsAccelerationOrchestrator(
            hardwareInventoryService: new Lorsabex.Platform.Windows.Acceleration.WindowsHardwareInventoryService(),
            runtimeInventoryService: new Lorsabex.Platform.Windows.Acceleration.WindowsRuntimeInventoryService(),
            componentCatalog: new Lorsabex.Platform.Windows.Acceleration.StaticAccelerationComponentCatalog(),
            failureStore: new Lorsabex.Platform.Windows.Acceleration.JsonBackendFailureStore(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Lorsabex",
                    "BackendFailures")),
            activeModel: activeModel,
            activeModelPath: modelPath,
            modelSourceContext: modelSourceContext,
            featureFlags: new LocalAccelerationFeatureFlagProvider().GetFlags(),
            accelerationPolicy: _accelerationPolicy,
            accelerationPolicyProvenance: _accelerationPolicyProvenance,
            startupPreference: _settings?.AccelerationPreference ?? Lorsabex.Core.Acceleration.AccelerationPreference.Automatic,
            appVersion: appVersion);
    }

    /// <summary>Startup fell back or failed while a capability's App-installable component can be repaired.</summary>
    private static bool ShouldRepairAfterStartupFailure(Lorsabex.Core.Acceleration.AccelerationStartupResult result)
        => (result.UsedFallback || result.FailureReasons.Count > 0)
           && result.Capabilities.Any(IsRepairableAppComponent);

    /// <summary>
    /// A capability qualifies only when the app can install it without admin rights or a restart
    /// and it is either missing or failed validation.
    /// </summary>
    private static bool IsRepairableAppComponent(Lorsabex.Core.Acceleration.AccelerationCapability capability)
        => capability.CanInstallFromApp
           && !capability.RequiresAdmin
           && !capability.RequiresRestart
           && capability.Status is Lorsabex.Core.Acceleration.AccelerationStatus.MissingAppComponent
               or Lorsabex.Core.Acceleration.AccelerationStatus.FailedValidation;

    /// <summary>
    /// Runs the loaded engine with a fixed thread count: engines take their thread count from the
    /// dictation session's config.
    /// </summary>
    private void LoadCpuModelWithThreadCount(int threadCount)
    {
        // Without a session the request is ignored; the new thread count takes effect through the
        // session config rather than through a reload.
        if (_dictationSession == null)
        {
            return;
        }

        _dictationSession.UpdateSessionConfig(_dictationSession.GetSessionConfigSnapshot() with { ThreadCount = threadCount });
    }

    /// <summary>Keeps the finished acceleration analysis for the dashboard and diagnostics and ends the optimization banner.</summary>
    private void RecordAccelerationDiagnosticCompletion(Lorsabex.Core.Acceleration.AccelerationStartupResult result, long diagnosticRunId)
    {
        // Inventories from the result replace the stored ones only when present, so a result
        // without inventory keeps the earlier values; capabilities are always replaced.
        _lastAccelerationStartupResult = result;
        _lastHardwareInventory = result.Hardware ?? _lastHardwareInventory;
        _lastRuntimeInventory = result.Runtime ?? _lastRuntimeInventory;
        _lastCapabilities = result.Capabilities;
        _dashboardViewModel?.AccelerationViewModel.CompleteBackgroundOptimization(diagnosticRunId);
    }

    /// <summary>Ends the optimization banner of a failed acceleration analysis; CPU transcription stays as it is.</summary>
    private void RecordAccelerationDiagnosticFailure(Exception exception, long diagnosticRunId)
    {
        // Passing the run id lets the view model end the banner belonging to this run.
        _dashboardViewModel?.AccelerationViewModel.CompleteBackgroundOptimization(diagnosticRunId);
        _dashboardViewModel?.AccelerationViewModel.SetStatusMessage(
            $"Acceleration analysis failed ({exception.GetType().Name}). CPU transcription remains available.");
    }

    /// <summary>
    /// Creates a field-evidence bundle on the user's desktop and uploads it only when upload
    /// consent was given; throws InvalidOperationException when no model is active.
    /// </summary>
    private async Task<AccelerationFieldEvidenceExportResult> CreateAccelerationFieldEvidenceAsync(
        Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile profile,
        bool advancedConsentAccepted,
        bool uploadConsentAccepted,
        CancellationToken cancellationToken)
    {
        var activeModel = _modelManager?.ActiveModel
            ?? throw new InvalidOperationException("An active local transcription model is required.");
        // The runtime resolution may be null, in which case the bundle is built with a null model
        // path and context.
        var runtimeResolution = _modelManager.GetModelRuntimeResolution(activeModel.Id);
        var modelPath = runtimeResolution?.Path;
        var orchestrator = CreateAccelerationOrchestrator(activeModel, modelPath, runtimeResolution?.Context);
        var service = new AccelerationFieldEvidenceService();
        var outputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        var bundlePath = await service.CreateAsync(
            new AccelerationFieldTestRequest
            {
                Profile = profile,
                ConsentAcceptedAtUtc = DateTimeOffset.UtcNow,
                AdvancedConsentAccepted = advancedConsentAccepted,
                OutputDirectory = outputDirectory,
                UploadMode = uploadConsentAccepted ? "manual-diagnostics-upload" : "manual-export"
            },
            orchestrator,
            activeModel,
            modelPath,
            _activeBackendId,
            DebugLog.GetRecentLogs(),
            cancellationToken,
            modelSourceContext: runtimeResolution?.Context,
            liveRuntimeStateProvider: CaptureLiveAccelerationRuntimeState);

        // Without upload consent the bundle stays on disk and the result reports no upload.
        if (!uploadConsentAccepted)
        {
            return new AccelerationFieldEvidenceExportResult(bundlePath, false, false, null, null);
        }

        var upload = await new AccelerationFieldEvidenceUploader().UploadAsync(bundlePath, cancellationToken);
        return new AccelerationFieldEvidenceExportResult(
            bundlePath,
            UploadRequested: true,
            upload.Uploaded,
            upload.SubmissionId,
            upload.UploadError);
    }

    /// <summary>
    /// Runs the one-time automatic field-evidence campaign: check eligibility, generate a bundle in
    /// a private temporary folder, upload it and record the campaign as done. The bundle is always
    /// deleted afterwards, so a failed upload regenerates a fresh bundle on a later run.
    /// </summary>
    private async Task UploadAutomaticAccelerationFieldEvidenceOnceAsync(
        Lorsabex.Core.Acceleration.IAccelerationOrchestrator orchestrator,
        ModelMetadata activeModel,
        string modelPath,
        ModelRuntimeSourceContext? modelSourceContext,
        Lorsabex.Core.Acceleration.HardwareInventory? hardware,
        CancellationToken cancellationToken)
    {
        var currentCampaignId = AccelerationFieldEvidenceService.CurrentFieldTestId;
        var eligibility = AppStartupPolicy.EvaluateAutomaticAccelerationFieldEvidenceEligibility(
            _settings,
            currentCampaignId,
            true);
        TrackAutomaticFieldEvidenceLifecycle(
            stage: "eligibility",
            result: eligibility.Eligible ? "eligible" : "blocked",
            reason: eligibility.Reason,
            collectionProfile: "not-selected",
            hasPendingBundle: false);
        // Ineligible runs stop here, before any bundle is created or upload is attempted.
        if (!eligibility.Eligible)
        {
            // Preserve the existing product decision: blocked automatic uploads do not
            // create optional field-evidence bundles or consume upload quota.
            return;
        }

        // The flag moves from 0 to 1 atomically; a second caller sees 1, records a deferral and
        // returns without generating anything. The finally block resets it to 0.
        if (Interlocked.CompareExchange(
                ref _automaticAccelerationFieldEvidenceUploadInProgress,
                1,
                0) != 0)
        {
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "eligibility",
                result: "deferred",
                reason: "in-progress",
                collectionProfile: "not-selected",
                hasPendingBundle: false);
            return;
        }

        string? bundlePath = null;
        string profileName = "not-selected";
        var generationStopwatch = Stopwatch.StartNew();

        try
        {
            var tempRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lorsabex",
                "FieldDiagnostics",
                "AutomaticUploads");
            var service = new AccelerationFieldEvidenceService();
            // Missing hardware information is treated as not on AC power and battery saver
            // enabled.
            var profile = AppStartupPolicy.ResolveAutomaticAccelerationFieldTestProfile(
                activeModel.EngineId,
                File.Exists(modelPath),
                hardware?.OnAcPower ?? false,
                hardware?.BatterySaverEnabled ?? true);
            // Any profile other than the comparative benchmark is labelled as safe validation in
            // lifecycle telemetry.
            profileName = profile == Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile.ComparativeBenchmark
                ? "comparative-benchmark"
                : "safe-validation";

            // Generate a normal evidence bundle inside a private temporary directory.
            // No persistent export is created unless transmission is permitted.
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "generation",
                result: "started",
                reason: "none",
                collectionProfile: profileName,
                hasPendingBundle: false);
            DebugLog.LogDiagnostic(
                "automatic_acceleration_field_evidence_started",
                $"[App] Starting one-time automatic acceleration field evidence campaign with profile {profile}.",
                properties: new Dictionary<string, object>
                {
                    ["campaignId"] = currentCampaignId,
                    ["profile"] = profile.ToString(),
                    ["onAcPower"] = hardware?.OnAcPower,
                    ["batterySaverEnabled"] = hardware?.BatterySaverEnabled,
                    ["modelPathAvailable"] = File.Exists(modelPath)
                });
            // The bundle is written under the temporary root and tagged with the current campaign
            // id; the advanced consent flag is always false for automatic runs.
            bundlePath = await service.CreateAsync(
                new AccelerationFieldTestRequest
                {
                    Profile = profile,
                    ConsentAcceptedAtUtc = DateTimeOffset.UtcNow,
                    AdvancedConsentAccepted = false,
                    OutputDirectory = tempRoot,
                    UploadMode = "automatic-first-acceleration-validation",
                    FieldTestId = currentCampaignId
                },
                orchestrator,
                activeModel,
                modelPath,
                _activeBackendId,
                DebugLog.GetRecentLogs(),
                cancellationToken,
                modelSourceContext: modelSourceContext,
                liveRuntimeStateProvider: CaptureLiveAccelerationRuntimeState).ConfigureAwait(false);
            generationStopwatch.Stop();
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "generation",
                result: "succeeded",
                reason: "none",
                collectionProfile: profileName,
                hasPendingBundle: true,
                elapsed: generationStopwatch.Elapsed);

            // Automatic acceleration uploads require an additional session handshake.
            // Generation is intentionally treated as a separate terminal state above.
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "session_request",
                result: "started",
                reason: "none",
                collectionProfile: profileName,
                hasPendingBundle: true);
            var upload = await new AccelerationFieldEvidenceUploader()
                .UploadAsync(bundlePath, cancellationToken)
                .ConfigureAwait(false);
            // A failed upload is recorded with the uploader's own stage and category when
            // provided; returning here skips saving the campaign id, so a later run tries again.
            if (!upload.Uploaded)
            {
                TrackAutomaticFieldEvidenceLifecycle(
                    stage: upload.FailureStage ?? "session_request",
                    result: "failed",
                    reason: upload.FailureCategory ?? "upload-error",
                    collectionProfile: profileName,
                    hasPendingBundle: true,
                    httpStatusClass: upload.HttpStatusClass);
                DebugLog.LogDiagnostic(
                    "automatic_acceleration_field_evidence_upload_deferred",
                    $"[App] Automatic acceleration field evidence upload will retry on a later run: {upload.UploadError}",
                    LogSeverity.Warning,
                    LogCategory.System,
                    "App",
                    "deferred",
                    "PERSIST-TELEMETRY-002");
                return;
            }

            TrackAutomaticFieldEvidenceLifecycle(
                stage: "session_request",
                result: "succeeded",
                reason: "none",
                collectionProfile: profileName,
                hasPendingBundle: true,
                httpStatusClass: "2xx");
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "bundle_upload",
                result: "succeeded",
                reason: "none",
                collectionProfile: profileName,
                hasPendingBundle: true,
                httpStatusClass: "2xx");
            // Persist the one-shot campaign id only after success; updated settings are
            // saved here so an interruption never silently consumes a future campaign.
            if (_settings != null)
            {
                // Writing the campaign id marks this campaign as completed, which the eligibility
                // check reads on later runs.
                _settings.AutomaticAccelerationFieldEvidenceCampaignId = currentCampaignId;
                new AppSettingsStore().Save(_settings);
            }
            DebugLog.LogDiagnostic(
                "automatic_acceleration_field_evidence_uploaded",
                $"[App] Uploaded the one-time automatic acceleration field evidence package with profile {profile}. submissionId={upload.SubmissionId}.",
                result: "success");
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "completion",
                result: "succeeded",
                reason: "none",
                collectionProfile: profileName,
                hasPendingBundle: false);
        }
        catch (OperationCanceledException)
        {
            // The stage shows whether cancellation hit before or after a bundle existed; the
            // exception is rethrown to the caller after tracking.
            TrackAutomaticFieldEvidenceLifecycle(
                stage: bundlePath == null ? "generation" : "bundle_upload",
                result: "cancelled",
                reason: "cancelled",
                collectionProfile: profileName,
                hasPendingBundle: bundlePath != null);
            throw;
        }
        catch (Exception ex)
        {
            // Rejections raised as InvalidDataException are reported separately from other
            // generation errors; neither is rethrown.
            var category = ex is InvalidDataException ? "local-validation-rejected" : "generation-error";
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "generation",
                result: "failed",
                reason: category,
                collectionProfile: profileName,
                hasPendingBundle: bundlePath != null,
                elapsed: generationStopwatch.Elapsed);
            DebugLog.LogDiagnostic(
                "automatic_acceleration_field_evidence_upload_failed",
                $"[App] Automatic acceleration field evidence upload failed and will retry later: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Warning,
                LogCategory.System,
                "App",
                "failure",
                "PERSIST-TELEMETRY-002");
        }
        finally
        {
            // Deletion runs on every path, including success, failure and cancellation.
            if (!string.IsNullOrWhiteSpace(bundlePath) && File.Exists(bundlePath))
            {
                try
                {
                    File.Delete(bundlePath);
                }
                catch
                {
                    // Temporary bundle cleanup is best-effort and never changes upload outcome.
                }
            }

            // Released last so a new campaign run cannot start while this one still cleans up.
            Interlocked.Exchange(ref _automaticAccelerationFieldEvidenceUploadInProgress, 0);
        }
    }

    /// <summary>
    /// Records the campaign's startup eligibility in telemetry; for an already completed campaign
    /// it emits at most once per campaign and persists a marker so later starts skip it.
    /// </summary>
    private void TrackAutomaticAccelerationFieldEvidenceStartupEligibility()
    {
        var decision = AppStartupPolicy.EvaluateAutomaticAccelerationFieldEvidenceAtStartup(
            _settings,
            AccelerationFieldEvidenceService.CurrentFieldTestId);

        if (string.Equals(decision.Reason, "already-completed", StringComparison.Ordinal))
        {
            // When the policy says this completed campaign was already reported, nothing is
            // tracked.
            if (!AppStartupPolicy.ShouldEmitCompletedCampaignEligibilityTelemetry(
                    _settings,
                    AccelerationFieldEvidenceService.CurrentFieldTestId,
                    decision))
            {
                return;
            }

            // The persisted upload campaign id already identifies the one-shot decision.
            // This separate marker only bounds routine blocked telemetry to one per
            // campaign and never creates, reopens, or changes the upload decision.
            if (_settings != null)
            {
                _settings.AutomaticAccelerationFieldEvidenceCompletedTelemetryCampaignId =
                    AccelerationFieldEvidenceService.CurrentFieldTestId;
                new AppSettingsStore().Save(_settings);
            }
        }

        // Reached for every reason other than "already-completed", and for that reason when the
        // policy allowed one emission.
        TrackAutomaticFieldEvidenceLifecycle(
            stage: decision.Stage,
            result: decision.Result,
            reason: decision.Reason,
            collectionProfile: "not-selected",
            hasPendingBundle: false);
    }
}
