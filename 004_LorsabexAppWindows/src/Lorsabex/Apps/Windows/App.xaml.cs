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
    private void ApplyAutomaticModelSelection()
    {
        if (_modelManager == null || _viewModel?.HardwareInfo == null)
        {
            return;
        }

        var decision = _viewModel.EvaluateAutomaticModelSelection();

        if (decision.SelectedModel == null)
        {
            _viewModel.FailAutoSetup(decision.Reasons.FirstOrDefault() ?? "Automatic model setup could not choose a compatible model.");
            return;
        }

        _viewModel.SelectModelFromAutoSetup(decision.SelectedModel);
        _viewModel.UpdateAutoSetup(
            decision.RequiredAction == ModelSelectionAction.Install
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

    private async Task<StartupFallbackInitialization?> TryInitializeInstalledStartupFallbackAsync(ModelMetadata failedModel)
    {
        if (_modelManager == null || _viewModel == null)
        {
            return null;
        }

        var fallback = FindInstalledStartupFallbackModel(failedModel);
        if (fallback == null)
        {
            return null;
        }

        var modelPath = _modelManager.GetModelPath(fallback.Id);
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

        var decision = _viewModel.TranscriptionPathSelector.EvaluatePath(fallback, _lastHardwareInventory, _lastRuntimeInventory);
        await TryReconcileEngineBackendAsync(fallback, modelPath, decision, CancellationToken.None);

        var preparation = await Task.Run(() => _modelManager.PrepareTranscriptionRuntime(fallback.Id));
        var runtimeResolution = preparation.RuntimeResolution ?? _modelManager.GetModelRuntimeResolution(fallback.Id);
        var fallbackModelPath = runtimeResolution?.Path ?? modelPath;
        var engine = CreateEngineFromDecision(decision, fallback.Id);
        await InitializeEngineWithConfiguredSettingsAsync(engine, fallbackModelPath);

        return new StartupFallbackInitialization(fallback, fallbackModelPath, runtimeResolution?.Context, decision, engine);
    }

    private bool ShouldAutoDownloadSelectedModel(ModelMetadata model)
        => _viewModel?.ModelSelectionMode == ModelSelectionMode.AutoBest
           && _viewModel.ModelDownloadPolicy == ModelDownloadPolicy.AutoDownload
           && !string.IsNullOrWhiteSpace(model.File.Url);

    private void StartAccelerationInitializationInBackground(
        ModelMetadata activeModel,
        string modelPath,
        ModelRuntimeSourceContext? modelSourceContext = null,
        bool policyRefresh = false,
        bool modelChange = false)
    {
        _accelerationInitializationCancellation?.Cancel();
        _accelerationInitializationCancellation?.Dispose();
        _accelerationInitializationCancellation = new CancellationTokenSource();
        var ct = _accelerationInitializationCancellation.Token;
        var diagnosticRunId = Interlocked.Increment(ref _accelerationDiagnosticRunSequence);
        _accelerationAnalysisPending = true;
        RefreshActiveSessionAccelerationContext();
        _dashboardViewModel?.AccelerationViewModel.BeginBackgroundOptimization(diagnosticRunId);

        DebugLog.LogDiagnostic(
            "acceleration_background_init_queued",
            "[App] Queued non-blocking acceleration initialization after CPU dictation readiness.");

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

    private void CancelBackgroundAccelerationOptimization()
    {
        _accelerationInitializationCancellation?.Cancel();
        DebugLog.LogDiagnostic(
            "acceleration_background_init_skipped",
            "[App] User skipped the current background acceleration optimization run.",
            result: "cancelled");
    }

    private Task RerunAccelerationDiagnosticAsync()
    {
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

        var runtimeResolution = _modelManager!.GetModelRuntimeResolution(activeModel.Id);
        var modelPath = runtimeResolution?.Path;

        if (string.IsNullOrWhiteSpace(modelPath) || (!File.Exists(modelPath) && !Directory.Exists(modelPath)))
        {
            _dashboardViewModel?.AccelerationViewModel.SetStatusMessage("The selected transcription model is not available locally. Install it before rerunning the acceleration test.");
            return Task.CompletedTask;
        }

        StartAccelerationInitializationInBackground(activeModel, modelPath, runtimeResolution?.Context);
        return Task.CompletedTask;
    }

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
            var orchestrator = CreateAccelerationOrchestrator(activeModel, modelPath, modelSourceContext);
            var preLoadResult = await orchestrator.PrepareBeforeModelLoadAsync(ct);
            await InvokeUiMutationAsync(() => ResyncSessionAfterAccelerationBackendPreparation(activeModel.Id));

            if (_enableAccelerationValidation)
            {
                preLoadResult = await orchestrator.ValidateCurrentAsync(ct);
            }
            else if (!AccelerationChoicePolicy.IsCpuOnly(preLoadResult.Report.InitialChoice.Backend))
            {
                await RunWhisperSpeedProbeIfNeededAsync(activeModel, modelPath, ct);
            }

            // Marshal final acceleration analysis back to UI thread before mutating loaded engine state.
            await Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (Volatile.Read(ref _accelerationDiagnosticRunSequence) != diagnosticRunId)
                    {
                        DebugLog.LogDiagnostic("acceleration_background_init_stale", "[App] Skipping stale acceleration initialization completion.");
                        return;
                    }

                    var activeEngine = _viewModel?.TranscriptionManager.Engine;
                    if (activeEngine == null || !string.Equals(activeEngine.LoadedModelPath, modelPath, StringComparison.OrdinalIgnoreCase))
                    {
                        DebugLog.LogDiagnostic("acceleration_background_init_skipped", "[App] Skipping acceleration initialization after model change.");
                        return;
                    }

                    var reloadForSelectedChoice = preLoadResult.Report.InitialChoice.RequiresModelReload;
                    var selectedChoice = reloadForSelectedChoice
                        ? preLoadResult.Report.InitialChoice
                        : null;
                    var selectedBackendId = selectedChoice?.Backend.BackendId
                        ?? preLoadResult.Diagnostics.RuntimeActualBackendId;
                    var action = selectedChoice?.Action ?? Lorsabex.Core.Acceleration.AccelerationAction.NoChange;

                    bool canSelfHeal = !preLoadResult.Report.InitialChoice.UsedFallback || !string.Equals(_activeBackendId, "cpu", StringComparison.OrdinalIgnoreCase);

                    // Only apply the newly selected backend when it differs, the user changed policy, or the optimum was upgraded.
                    bool reloaded = false;
                    if (!string.Equals(_activeBackendId, selectedBackendId, StringComparison.OrdinalIgnoreCase)
                        || modelChange
                        || policyRefresh
                        || action.IsUpgrade())
                    {
                        var result = activeEngine;
                        if (selectedChoice != null)
                        {
                            result = await orchestrator.ApplyAsync(activeEngine, selectedChoice, modelPath, ct);
                        }
                        else if (policyRefresh || modelChange)
                        {
                            // If no backend reload is required (e.g. when switching from GPU policy
                            // to CPU policy with the same backend as CPU), explicitly update the
                            // reported runtime diagnostics to match the new user preference.
                            result = await orchestrator.RefreshActiveBackendDiagnosticsAsync(activeEngine, canSelfHeal, ct);
                        }

                        if (result is IDisposable disposableEngine
                            && (!ReferenceEquals(disposableEngine, activeEngine)
                                || !string.Equals(_activeBackendId, result.BackendType, StringComparison.OrdinalIgnoreCase)))
                        {
                            disposableEngine.Dispose();
                        }

                        if (result.BackendType.Equals("cpu", StringComparison.OrdinalIgnoreCase) && canSelfHeal)
                        {
                            // Ensure a healthy fallback by loading the CPU backend with the baseline thread count.
                            result.LoadModel(modelPath, Lorsabex.Core.Asr.CpuInferenceThreadPolicy.BaselineStartupThreadCount);
                            DebugLog.LogDiagnostic("acceleration_init_cpu_baseline",
                                $"[App] Initializing CPU backend with fixed baseline {Lorsabex.Core.Asr.CpuInferenceThreadPolicy.BaselineStartupThreadCount} threads for instantaneous startup and quality verification.");
                        }

                        // Run a fixed CPU baseline for GPU engines before the selected backend takes over.
                        // Skip CPU capture baseline when we are replacing the same CPU session for policy/model refresh.
                        var isSameCpuRuntime = result.BackendType.Equals("cpu", StringComparison.OrdinalIgnoreCase)
                                               && string.Equals(_activeBackendId, "cpu", StringComparison.OrdinalIgnoreCase);
                        if (!result.BackendType.Equals("cpu", StringComparison.OrdinalIgnoreCase) && !isSameCpuRuntime)
                        {
                            var workingResult = result;
                            bool fallbackBeforeSelectedBackendLoad = false;
                            if (activeEngine.Engine is WhisperCppEngine whisperCpp)
                            {
                                var cpuBaseline = await Task.Run(() =>
                                {
                                    whisperCpp.InitializeCpuBaselineForStartup(
                                        modelPath,
                                        () => workingResult.LoadModel(modelPath, workingResult.ThreadCount));
                                    return (
                                        RuntimeId: whisperCpp.RuntimeSessionId,
                                        LoadedModelPath: whisperCpp.LoadedModelPath);
                                });
                                reloaded = true;
                                RecordAccelerationDiagnosticBackendReplacement(
                                    preLoadResult.Diagnostics,
                                    cpuBaseline.RuntimeId,
                                    cpuBaseline.LoadedModelPath);
                                fallbackBeforeSelectedBackendLoad = true;
                            }
                            else
                            {
                                result.LoadModel(modelPath, Lorsabex.Core.Asr.CpuInferenceThreadPolicy.BaselineStartupThreadCount);
                                reloaded = true;
                                DebugLog.LogDiagnostic(
                                    "acceleration_no_probe_cpu_baseline",
                                    $"[App] Loaded CPU Whisper baseline before optimizer backend load: engine={result.GetType().Name}, threads={Lorsabex.Core.Asr.CpuInferenceThreadPolicy.BaselineStartupThreadCount}.");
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
                            var validationResult = await orchestrator.ValidateCurrentAsync(ct);

                            // Double-check cancellation right before returning or replacing engine instances
                            ct.ThrowIfCancellationRequested();

                            var freshActiveEngine = _viewModel?.TranscriptionManager.Engine;
                            if (freshActiveEngine == null || !string.Equals(freshActiveEngine.LoadedModelPath, modelPath, StringComparison.OrdinalIgnoreCase))
                            {
                                DebugLog.LogDiagnostic("acceleration_background_init_stale", "[App] Discarding completed background optimization because the model or engine changed during execution.");
                                if (validationResult is IDisposable validationDisposable
                                    && !ReferenceEquals(validationDisposable, activeEngine)
                                    && !ReferenceEquals(validationDisposable, freshActiveEngine))
                                {
                                    validationDisposable.Dispose();
                                }

                                return;
                            }

                            bool engineReplaced = !ReferenceEquals(freshActiveEngine, activeEngine)
                                                  || !string.Equals(_activeBackendId, validationResult.BackendType, StringComparison.OrdinalIgnoreCase);

                            if (engineReplaced)
                            {
                                _viewModel.TranscriptionManager.ReplaceEngine(validationResult);
                                _activeBackendId = validationResult.BackendType;
                            }
                        }

                        // Optimization was applied successfully (or switched to CPU), so stop animations
                        _accelerationAnalysisPending = false;
                    }

                    RecordAccelerationDiagnosticCompletion(preLoadResult.Diagnostics);
                    _dashboardViewModel?.UpdateAccelerationDiagnostics(preLoadResult.Diagnostics);
                    var finalRuntimeState = CaptureLiveAccelerationRuntimeState();
                    _activeBackendId = finalRuntimeState.ActualBackendId;
                    RefreshActiveSessionAccelerationContext();
                    DebugLog.LogDiagnostic(
                        "acceleration_background_init_completed",
                        $"[App] Background acceleration completed. Active backend: {_activeBackendId}, Reloaded: {reloaded}");

                    await UploadAutomaticAccelerationFieldEvidenceOnceAsync(
                        orchestrator,
                        activeModel,
                        modelPath,
                        modelSourceContext,
                        _lastHardwareInventory,
                        ct);
                }
                catch (OperationCanceledException)
                {
                    DebugLog.LogDiagnostic("acceleration_background_init_cancelled", "[App] Background acceleration initialization was cancelled.");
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
                    if (Volatile.Read(ref _accelerationDiagnosticRunSequence) == diagnosticRunId)
                    {
                        _accelerationAnalysisPending = false;
                    }
                    RecordAccelerationDiagnosticFailure(ex);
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
            _ = Dispatcher.InvokeAsync(() => RecordAccelerationDiagnosticFailure(ex));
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
        if (!ShouldRepairAfterStartupFailure(result.Diagnostics)
            || _lastRuntimeInventory?.RuntimeLayout is not { } inventoryLayout
            || _lastHardwareInventory is not { } hardwareInventory
            || LocalAppDataPath.ResolveLorsabexPaths() is not { } paths)
        {
            bool cpuBlocked = AccelerationChoicePolicy.IsCpuOnlyChoice(result.SelectedChoice)
                || result.Diagnostics.ActiveRuntime?.IsCpuOnly == true;
            if (cpuBlocked)
            {
                DebugLog.LogDiagnostic(
                    "acceleration_backend_failed_cpu_blocked",
                    "[App] CPU-only solution failed due to library/process issues.",
                    LogSeverity.Error);
            }

            return result;
        }

        var layout = new Lorsabex.Platform.Windows.Acceleration.AppManagedAccelerationLayout(paths);
        var orchestratorResolution = layout.ResolveRuntimeLayout(inventoryLayout);
        try
        {
            var orchestratorLease = orchestratorResolution.AcquireLease();
            try
            {
                var manifestService =
                    new Lorsabex.Platform.Windows.Acceleration.WindowsComponentManifestService();
                var installer =
                    new Lorsabex.Platform.Windows.Acceleration.WindowsComponentInstaller();
                var repairService =
                    new Lorsabex.Platform.Windows.Acceleration.WindowsAccelerationComponentRepairService(
                        manifestService,
                        installer);

                DebugLog.LogDiagnostic(
                    "acceleration_component_repair_started",
                    "[App] Attempting one-time startup repair of digest-pinned App-managed acceleration components.",
                    LogSeverity.Warning);

                var repair = await repairService.TryRepairAsync(
                    hardwareInventory,
                    orchestratorResolution.Layout,
                    orchestratorLease,
                    ct);

                if (repair.Attempted && repair.Succeeded)
                {
                    var repairedRuntime =
                        new Lorsabex.Platform.Windows.Acceleration.WindowsRuntimeInventoryService()
                            .GetInventory(ct);
                    _lastRuntimeInventory = repairedRuntime;

                    var repairedResult = await orchestrator
                        .PrepareBeforeModelLoadAsync(ct)
                        .ConfigureAwait(false);

                    DebugLog.LogDiagnostic(
                        "acceleration_component_repair_completed",
                        "[App] Startup repair validated a pinned component update; retrying acceleration preparation once.",
                        properties: new Dictionary<string, object>
                        {
                            ["componentIds"] = repair.ComponentIds,
                            ["availableBackends"] = repairedRuntime.AvailableBackends
                        });

                    return repairedResult;
                }
            }
            finally
            {
                orchestratorResolution.ReleaseExternalLease(orchestratorLease);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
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
            var hardware = _lastHardwareInventory
                ?? new Lorsabex.Platform.Windows.Acceleration.WindowsHardwareInventoryService().GetInventory();
            var runtime = _lastRuntimeInventory
                ?? new Lorsabex.Platform.Windows.Acceleration.WindowsRuntimeInventoryService().GetInventory();
            var appVersion = NormalizeVersion(GetApplicationVersion()).ToString();
            var cacheKey = Lorsabex.Core.Acceleration.ValidationCacheKey.Build(appVersion, hardware, runtime, null);
            var speedStore = new Lorsabex.Platform.Windows.Acceleration.JsonWhisperBackendSpeedStore();

            if (await speedStore.GetCachedResultAsync(activeModel.Id, cacheKey, ct).ConfigureAwait(false) != null)
            {
                return;
            }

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
                cancellationToken: ct).ConfigureAwait(false);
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
        var hardware = _lastHardwareInventory;
        var runtime = _lastRuntimeInventory;

        if (!string.Equals(activeModel.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        DebugLog.LogDiagnostic(
            "backend_recommendation_benchmark",
            "[App] Running Backend Recommendation benchmark",
            properties: new Dictionary<string, object>
            {
                ["hardwareLabel"] = hardware?.ProcessorName ?? "Unknown CPU (Vulkan/DXGI Metrics)",
                ["gpuPresent"] = runtime?.SystemVulkanPresent ?? false
            });

        var diagnostics = await orchestrator.BuildDiagnosticsSnapshotAsync(ct).ConfigureAwait(false);

        DebugLog.LogDiagnostic(
            "backend_recommendation_completed",
            "[App] Backend Recommendation benchmark completed",
            properties: new Dictionary<string, object>
            {
                ["selectedBackend"] = result.Diagnostics.RuntimeActualBackendId ?? "unknown",
                ["benchmarkComplete"] = diagnostics.BenchmarkComplete
            });

        DebugLog.LogDiagnostic(
            result.Diagnostics.UsedFallback ? "backend_recommendation_fallback" : "backend_recommendation_selected",
            result.Diagnostics.UsedFallback
                ? "[App] Backend Recommendation selected a fallback backend"
                : "backend_recommendation_applied Backend Recommendation applied directly",
            properties: new Dictionary<string, object>
            {
                ["selectedBackend"] = result.Diagnostics.RuntimeActualBackendId ?? "unknown",
                ["performanceGainPercent"] = diagnostics.BenchmarkSelectedBackend is null
                    || diagnostics.BenchmarkComparisonBaseline is null
                    || diagnostics.BenchmarkSelectedThreads <= 0
                        ? 0
                        : ((double)(diagnostics.BenchmarkSelectedBackend.ThreadMeanMilliseconds[diagnostics.BenchmarkSelectedThreads]
                                    - diagnostics.BenchmarkComparisonBaseline.ThreadMeanMilliseconds[diagnostics.BenchmarkComparisonBaseline.MaxThreads]) /
                            Math.Max(1.0, diagnostics.BenchmarkComparisonBaseline.ThreadMeanMilliseconds[diagnostics.BenchmarkComparisonBaseline.MaxThreads])) * 100.0
            });

        return new Lorsabex.Core.Acceleration.AccelerationStartupResult(diagnostics.InitialChoice, diagnostics, result.Status);
    }

    private Lorsabex.Core.Asr.IAsrEngine CreateEngineFromDecision(TranscriptionPathDecision decision, string modelId)
    {
        var reasoning = decision.Reasons.Count > 0 ? string.Join(" | ", decision.Reasons) : "No additional reasoning.";
        var fallbacks = decision.FallbackBackendIds.Count > 0 ? string.Join(" -> ", decision.FallbackBackendIds) : "none";
        TranscriptionBackendDiagnostics.LogSelected(decision, modelId);
        DebugLog.Log($"[App] Path decision: engine={decision.EngineId}, backend={decision.BackendId}, preferGpu={decision.PreferGpu}, " +
                     $"fallbacks={fallbacks}, reasons={reasoning}");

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

    private async Task TryReconcileEngineBackendAsync(ModelMetadata activeModel, string modelPath, TranscriptionPathDecision decision, CancellationToken ct)
    {
        if (_viewModel is null)
        {
            return;
        }

        var act = decision.PreferGpu ? Lorsabex.Core.Acceleration.AccelerationAction.UpgradeToGpu : Lorsabex.Core.Acceleration.AccelerationAction.NoChange;
        var runtimeDetails = decision.BackendId == AccelerationBackend.CpuBackendId 
            ? "CPU acceleration is active." 
            : $"{SherpaVulkanBackendNames.GetBackendLabel(decision.BackendId)} acceleration is active.";

        var allDetails = new Dictionary<string, string>(decision.Details)
        {
            ["runtimeDetails"] = runtimeDetails
        };

        var choice = new Lorsabex.Core.Acceleration.AccelerationChoice(
            act,
            decision.BackendId,
            decision.GpuDeviceId,
            _lastHardwareInventory?.Processors.FirstOrDefault(p => p.IsGpu && p.DeviceId == decision.GpuDeviceId),
            decision.PreferGpu ? "Runtime selected GPU backend." : "Runtime selected CPU backend.",
            decision.Reasons.ToArray(),
            decision.FallbackBackendIds.Count > 0 && decision.BackendId != AccelerationBackend.CpuBackendId,
            decision.FallbackBackendIds.Count > 0 && decision.FallbackBackendIds.Last() != decision.BackendId ? decision.FallbackBackendIds.Last() : null,
            decision.FallbackBackendIds.LastOrDefault(),
            UsesMaximumThreads: decision.BackendId != AccelerationBackend.CpuBackendId,
            ThreadCount: decision.RequestedThreadCount > 0 ? decision.RequestedThreadCount : CpuInferenceThreadPolicy.GetRecommendedThreadCount(),
            Details: allDetails);

        var orchestrator = CreateAccelerationOrchestrator(activeModel, modelPath, null);
        var engine = _viewModel.TranscriptionManager.Engine;
        await orchestrator.ApplyAsync(engine, choice, modelPath, ct);
    }

    private bool IsCurrentLoadedArtifact(ModelMetadata model)
        => ModelArtifactIdentity.IsSame(_loadedModelArtifact, model)
           && ModelArtifactIdentity.IsSame(_modelManager?.ActiveModel, model);

    private async Task<string?> BuildAccelerationDiagnosticsForSupportAsync()
    {
        var activeModel = _modelManager?.ActiveModel;
        if (activeModel == null)
        {
            return null;
        }
        var diagnostics = await CreateAccelerationOrchestrator(activeModel).BuildDiagnosticsSnapshotAsync();
        var liveState = CaptureLiveAccelerationRuntimeState();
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

    private async Task<AccelerationFieldEvidenceExportResult> CreateAccelerationFieldEvidenceAsync(
        Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile profile,
        bool advancedConsentAccepted,
        bool uploadConsentAccepted,
        CancellationToken cancellationToken)
    {
        var activeModel = _modelManager?.ActiveModel
            ?? throw new InvalidOperationException("An active local transcription model is required.");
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
            liveStateReader: CaptureLiveAccelerationRuntimeState);

        if (!uploadConsentAccepted)
        {
            return new AccelerationFieldEvidenceExportResult(bundlePath, false, false, null, null);
        }

        var upload = await new AccelerationFieldEvidenceUploader().UploadAsync(bundlePath, cancellationToken);
        return new AccelerationFieldEvidenceExportResult(
            bundlePath,
            uploadAttempted: true,
            upload.Uploaded,
            upload.SubmissionId,
            upload.UploadError);
    }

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
            reason: eligibility.Reason);
        if (!eligibility.Eligible)
        {
            // Preserve the existing product decision: blocked automatic uploads do not
            // create optional field-evidence bundles or consume upload quota.
            return;
        }

        if (Interlocked.CompareExchange(
                ref _automaticAccelerationFieldEvidenceUploadInProgress,
                1,
                0) != 0)
        {
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "eligibility",
                result: "deferred",
                reason: "in-progress");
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
            var profile = AppStartupPolicy.ResolveAutomaticAccelerationFieldTestProfile(
                activeModel.EngineId,
                File.Exists(modelPath),
                hardware?.OnAcPower ?? false,
                hardware?.BatterySaverEnabled ?? true);
            profileName = profile == Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile.ComparativeBenchmark
                ? "comparative-benchmark"
                : "safe-validation";

            // Generate a normal evidence bundle inside a private temporary directory.
            // No persistent export is created unless transmission is permitted.
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "generation",
                result: "started",
                reason: "none",
                profileName: profileName);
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
                liveStateReader: CaptureLiveAccelerationRuntimeState).ConfigureAwait(false);
            generationStopwatch.Stop();
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "generation",
                result: "succeeded",
                reason: "none",
                profileName: profileName,
                evidenceReadyOnDevice: true,
                elapsed: generationStopwatch.Elapsed);

            // Automatic acceleration uploads require an additional session handshake.
            // Generation is intentionally treated as a separate terminal state above.
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "session_request",
                result: "started",
                reason: "none",
                profileName: profileName,
                evidenceReadyOnDevice: true);
            var upload = await new AccelerationFieldEvidenceUploader()
                .UploadAsync(bundlePath, cancellationToken)
                .ConfigureAwait(false);
            if (!upload.Uploaded)
            {
                TrackAutomaticFieldEvidenceLifecycle(
                    stage: upload.FailureStage ?? "session_request",
                    result: "failed",
                    reason: upload.FailureCategory ?? "upload-error",
                    profileName: profileName,
                    evidenceReadyOnDevice: true,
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
                profileName: profileName,
                evidenceReadyOnDevice: true,
                httpStatusClass: "2xx");
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "bundle_upload",
                result: "succeeded",
                reason: "none",
                profileName: profileName,
                evidenceReadyOnDevice: true,
                httpStatusClass: "2xx");
            // Persist the one-shot campaign id only after success; updated settings are
            // saved here so an interruption never silently consumes a future campaign.
            if (_settings != null)
            {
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
                profileName: profileName);
        }
        catch (OperationCanceledException)
        {
            TrackAutomaticFieldEvidenceLifecycle(
                stage: bundlePath == null ? "generation" : "bundle_upload",
                result: "cancelled",
                reason: "cancelled",
                profileName: profileName,
                evidenceReadyOnDevice: bundlePath != null);
            throw;
        }
        catch (Exception ex)
        {
            var category = ex is InvalidDataException ? "local-validation-rejected" : "generation-error";
            TrackAutomaticFieldEvidenceLifecycle(
                stage: "generation",
                result: "failed",
                reason: category,
                profileName: profileName,
                evidenceReadyOnDevice: bundlePath != null,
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

            Interlocked.Exchange(ref _automaticAccelerationFieldEvidenceUploadInProgress, 0);
        }
    }

    private void TrackAutomaticAccelerationFieldEvidenceStartupEligibility()
    {
        var decision = AppStartupPolicy.EvaluateAutomaticAccelerationFieldEvidenceAtStartup(
            _settings,
            AccelerationFieldEvidenceService.CurrentFieldTestId);

        if (string.Equals(decision.Reason, "already-completed", StringComparison.Ordinal))
        {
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

        TrackAutomaticFieldEvidenceLifecycle(
            stage: decision.Stage,
            result: decision.Result,
            reason: decision.Reason);
    }
}
