/*
 * Runs the application's background startup in a fixed order: history cleanup, a local
 * application-control check that can stop startup, model resolution, speech engine creation with
 * fallbacks, dictation session wiring, microphone warm-up, hotkey registration, overlay binding
 * and finally background acceleration and update checks. View-model and other UI work goes through
 * Dispatcher.InvokeAsync, while model download and engine initialization run through Task.Run. The
 * method fills shared App fields that later code reads: the app-control service, the acceleration
 * policy, the model manager, the loaded model, engine and backend ids, and the dictation session.
 * Each phase is timed with a Stopwatch and logged as a named diagnostic event, with milliseconds
 * since process start. Any exception that escapes a phase ends initialization and sets the status
 * to "Initialization Error".
 */
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Localization;
using Lorsabex.Core;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using H.NotifyIcon;

#nullable enable
namespace Lorsabex.App.Windows;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Builds the runtime in stages, and each stage depends on the fields set by the earlier ones.
    /// It exits early only when the startup access policy blocks the app. Otherwise it always ends
    /// with a dictation session backed by a non-null engine: the selected model, an installed
    /// fallback, or a FakeAsrEngine.
    /// </summary>
    private async Task InitializeApplicationAsync()
    {
        // This outer try covers every stage. A throw from history cleanup, hardware detection,
        // session creation or hotkey wiring skips all later stages and lands in the catch at the
        // end.
        try
        {
            // Cleanup runs first and is awaited. A failure here stops the whole startup.
            await _historyService.CleanupOldEntriesAsync(_settings.HistoryRetentionDays);

            // Model downloads and app-control requests get separate HttpClients, each with its own
            // timeout constant.
            var modelHttpClient = CreateStartupHttpClient(ModelHttpTimeout);
            var appControlHttpClient = CreateStartupHttpClient(AppControlHttpTimeout);
            var appVersion = GetApplicationVersion();
            // The app-control service is built without an entitlement client.
            _entitlementClient = null;
            _appControlService = new AppControlService(
                appControlHttpClient,
                appVersion,
                entitlementClient: _entitlementClient,
                incidentLifecycleManager: _incidentLifecycleManager);
            // Both are called again near the end, just before the startup update check.
            EnsureUpdateService();
            EnsureAutomaticUpdateCoordinator();

            DebugLog.Log("[App] Running local startup application control check...");
            DebugLog.LogDiagnostic(
                "local_app_control_check_started",
                "[App] Local startup application control check started.");
            var appControlStopwatch = Stopwatch.StartNew();
            // Only the local status is checked here. The remote refresh is started further down,
            // once the local result has allowed startup to continue.
            var controlResult = await _appControlService.CheckLocalStartupStatusAsync();
            // The view model gets the access status before the acceleration policy and its
            // provenance are copied into fields that later acceleration work reads.
            await Dispatcher.InvokeAsync(() => _viewModel.ApplyAccessStatus(controlResult));
            _accelerationPolicy = controlResult.AccelerationPolicy;
            _accelerationPolicyProvenance = controlResult.AccelerationPolicyProvenance;
            appControlStopwatch.Stop();
            DebugLog.LogDiagnostic(
                "local_app_control_check_completed",
                $"[App] Local startup application control check completed with status {controlResult.Status}.",
                properties: new Dictionary<string, object?>
                {
                    ["duration_ms"] = ElapsedMilliseconds(appControlStopwatch),
                    ["process_start_to_local_policy_completed_ms"] = ElapsedStartupMilliseconds(),
                    ["status"] = controlResult.Status.ToString()
                });

            // When the policy blocks, the user sees one message box and a status text, then the
            // method returns. App-control monitoring, model resolution, the engine, hotkeys and
            // the overlay are never set up in that run.
            if (Lorsabex.App.Windows.Startup.AppStartupPolicy.ShouldBlockOnStartup(controlResult))
            {
                DebugLog.Log($"[App] Access Restricted: {controlResult.Status}");
                await Dispatcher.InvokeAsync(() =>
                {
                    // A MandatoryUpdateRequired status gets update wording and a Warning icon. Any
                    // other blocking status gets restricted-access wording and a Stop icon. A
                    // non-blank message from the control result replaces the localized default
                    // text.
                    var msg = controlResult.Status == Lorsabex.Core.Licensing.AppControlStatus.MandatoryUpdateRequired
                        ? L("App_NewVersionRequired", "A new version is required to continue.")
                        : L("App_ApplicationAccessRestricted", "Application access is restricted.");
                    System.Windows.MessageBox.Show(
                        string.IsNullOrWhiteSpace(controlResult.Message) ? msg : controlResult.Message,
                        LF("App_StartupTitle_Format", "{0} - Startup", AppBrand.DisplayName),
                        System.Windows.MessageBoxButton.OK,
                        controlResult.Status == Lorsabex.Core.Licensing.AppControlStatus.MandatoryUpdateRequired
                            ? MessageBoxImage.Warning
                            : MessageBoxImage.Stop);
                    _viewModel.Status = controlResult.Status == Lorsabex.Core.Licensing.AppControlStatus.MandatoryUpdateRequired
                        ? L("App_UpdateRequired", "Update Required")
                        : L("App_AccessRestricted", "Access Restricted");
                });
                return;
            }

            // These run only on the non-blocking path. Monitoring uses the refresh interval from
            // the policy, non-blocking results can still notify the user, an automatic update may
            // be scheduled, and the remote refresh starts after the local decision has been
            // applied.
            StartAppControlMonitoring(controlResult.PolicyRefreshInterval);
            await Dispatcher.InvokeAsync(() => NotifyForNonBlockingAppControlResult(controlResult, isStartup: true));
            ScheduleAutomaticUpdateForPolicy(controlResult, "local-app-control");
            StartStartupAppControlRemoteRefresh();

            DebugLog.LogDiagnostic(
                "dictation_readiness_started",
                "[App] Dictation readiness initialization started.",
                properties: new Dictionary<string, object?> { ["process_start_to_dictation_readiness_started_ms"] = ElapsedStartupMilliseconds() });
            // The manifest is read from Assets next to the executable. The model manager ties
            // together that catalog, the installer (which uses the model HttpClient) and the
            // recommendation service.
            var modelInstallService = new ModelInstallService(modelHttpClient, incidentLifecycleManager: _incidentLifecycleManager);

            // Initialize model manager
            var catalogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "models_manifest.json");
            var modelCatalog = new FileModelCatalog(catalogPath);
            var recommendationService = new ModelRecommendationService();
            _modelManager = new ModelManager(modelCatalog, modelInstallService, recommendationService);

            // Detect hardware for GPU info
            var hardwareService = new Lorsabex.Platform.Windows.Hardware.WindowsHardwareService();
            var hardwareStopwatch = Stopwatch.StartNew();
            // Detection runs inside the dispatcher call, so it executes on the UI thread.
            // HardwareInfo is set before Initialize is called, so Initialize sees the detected
            // hardware.
            await Dispatcher.InvokeAsync(() => _viewModel.HardwareInfo = hardwareService.Detect());
            await Dispatcher.InvokeAsync(() => _viewModel.Initialize(_modelManager, hardwareService, _metricsRecorder));
            // The auto-setup progress display starts only in Auto selection mode. Later
            // UpdateAutoSetup and FailAutoSetup calls move it forward or end it.
            await Dispatcher.InvokeAsync(() =>
            {
                if (_viewModel.ModelSelectionMode == ModelSelectionMode.Auto)
                {
                    _viewModel.BeginAutoSetup("Lorsabex is setting up this device for fast, reliable transcription.");
                }
            });
            hardwareStopwatch.Stop();
            // The null-conditional reads keep this log line from throwing when the view model or
            // its HardwareInfo is null.
            DebugLog.Log($"[App] Hardware detected: GPU='{_viewModel?.HardwareInfo?.GpuName}', Vendor='{_viewModel?.HardwareInfo?.GpuVendor}', " +
                  $"HasCuda={_viewModel?.HardwareInfo?.HasCuda}, HasVulkan={_viewModel?.HardwareInfo?.HasVulkan}, " +
                  $"OnAcPower={_viewModel?.HardwareInfo?.OnAcPower}, BatterySaver={_viewModel?.HardwareInfo?.BatterySaverEnabled}");
            DebugLog.LogDiagnostic(
                "hardware_detection_completed",
                "[App] Hardware detection completed.",
                properties: new Dictionary<string, object?>
                {
                    ["duration_ms"] = ElapsedMilliseconds(hardwareStopwatch),
                    ["process_start_to_hardware_detection_completed_ms"] = ElapsedStartupMilliseconds(),
                    ["gpu_vendor"] = _viewModel?.HardwareInfo?.GpuVendor,
                    ["has_cuda"] = _viewModel?.HardwareInfo?.HasCuda,
                    ["has_vulkan"] = _viewModel?.HardwareInfo?.HasVulkan
                });

            // Detect hardware and apply automatic model selection if applicable
            if (_viewModel?.ModelSelectionMode == ModelSelectionMode.Auto)
            {
                // This may change the manager's active model. It must run before ActiveModel is
                // read below, or the engine would be built for the previous selection.
                ApplyAutomaticModelSelection();
            }

            // Engine resolution and initialization
            var selectedModel = _modelManager.ActiveModel;

            DebugLog.Log($"[App] Model selection state before engine creation: " +
                  $"Selected='{selectedModel?.Id ?? "none"}', Recommended='{_viewModel?.RecommendedModel?.Id ?? "none"}'");

            // These start unset. Only the resolution branch fills modelPath and the context, and
            // the engine branches below pick the path based on whether modelPath ends up pointing
            // at an existing file or directory.
            string? modelPath = null;
            ModelRuntimeSourceContext? modelResolutionContext = null;
            IAsrEngine? engine = null;
            if (selectedModel != null)
            {
                await Dispatcher.InvokeAsync(() => _viewModel.Status = "Checking model...");
                // The handler posts its own dispatcher call and discards the result, so a progress
                // report never waits on the UI.
                var progress = new Progress<double>(p =>
                {
                    // The fraction is turned into a whole percent and clamped to 0-100, so 0.456
                    // becomes 46 and 1.2 becomes 100. The auto-setup bar then maps that percent to
                    // 10 + percent × 0.6, which gives 10 at 0%, 40 at 50% and 70 at 100%.
                    int percent = (int)Math.Max(0, Math.Min(100, Math.Round(p * 100.0, MidpointRounding.AwayFromZero)));
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        _viewModel.Status = $"Downloading model ({percent}%)";
                        if (_viewModel.ModelSelectionMode == ModelSelectionMode.Auto)
                        {
                            _viewModel.UpdateAutoSetup(
                                $"Preparing transcription files ({percent}%).",
                                Math.Min(80, 10 + percent * 0.6));
                        }
                    });
                });

                // A missing built-in model is only logged and shown in the status. Because the
                // model is built-in, the skip condition below is false, so resolution is still
                // attempted for it.
                if (selectedModel.IsBuiltIn && !_modelManager.IsModelAvailable(selectedModel))
                {
                    DebugLog.Log($"[App] Bundled model '{selectedModel.Id}' is MISSING. This installation may be corrupted.");
                    DebugLog.LogDiagnostic(
                        "model_resolution_started",
                        $"[App] Built-in model '{selectedModel.Id}' is missing locally.",
                        LogSeverity.Warning,
                        LogCategory.System,
                        "App",
                        "warning",
                        "ASR-MODEL-001");
                    await Dispatcher.InvokeAsync(() => _viewModel.Status = "Missing bundled model");
                }

                // A downloadable model that is not installed and is not set to auto-download skips
                // resolution entirely. modelPath stays null, and the installed-fallback branch
                // further down handles the engine.
                if (!selectedModel.IsBuiltIn &&
                    !_modelManager.IsModelAvailable(selectedModel) &&
                    !ShouldAutoDownloadSelectedModel(selectedModel))
                {
                    DebugLog.Log($"[App] Selected model '{selectedModel.Id}' is not installed at startup; waiting for explicit user download.", LogSeverity.Info, LogCategory.Engine);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _viewModel.Status = "Download the selected model to use it";
                        _viewModel.RefreshModelStatus();
                    });
                }
                else
                {
                    // Reaching this with a non-built-in model that is not available means an
                    // automatic download is about to start, so the auto-setup bar is set to 5
                    // first.
                    if (!selectedModel.IsBuiltIn && !_modelManager.IsModelAvailable(selectedModel))
                    {
                        await Dispatcher.InvokeAsync(() => _viewModel.UpdateAutoSetup(
                            "Preparing the transcription setup for this device.",
                            5));
                    }

                    // Resolution may download, with progress reported through the handler above.
                    // It runs on the thread pool, and CancellationToken.None means it cannot be
                    // cancelled.
                    DebugLog.LogDiagnostic(
                        "model_resolution_started",
                        $"[App] Ensuring model '{selectedModel.Id}' is available.");
                    var modelResolutionStopwatch = Stopwatch.StartNew();
                    // A resolution failure is logged and swallowed. modelPath stays null, so
                    // startup continues through the fallback branch and does not abort.
                    try
                    {
                        var modelResolution = await Task.Run(() =>
                            _modelManager.EnsureModelRuntimeAvailableAsync(selectedModel, progress, CancellationToken.None));
                        // A null resolution result also leaves modelPath and the context null.
                        modelPath = modelResolution?.Path;
                        var effectiveResolutionContext = modelResolution?.Context;
                        modelResolutionContext = effectiveResolutionContext;
                    }
                    catch (Exception ex)
                    {
                        DebugLog.LogDiagnostic(
                            "model_resolution_failed",
                            $"[App] Model '{selectedModel.Id}' could not be prepared: {ex.GetType().Name}: {ex.Message}",
                            LogSeverity.Error,
                            LogCategory.Engine,
                            "App",
                            "failure",
                            "ASR-MODEL-001");
                    }
                    finally
                    {
                        modelResolutionStopwatch.Stop();
                    }
                    // This completion event is written even after a failure. A blank path is
                    // reported as "unavailable", and a null context gives model_source and
                    // resolution_outcome the value "unavailable".
                    DebugLog.LogDiagnostic(
                        "model_resolution_completed",
                        $"[App] Model '{selectedModel.Id}' resolution completed.",
                        LogSeverity.Info,
                        LogCategory.System,
                        "App",
                        string.IsNullOrWhiteSpace(modelPath) ? "unavailable" : "available",
                        properties: new Dictionary<string, object?>
                        {
                            ["duration_ms"] = ElapsedMilliseconds(modelResolutionStopwatch),
                            ["process_start_to_model_resolution_completed_ms"] = ElapsedStartupMilliseconds(),
                            ["model_id"] = selectedModel.Id,
                            ["model_available"] = !string.IsNullOrWhiteSpace(modelPath),
                            ["model_source"] = modelResolutionContext?.ModelSource ?? "unavailable",
                            ["resolution_outcome"] = modelResolutionContext == null ? "unavailable" : "available"
                        });
                }
            }
            else
            {
                // With no active model at all, resolution is logged as skipped and model_available
                // as false.
                DebugLog.LogDiagnostic(
                    "model_resolution_completed",
                    "[App] Model resolution completed without a selected model.",
                    LogSeverity.Warning,
                    LogCategory.System,
                    "App",
                    "skipped",
                    properties: new Dictionary<string, object?>
                    {
                        ["process_start_to_model_resolution_completed_ms"] = ElapsedStartupMilliseconds(),
                        ["model_available"] = false
                    });
            }

            // The real engine is tried only when a model is selected and its resolved path exists
            // on disk as a file or a directory. Every other case uses the branch that tries an
            // installed fallback model.
            if (selectedModel != null && modelPath != null && (System.IO.File.Exists(modelPath) || System.IO.Directory.Exists(modelPath)))
            {
                var activeModel = selectedModel;
                Exception? startupEngineException = null;
                // The engine is remembered as soon as it is created, so that a failure at any
                // later step in this try can dispose it.
                IAsrEngine? startupEngineToDispose = null;

                try
                {
                    // The decision combines the model, the detected hardware, the user's
                    // acceleration preference (Automatic when settings are null) and the path
                    // decider. It yields an engine id, a requested backend, fallback backends and
                    // reasons.
                    var startupDecision = Lorsabex.App.Windows.Startup.AppStartupPolicy.BuildInitialStartupDecision(
                        activeModel,
                        _viewModel?.HardwareInfo,
                        _settings?.AccelerationPreference ?? Lorsabex.Core.Acceleration.AccelerationPreference.Automatic,
                        _pathDecider);
                    // PreferGpu alone decides the route label: true gives "accelerated-first",
                    // false gives "cpu-first". The label is used in the route and engine-init
                    // diagnostics.
                    var startupRoute = startupDecision.PreferGpu ? "accelerated-first" : "cpu-first";
                    DebugLog.LogDiagnostic(
                        "startup_backend_route_selected",
                        $"[App] Startup backend route selected: route={startupRoute}, requested={startupDecision.BackendId}.",
                        LogSeverity.Info,
                        LogCategory.System,
                        "App",
                        startupRoute,
                        properties: new Dictionary<string, object?>
                        {
                            ["startup_route"] = startupRoute,
                            ["engine_id"] = startupDecision.EngineId,
                            ["requested_backend"] = startupDecision.BackendId,
                            ["prefer_gpu"] = startupDecision.PreferGpu,
                            ["fallback_backend_count"] = startupDecision.FallbackBackendIds.Count,
                            ["decision_reason_count"] = startupDecision.Reasons.Count
                        });

                    engine = CreateEngineFromDecision(startupDecision, activeModel.Id);
                    startupEngineToDispose = engine;
                    DebugLog.Log($"[App] Initializing engine '{engine.EngineId}' for model: {activeModel.Id}.");
                    DebugLog.LogDiagnostic(
                        "engine_init_started",
                        $"[App] Engine '{engine.EngineId}' initialization started.");

                    var engineInitStopwatch = Stopwatch.StartNew();
                    await Dispatcher.InvokeAsync(() =>
                        _viewModel.Status = LF(
                            "App_Status_InitializingAiModel_Format",
                            "Preparing speech recognition ({0})...",
                            TechnicalDisplayPolicy.ResolveModelDisplayName(activeModel.Id, activeModel.DisplayName)));
                    // The engine loads the model from the resolved path on the thread pool. Any
                    // exception here leads to the failure handling after the try block.
                    await Task.Run(() => engine.InitializeAsync(modelPath));

                    engineInitStopwatch.Stop();
                    // The loaded-model, engine and backend fields are set only after
                    // InitializeAsync succeeds. The failure and fallback branches overwrite them.
                    _loadedModelId = activeModel.Id;
                    _loadedModelArtifact = activeModel;
                    _loadedEngineId = engine.EngineId;
                    // The backend that actually loaded can differ from the one requested in the
                    // decision. The actual one is stored, and an accelerated mismatch is logged as
                    // a fallback and recorded against the model.
                    _activeBackendId = ResolveActualBackendId(engine, startupDecision);
                    if (Lorsabex.App.Windows.Startup.AppStartupPolicy.IsAcceleratedBackendMismatch(startupDecision, _activeBackendId))
                    {
                        var mismatchReason = $"Requested startup backend '{startupDecision.BackendId}' loaded '{_activeBackendId}' instead.";
                        DebugLog.LogDiagnostic(
                            "startup_acceleration_backend_mismatch",
                            $"[App] Startup acceleration backend mismatch. {mismatchReason}",
                            LogSeverity.Warning,
                            LogCategory.Engine,
                            "App",
                            "fallback");
                        RecordBackendActivationMismatch(activeModel, startupDecision, _activeBackendId, mismatchReason);
                    }
                    DebugLog.LogDiagnostic(
                        "engine_init_completed",
                        $"[App] Engine '{engine.EngineId}' initialized successfully.",
                        properties: new Dictionary<string, object?>
                        {
                            ["duration_ms"] = ElapsedMilliseconds(engineInitStopwatch),
                            ["process_start_to_engine_init_completed_ms"] = ElapsedStartupMilliseconds(),
                            ["engine_id"] = engine.EngineId,
                            ["model_id"] = activeModel.Id,
                            ["backend_id"] = _activeBackendId,
                            ["startup_route"] = startupRoute,
                            ["requested_backend"] = startupDecision.BackendId,
                            ["runtime_actual_backend"] = _activeBackendId
                        });
                }
                catch (Exception ex)
                {
                    startupEngineException = ex;
                }

                // Any exception from building the decision through the completion log ends up
                // here, including one thrown after InitializeAsync succeeded. The created engine
                // is disposed before a replacement is chosen.
                if (startupEngineException != null)
                {
                    startupEngineToDispose?.Dispose();
                    DebugLog.Log($"[App] CRITICAL: Engine initialization failed: {startupEngineException.Message}");
                    DebugLog.LogDiagnostic(
                        "engine_init_failed",
                        $"[App] Engine initialization failed: {startupEngineException.GetType().Name}: {startupEngineException.Message}",
                        LogSeverity.Error,
                        LogCategory.System,
                        "App",
                        "failure",
                        "ASR-INIT-001");
                    // The incident is recorded only when a lifecycle manager exists. Its dedupe
                    // key is "engine-init:" followed by the model id, so it is keyed per model.
                    if (_incidentLifecycleManager != null)
                    {
                        await _incidentLifecycleManager.RecordFailureAsync(
                            IncidentFailureClass.AsrTranscription,
                            "engine_init_failed",
                            LogSeverity.Error,
                            machineErrorCode: "ASR-INIT-001",
                            summary: $"ASR engine initialization failed for model '{activeModel.Id}': {startupEngineException.Message}",
                            evidenceLinks: new IncidentEvidenceLinks(new[] { "engine_init_started", "engine_init_failed" }),
                            dedupeKey: $"engine-init:{activeModel.Id}");
                    }
                    await Dispatcher.InvokeAsync(() => _viewModel.Status = LS("App_Status_AiEngineFailed", "Could not prepare speech recognition"));

                    // The next attempt is an installed fallback model, which returns its own
                    // engine, model, resolved runtime path and backend. Those replace the local
                    // variables and loaded-model fields.
                    var fallback = await TryInitializeInstalledFallbackModelAsync(activeModel);
                    if (fallback != null)
                    {
                        engine = fallback.Engine;
                        selectedModel = fallback.Model;
                        modelPath = fallback.RuntimeResolution.Path;
                        modelResolutionContext = fallback.RuntimeResolution.Context;
                        _loadedModelId = fallback.Model.Id;
                        _loadedModelArtifact = fallback.Model;
                        _loadedEngineId = fallback.Engine.EngineId;
                        _activeBackendId = fallback.BackendId;
                    }
                    else
                    {
                        // With no usable fallback, a FakeAsrEngine is initialized with "fake". The
                        // loaded model fields are cleared and the backend is set to "cpu", so a
                        // dictation session can still be created.
                        engine = new FakeAsrEngine();
                        await engine.InitializeAsync("fake");
                        _loadedModelId = null;
                        _loadedModelArtifact = null;
                        _loadedEngineId = engine.EngineId;
                        _activeBackendId = "cpu";
                    }
                }
            }
            else
            {
                // This status is shown only when a model was selected. With no selected model, no
                // fallback is attempted and the FakeAsrEngine is used straight away.
                if (selectedModel != null)
                {
                    await Dispatcher.InvokeAsync(() => _viewModel.Status = LS("App_Status_PreparingAi", "Preparing speech recognition..."));
                }

                // This covers a failed resolution, a download that was not started and a resolved
                // path missing on disk.
                var fallback = selectedModel == null ? null : await TryInitializeInstalledFallbackModelAsync(selectedModel);
                if (fallback != null)
                {
                    engine = fallback.Engine;
                    selectedModel = fallback.Model;
                    modelPath = fallback.RuntimeResolution.Path;
                    modelResolutionContext = fallback.RuntimeResolution.Context;
                    _loadedModelId = fallback.Model.Id;
                    _loadedModelArtifact = fallback.Model;
                    _loadedEngineId = fallback.Engine.EngineId;
                    _activeBackendId = fallback.BackendId;
                }
                else
                {
                    engine = new FakeAsrEngine();
                    await engine.InitializeAsync("fake");
                    _loadedModelId = null;
                    _loadedModelArtifact = null;
                    _loadedEngineId = engine.EngineId;
                    _activeBackendId = "cpu";
                }
            }

            // engine is non-null at this point because every branch above assigns it. The session
            // config takes its engine id from it, and language and dictionary language are
            // resolved from the final selected model, which may be the fallback or null (model
            // name "Default").
            _dictationSession = CreateDictationSession(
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
                    EngineId = engine!.EngineId,
                    ModelName = selectedModel?.DisplayName ?? "Default",
                    Language = ResolveSessionLanguage(selectedModel, engine.EngineId),
                    DictionaryLanguageCode = ResolveDictionaryLanguage(selectedModel)
                },
                selectedModel,
                _activeBackendId,
                engineInitializationMs: null);
            // The view model attaches to the session right after it is created, before the overlay
            // binder uses that session.
            _viewModel.AttachToDictationSession(_dictationSession);

            // Register model hot-swap event handler
            _modelManager.ActiveModelChanged += (s, model) => ScheduleActiveModelSwitch(model);

            // 2. Setup Sound Player
            var assetsBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            // Both sound files are loaded from the Assets folder next to the executable.
            var soundPlayer = new HotkeySoundPlayer(
                Path.Combine(assetsBase, "842411__moulaythami__switch-021.wav"),
                Path.Combine(assetsBase, "842462__moulaythami__switch-072.wav"));

            // 3. Register hotkey/button
            var audioCapturePrimeStopwatch = Stopwatch.StartNew();
            // ConfigureAwait(false) lets the rest of the method continue off the captured context.
            // That is why the UI steps that follow go through Dispatcher.InvokeAsync.
            var audioCapturePrimed = await new AudioCaptureStartupPrimer(CreateAudioCaptureService)
                .PrimeAsync(_settings.PreferredAudioInputDeviceId)
                .ConfigureAwait(false);
            audioCapturePrimeStopwatch.Stop();
            // A failed warm-up is logged as a warning and startup continues. The event name,
            // message, severity and outcome are all chosen from the boolean result.
            DebugLog.LogDiagnostic(
                audioCapturePrimed ? "audio_capture_startup_warmup_completed" : "audio_capture_startup_warmup_failed",
                audioCapturePrimed
                    ? "[App] Microphone capture endpoint startup warm-up completed."
                    : "[App] Microphone capture endpoint startup warm-up was unavailable; normal capture will retry on hotkey activation.",
                audioCapturePrimed ? LogSeverity.Info : LogSeverity.Warning,
                LogCategory.Audio,
                "App",
                audioCapturePrimed ? "success" : "unavailable",
                properties: new Dictionary<string, object?> { ["duration_ms"] = audioCapturePrimeStopwatch.Elapsed.TotalMilliseconds });

            var hotkeyRegistrationStopwatch = Stopwatch.StartNew();
            var hotkeyRegistered = false;
            // Registration runs on the UI thread through a scope object that holds the app and the
            // sound player. The result is copied out of the closure after the dispatcher call
            // finishes.
            await Dispatcher.InvokeAsync(() =>
            {
                // Register hotkey
                var registration = new InitializationScope { app = this, soundPlayer = soundPlayer };
                registration.RegisterHotkeys();
                hotkeyRegistered = registration.hotkeyRegistered;
            });
            hotkeyRegistrationStopwatch.Stop();
            // A failed registration is logged as an error with its own code but does not stop
            // startup. The later readiness event reports it as "hotkey_unavailable".
            DebugLog.LogDiagnostic(
                "hotkey_registration_completed",
                $"[App] Dictation hotkey registration completed. Registered={hotkeyRegistered}.",
                hotkeyRegistered ? LogSeverity.Info : LogSeverity.Error,
                LogCategory.System,
                "App",
                hotkeyRegistered ? "success" : "failure",
                hotkeyRegistered ? null : "TRIGGER-HOTKEY-001",
                properties: new Dictionary<string, object?>
                {
                    ["duration_ms"] = ElapsedMilliseconds(hotkeyRegistrationStopwatch),
                    ["process_start_to_hotkey_registration_completed_ms"] = ElapsedStartupMilliseconds(),
                    ["registered"] = hotkeyRegistered
                });

            var overlayWiringStopwatch = Stopwatch.StartNew();
            await Dispatcher.InvokeAsync(() =>
            {
                // Load preferred overlay theme
                _overlayController ??= new OverlayController(() => _viewModel?.TranscriptionOverlayStyle ?? TranscriptionOverlayStyle.ThinkingOrb);
                _hotkeyController.UiRecoveryRequested += OnRecordingUiRecoveryRequested;
                // The recovery delegate returns a completed false task when the hotkey controller
                // is null, so the overlay can call it either way.
                DictationOverlayBinder.Bind(
                    _dictationSession,
                    _overlayController,
                    () => _hotkeyController?.RecoverCancelledAsync() ?? Task.FromResult(false),
                    _hotkeyController?.RecoveryWindow,
                    ShowMicrophoneRecoveryAsync);
            });
            overlayWiringStopwatch.Stop();
            DebugLog.LogDiagnostic(
                "overlay_wiring_completed",
                "[App] Prewarmed overlay and dictation wiring completed.",
                properties: new Dictionary<string, object?>
                {
                    ["duration_ms"] = ElapsedMilliseconds(overlayWiringStopwatch),
                    ["process_start_to_overlay_wiring_completed_ms"] = ElapsedStartupMilliseconds()
                });
            // This event records the final engine, model and backend, which may be a fallback or
            // the FakeAsrEngine, along with whether the hotkey registered.
            DebugLog.LogDiagnostic(
                "dictation_ready",
                "[App] Dictation is ready.",
                LogSeverity.Info,
                LogCategory.System,
                "App",
                hotkeyRegistered ? "ready" : "hotkey_unavailable",
                properties: new Dictionary<string, object?>
                {
                    ["process_start_to_dictation_ready_ms"] = ElapsedStartupMilliseconds(),
                    ["engine_id"] = engine!.EngineId,
                    ["model_id"] = selectedModel?.Id,
                    ["backend_id"] = _activeBackendId,
                    ["hotkey_registered"] = hotkeyRegistered
                });

            // Background acceleration starts only when a model and a non-blank path exist. That
            // path may come from a fallback, and a path that did not exist on disk can still pass
            // this check.
            if (selectedModel != null && !string.IsNullOrWhiteSpace(modelPath))
            {
                if (_viewModel?.ModelSelectionMode == ModelSelectionMode.Auto)
                {
                    // In Auto mode the setup bar moves to 82 here, just before the acceleration
                    // work starts in the background.
                    await Dispatcher.InvokeAsync(() => _viewModel.UpdateAutoSetup(
                        "Testing transcription performance on this device.",
                        82));
                }

                StartAccelerationInitializationInBackground(selectedModel!, modelPath, modelResolutionContext);
            }
            else if (_viewModel?.ModelSelectionMode == ModelSelectionMode.Auto)
            {
                // In Auto mode without a usable model, auto setup ends with an error pointing the
                // user to the network or to manual model choice.
                await Dispatcher.InvokeAsync(() => _viewModel.FailAutoSetup(
                    "Automatic setup could not prepare a local transcription model. Check your network connection or choose a model manually."));
            }

            // These repeat the calls made before the access check, just before the startup update
            // check.
            EnsureUpdateService();
            EnsureAutomaticUpdateCoordinator();
            // The update check is not awaited, so the completion logs below do not wait for it.
            CheckForUpdatesOnStartupAsync();

            DebugLog.Log("[App] Background initialization complete.");
            DebugLog.LogDiagnostic("background_init_completed", "[App] Background initialization completed.");
        }
        catch (Exception ex)
        {
            // This catch sees only exceptions that earlier stages did not handle themselves. It
            // logs APP-INIT-001 and sets the status on the UI thread, and it does not rethrow.
            DebugLog.Log($"[App] Background initialization error: {ex.Message}");
            DebugLog.LogDiagnostic(
                "background_init_failed",
                $"[App] Background initialization failed: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Error,
                LogCategory.System,
                "App",
                "failure",
                "APP-INIT-001");
            await Dispatcher.InvokeAsync(() => _viewModel.Status = "Initialization Error");
        }
    }
}
