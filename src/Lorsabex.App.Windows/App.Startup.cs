/*
 * Starts the WPF application. It applies global UI behavior, builds the service provider, looks
 * for crash artifacts from earlier runs, and lets only one instance continue before the base
 * startup runs. It then attaches process-wide and dispatcher exception handlers that log and try
 * to write crash artifacts, builds the UI shell, starts a UI hang monitor, and hands engine
 * initialization to a background task so the window appears without waiting for it. The two
 * private helpers serve that background path: one installs missing acceleration components and
 * revalidates, and the other tries installed models in turn when the automatically chosen model
 * fails to start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Lorsabex.App.Windows.Composition;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Localization;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Startup;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows
{
    public partial class App : Application
    {
        /// <summary>
        /// WPF does not await this async void override, so the base startup and both exception
        /// handlers are hooked before the first await. The try block guards the shell build and
        /// everything after it.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Runs before any window or service exists, so no UI element is built before these
            // settings are in place.
            LorsabexToolTip.ConfigureGlobalTiming();
            TextInputMouseWheelNavigation.Register();

            // Created before the single-instance check, which is why the redirect path below calls
            // DisposeServices before shutting down.
            _services = AppServiceRegistration.CreateServiceProvider();

            DebugLog.LogDiagnostic(
                "app_startup_started",
                "[App] Application startup started.");

            CrashArtifactService crashArtifactService = new();
            // The list is used twice: it is logged here, and once the shell is ready the crash
            // manager is opened if it is not empty. The Count check guards the [0] index used for
            // latestArtifactId.
            IReadOnlyList<CrashArtifact> discoveredCrashArtifacts = crashArtifactService.DiscoverUnreviewed();
            if (discoveredCrashArtifacts.Count > 0)
            {
                DebugLog.LogDiagnostic(
                    "crash_artifacts_discovered",
                    $"[App] Discovered {discoveredCrashArtifacts.Count} retained crash artifact(s).",
                    LogSeverity.Warning,
                    LogCategory.System,
                    component: "App",
                    result: "discovered",
                    properties: new Dictionary<string, object?>
                    {
                        ["artifactCount"] = discoveredCrashArtifacts.Count,
                        ["latestArtifactId"] = discoveredCrashArtifacts[0].ArtifactId
                    });
            }

            _singleInstanceService = new SingleInstanceService();
            // A failed acquire means another process holds AppGuid. This process then signals that
            // instance, releases its services and asks for shutdown. It returns before
            // base.OnStartup and before any handler is attached.
            if (!_singleInstanceService.TryAcquire(AppGuid))
            {
                _singleInstanceService.SignalOtherInstance(AppGuid);
                DebugLog.LogDiagnostic(
                    "single_instance_redirected",
                    "[App] Existing instance detected; redirecting to active instance.");

                DisposeServices();
                RequestShutdown("single-instance-redirect");
                return;
            }

            // Dispatcher.Invoke runs the callback on the UI thread. The shell is activated only
            // when there is no main window or it is hidden, so a visible window is left alone.
            _singleInstanceService.WaitForSignal(AppGuid, () =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (MainWindow == null || !MainWindow.IsVisible)
                        ActivateShell();
                });
            });

            base.OnStartup(e);

            // Global Exception Handling
            AppDomain.CurrentDomain.UnhandledException += (s, ex) => {
                // isRuntimeTerminating is true only when the process is terminating and the thrown
                // object is an ExecutionEngineException. The same test decides below whether
                // HandleCriticalError runs.
                DebugLog.LogDiagnostic(
                    "unhandled_appdomain_exception",
                    $"[UNHANDLED EXCEPTION] {ex.ExceptionObject?.GetType().Name ?? "UnknownException"}",
                    LogSeverity.Error,
                    LogCategory.System,
                    component: "App",
                    result: "unhandled",
                    errorCode: DiagnosticErrorCodeRegistry.CrashArtifactCapture,
                    properties: new Dictionary<string, object?>
                    {
                        ["isTerminating"] = ex.IsTerminating,
                        ["isRuntimeTerminating"] = ex.IsTerminating && ex.ExceptionObject is ExecutionEngineException
                    });
                CrashArtifactService artifactService = new();
                CrashArtifact? artifact = null;
                // ExceptionObject is typed as object and need not be an Exception. In that case
                // only a best-effort minidump is attempted.
                if (ex.ExceptionObject is Exception exception)
                {
                    // A failed write is logged and swallowed so that the handler itself does not
                    // throw while the process may already be going down.
                    try { artifact = artifactService.Write(exception, "appdomain-unhandled"); }
                    catch (Exception writeException)
                    {
                        DebugLog.LogDiagnostic(
                            "crash_artifact_write_failed",
                            $"[App] Crash artifact write failed: {writeException.GetType().Name}.",
                            LogSeverity.Error,
                            LogCategory.System,
                            component: "App",
                            result: "failure",
                            errorCode: DiagnosticErrorCodeRegistry.CrashArtifactCapture);
                    }
                }
                else
                {
                    try { artifactService.WriteMinidumpBestEffort(); }
                    catch (Exception writeException)
                    {
                        DebugLog.LogDiagnostic(
                            "crash_artifact_write_failed",
                            $"[App] Rust crash artifact write failed: {writeException.GetType().Name}.",
                            LogSeverity.Error,
                            LogCategory.System,
                            component: "App",
                            result: "failure",
                            errorCode: DiagnosticErrorCodeRegistry.CrashArtifactRustWrite);
                    }
                }

                errorReport();
                // In the terminating ExecutionEngineException case the critical-error handling is
                // skipped. Otherwise a non-Exception object is wrapped in a plain
                // Exception("Unknown error").
                if (!(ex.IsTerminating && ex.ExceptionObject is ExecutionEngineException))
                    HandleCriticalError(ex.ExceptionObject as Exception ?? new Exception("Unknown error"));
            };
            this.DispatcherUnhandledException += (s, ex) => {
                // Matches on the simple type name string, so any exception type with that name
                // qualifies, whatever its namespace.
                if (ex.Exception.GetType().Name == "LanguageChangeAfterDisposalException")
                {
                    DebugLog.LogDiagnostic(
                        "language_change_after_disposal_suppressed",
                        "[App] Suppressed a localization observer update for a window that closed during a culture change.",
                        LogSeverity.Warning,
                        LogCategory.UI,
                        component: "Localization",
                        result: "degraded",
                        errorCode: DiagnosticErrorCodeRegistry.UiLanguageProperty);
                    // Marking it handled and returning skips the crash artifact and the error
                    // report for this benign case.
                    ex.Handled = true;
                    return;
                }

                // Any other dispatcher exception is logged, captured as an artifact and reported.
                // ex.Handled is left unset on this path.
                DebugLog.LogDiagnostic(
                    "ui_dispatcher_exception",
                    $"[UI EXCEPTION] {ex.Exception.GetType().Name}",
                    LogSeverity.Error,
                    LogCategory.System,
                    component: "App",
                    result: "unhandled",
                    errorCode: DiagnosticErrorCodeRegistry.CrashArtifactCapture);
                CrashArtifact? artifact = null;
                try { artifact = new CrashArtifactService().Write(ex.Exception, "ui-dispatcher-unhandled"); }
                catch (Exception writeException)
                {
                    DebugLog.LogDiagnostic(
                        "crash_artifact_write_failed",
                        $"[App] Crash artifact write failed: {writeException.GetType().Name}.",
                        LogSeverity.Error,
                        LogCategory.System,
                        component: "App",
                        result: "failure",
                        errorCode: DiagnosticErrorCodeRegistry.CrashArtifactCapture);
                }

                errorReport();
            };

            try {
                await InitializeUiShellAsync();

                // Built only after the shell is up. A hang is recorded by writing an artifact for
                // a freshly created TimeoutException tagged "ui-dispatcher-hang".
                _uiHangMonitor = new UiHangMonitor(Dispatcher, () =>
                {
                    try
                    {
                        CrashArtifact artifact = new CrashArtifactService().Write(
                            new TimeoutException(), "ui-dispatcher-hang");
                        DebugLog.LogDiagnostic(
                            "ui_hang_artifact_written",
                            $"[App] UI hang artifact {artifact.ArtifactId} was written.",
                            LogSeverity.Error,
                            LogCategory.System,
                            component: "App",
                            result: "written",
                            properties: new Dictionary<string, object?>
                            {
                                ["artifactId"] = artifact.ArtifactId
                            });
                    }
                    catch (Exception writeException)
                    {
                        // This failure log uses a literal error code, unlike the registry
                        // constants used elsewhere in this method.
                        DebugLog.LogDiagnostic(
                            "ui_hang_artifact_write_failed",
                            $"[App] UI hang artifact write failed: {writeException.GetType().Name}.",
                            LogSeverity.Error,
                            LogCategory.System,
                            component: "App",
                            result: "failed",
                            errorCode: "DIAG-CRASH-001");
                    }
                });

                if (discoveredCrashArtifacts.Count > 0)
                {
                    // BeginInvoke queues the crash manager to open after the current dispatcher
                    // work finishes, not inline during startup.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        OpenCrashManager();
                    }));
                }

                // Set on the UI thread before the background work starts, so this text shows until
                // that work updates it.
                _viewModel.Status = "Initializing...";

                DebugLog.LogDiagnostic(
                    "background_init_started",
                    "[App] Background initialization started.");

                // Initialize Engine and critical services in background
                _ = System.Threading.Tasks.Task.Run(InitializeApplicationAsync);

                DebugLog.Log("[App] OnStartup complete (Background init started).");
                DebugLog.LogDiagnostic(
                    "ui_startup_completed",
                    "[App] UI startup completed.",
                    properties: new Dictionary<string, object?>
                    {
                        ["process_start_to_ui_startup_completed_ms"] = ElapsedStartupMilliseconds()
                    });
                DebugLog.LogDiagnostic(
                    "app_startup_completed",
                    "[App] Application startup completed.");
            }
            catch (Exception ex)
            {
                DebugLog.LogDiagnostic(
                    "app_startup_failed",
                    $"[App] Application startup failed: {ex.GetType().Name}: {ex.Message}",
                    LogSeverity.Error,
                    LogCategory.System,
                    component: "App",
                    result: "failure",
                    errorCode: "APP-STARTUP-001");
                HandleCriticalError(ex);
            }
        }

        /// <summary>
        /// Returns the input result unchanged unless model selection is Auto and both the repair
        /// and download feature flags are on. A null _viewModel makes the ?. comparison unequal to
        /// Auto, which also returns early.
        /// </summary>
        private async Task<AccelerationStartupResult> EnsureAccelerationBackgroundPrepData(AccelerationStartupResult result, CancellationToken ct, IAccelerationOrchestrator orchestrator)
        {
            if (_viewModel?.ModelSelectionMode != ModelSelectionMode.Auto ||
                !result.FeatureFlags.EnableComponentRepair ||
                !result.FeatureFlags.EnableComponentDownloads)
            {
                return result;
            }

            // The progress bar spans 86 to 94 while components download, then jumps to 95. For
            // example, a report of 0.5 gives 86 + 0.5 * 8 = 90.
            const int downloadPhaseStartPercent = 86;
            const int downloadPhaseWeightPercent = 8;
            const int finalPhasePercent = 95;

            // Only components that are missing from the app and can be installed from it without
            // admin rights or a restart are attempted.
            List<AccelerationCapability> installableCapabilities = result.Capabilities
                .Where(c =>
                    c.Status == AccelerationStatus.MissingAppComponent &&
                    c.CanInstallFromApp &&
                    !c.RequiresAdmin &&
                    !c.RequiresRestart)
                .ToList();

            if (installableCapabilities.Count == 0)
                return result;

            foreach (AccelerationCapability capability in installableCapabilities)
            {
                // Cancellation is checked before each component. The same token is also passed
                // into RepairAsync.
                ct.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(() => _viewModel!.UpdateAutoSetup("Preparing performance improvements.", downloadPhaseStartPercent));

                var componentProgress = new Progress<double>(value =>
                {
                    // Values are clamped to [0, 1]. A stray report of 1.7 becomes 1.0, giving 94
                    // percent and the label 100 percent.
                    double boundedValue = Math.Max(0.0, Math.Min(1.0, value));
                    // The UI update is posted without awaiting, so progress reporting never blocks
                    // the repair.
                    _ = Dispatcher.InvokeAsync(() => _viewModel!.UpdateAutoSetup(
                        $"Preparing performance improvements ({boundedValue:P0}).",
                        downloadPhaseStartPercent + boundedValue * downloadPhaseWeightPercent));
                });
                var repairResult = await orchestrator.RepairAsync(capability.CapabilityId, componentProgress, ct)
                    .ConfigureAwait(false);
                // A failed repair is only logged. The loop moves on to the next component and the
                // final revalidation still runs.
                if (!repairResult.Succeeded)
                {
                    DebugLog.LogDiagnostic(
                        "auto_setup_acceleration_repair_failed",
                        $"[AutoSetup] Acceleration component repair failed for {capability.CapabilityId}: {repairResult.ErrorMessage}",
                        LogSeverity.Warning,
                        LogCategory.System,
                        component: "AutoSetup",
                        result: "failure");
                }
            }

            await Dispatcher.InvokeAsync(() => _viewModel!.UpdateAutoSetup("Finishing performance setup.", finalPhasePercent));
            // Full validation runs again and its fresh result replaces the one passed in, whether
            // or not any repair succeeded.
            return (await orchestrator.InitializeAsync(AccelerationStartupMode.FullValidation, ct).ConfigureAwait(false));
        }

        /// <summary>
        /// Returns an initialized engine for the first installed candidate that starts, or null.
        /// Automatic selection alone may substitute a model, so manual mode or a missing model
        /// manager returns null immediately.
        /// </summary>
        private async Task<StartupFallbackInitialization?> TryInitializeInstalledFallbackModelAsync(
            ModelMetadata failedModel)
        {
            if (_modelManager == null || _viewModel?.ModelSelectionMode != ModelSelectionMode.Auto)
                return null;

            // The candidate list is built from the current automatic selection, filtered by the
            // model manager's availability check.
            IReadOnlyList<ModelMetadata> installedFallbackCandidates = AppStartupPolicy
                .BuildInstalledModelFallbackCandidates(
                    _viewModel.EvaluateAutomaticModelSelection(),
                    _modelManager.IsModelAvailable);

            foreach (ModelMetadata fallbackModel in installedFallbackCandidates)
            {
                IAsrEngine? fallbackEngine = null;
                try
                {
                    ModelRuntimeResolution? runtimeResolution = _modelManager.GetModelRuntimeResolution(fallbackModel.Id);
                    // A runtime path can be either a file or a directory. When neither exists, the
                    // model is marked unavailable and the next candidate is tried without building
                    // an engine.
                    if (runtimeResolution is null ||
                        (!File.Exists(runtimeResolution.Path) && !Directory.Exists(runtimeResolution.Path)))
                    {
                        await Dispatcher.InvokeAsync(() => _viewModel.MarkModelUnavailable(
                            fallbackModel.Id,
                            AppText.Get("ModelMessage.Unavailable", fallbackModel.DisplayName)));
                        continue;
                    }

                    // Each candidate gets its own path decision from hardware info and the saved
                    // acceleration preference. Automatic is used when no settings are loaded.
                    TranscriptionPathDecision fallbackDecision = AppStartupPolicy.BuildInitialStartupDecision(
                        fallbackModel,
                        _viewModel.HardwareInfo,
                        _settings?.AccelerationPreference ?? AccelerationPreference.Automatic,
                        _pathDecider);
                    fallbackEngine = CreateEngineFromDecision(fallbackDecision, fallbackModel.Id);
                    // Runs engine initialization through Task.Run so it starts on a thread-pool
                    // thread.
                    await Task.Run(() => fallbackEngine.InitializeAsync(runtimeResolution.Path));
                    // Read after initialization so the logged and returned backend reflects what
                    // the engine actually chose.
                    string fallbackBackendId = ResolveActualBackendId(fallbackEngine, fallbackDecision);

                    // Selection and the settings save run together on the UI thread, so the saved
                    // settings name the fallback model.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _viewModel.SelectModel(
                            fallbackModel,
                            ModelSelectionMode.Auto,
                            AppText.Get(
                                "ModelMessage.FallbackLoaded",
                                failedModel.DisplayName,
                                fallbackModel.DisplayName));
                        SaveAppSettings();
                    });
                    DebugLog.LogDiagnostic(
                        "model_selection_startup_fallback",
                        $"[App] Automatic startup fell back from '{failedModel.Id}' to installed model '{fallbackModel.Id}'.",
                        LogSeverity.Warning,
                        LogCategory.Engine,
                        component: "App",
                        result: "fallback",
                        properties: new Dictionary<string, object?>
                        {
                            ["failedModelId"] = failedModel.Id,
                            ["fallbackModelId"] = fallbackModel.Id,
                            ["backendId"] = fallbackBackendId
                        });
                    return new StartupFallbackInitialization(
                        fallbackEngine,
                        fallbackModel,
                        runtimeResolution,
                        fallbackBackendId);
                }
                catch (Exception fallbackEx)
                {
                    // Disposes a partly initialized engine before moving on. It is still null if
                    // CreateEngineFromDecision threw. This path uses a different message key from
                    // the missing-path case above.
                    fallbackEngine?.Dispose();
                    await Dispatcher.InvokeAsync(() => _viewModel.MarkModelUnavailable(
                        fallbackModel.Id,
                        AppText.Get("ModelMessage.InstalledUnavailable", fallbackModel.DisplayName)));
                    DebugLog.LogDiagnostic(
                        "model_selection_startup_fallback_failed",
                        $"[App] Installed fallback model '{fallbackModel.Id}' failed to initialize: {fallbackEx.GetType().Name}: {fallbackEx.Message}",
                        LogSeverity.Warning,
                        LogCategory.Engine,
                        component: "App",
                        result: "failure");
                }
            }

            // Reached when the list is empty or every candidate was missing or failed to
            // initialize.
            return null;
        }
    }
}
