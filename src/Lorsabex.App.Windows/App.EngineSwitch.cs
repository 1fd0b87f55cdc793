/*
 * Switches the active speech-recognition model. A semaphore lets one switch run at a time. The
 * switch decides whether a reload is needed and waits until the current dictation session is idle.
 * It then makes sure the model files exist, reporting download progress, and initializes a new
 * engine on a worker thread. Finally it builds a new dictation session and commits it under
 * `_modelSwitchLock` on the dispatcher. A depth counter brackets the whole switch so other code
 * can ask whether one is running, and a queued recording is retried when that depth returns to
 * zero. Failures are logged with structured diagnostic fields and shown as status text, while
 * cancellation is only logged.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Startup;
using Lorsabex.App.Windows.Tray;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Updates;
using NAudio.CoreAudioApi;

namespace Lorsabex.App.Windows;

public
    partial class App : System.Windows.Application
{
    /// <summary>
    /// The coordinator gets the two-second cleanup timeout, and each of its messages goes to the
    /// debug log with an "[App]" prefix.
    /// </summary>
    private readonly ShutdownCoordinator _shutdownCoordinator = new ShutdownCoordinator(ShutdownCleanupTimeout, message => DebugLog.Log($"[App] {message}"));
    private readonly TrayExitCommandDispatcher _trayExitCommandDispatcher = new TrayExitCommandDispatcher();
    /// <summary>
    /// Starts as the shared pass-through instance; the field is not readonly, so it can be replaced
    /// later.
    /// </summary>
    private ITranscriptTransformationPipeline _transcriptTransformationPipeline = PassThroughTranscriptTransformationPipeline.Instance;
    /// <summary>
    /// Initial and maximum count of 1, so at most one model switch body runs at a time and other
    /// callers wait on WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _modelSwitchSemaphore = new(1, 1);
    /// <summary>
    /// Starts as "cpu"; it feeds the reload decision and the "backend" field of failure
    /// diagnostics.
    /// </summary>
    private string _activeBackendId = "cpu";
    private ITranscriptionPathDecider _pathDecider = new WindowsTranscriptionPathDecider();
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _appSessionId = Guid.NewGuid().ToString("N");
    private readonly Stopwatch _startupStopwatch = Stopwatch.StartNew();
    private static readonly TimeSpan ShutdownCleanupTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ShutdownWatchdogTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DefaultAppControlMonitorInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan AppControlHttpTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ModelHttpTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan TelemetryHeartbeatInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan TelemetryQueueFlushInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ModelSwitchDebounceInterval = TimeSpan.FromMilliseconds(400);

    private async Task OnActiveModelChangedAsync(ModelMetadata model, CancellationToken ct)
    {
        var currentModel = model;
        // A null model returns before the semaphore is taken, so the finally block never runs for
        // it.
        if (currentModel is null)
        {
            return;
        }

        // The semaphore is taken before the try, so a cancelled wait throws straight out without
        // touching the switch depth or releasing.
        await _modelSwitchSemaphore.WaitAsync(ct);
        BeginEngineSwitch();
        try
        {
            // Computed once and reused by both policy calls and by the skip test below.
            bool artifactIsSame = ModelArtifactIdentity.IsSame(_loadedModelArtifact, currentModel);
            var decision = AppStartupPolicy.BuildModelSwitchDecision(
                _loadedModelId,
                currentModel,
                DecidePathForCurrentAccelerationPolicy,
                artifactIsSame);
            var currentEngineState = _dictationSession?.EngineState;
            // The re-init is skipped only when the policy sees no reload need, the artifact is
            // unchanged, and a session exists whose engine state is neither Uninitialized nor
            // Error. The finally block still runs on that early return.
            if (!AppStartupPolicy.ShouldReloadForAccelerationPolicy(
                    _loadedModelId,
                    currentModel,
                    _loadedEngineId,
                    _activeBackendId,
                    currentEngineState,
                    decision,
                    artifactIsSame)
                && artifactIsSame
                && _dictationSession != null
                && _dictationSession.EngineState != AsrEngineState.Uninitialized
                && _dictationSession.EngineState != AsrEngineState.Error)
            {
                DebugLog.Log($"[App] Skipping redundant engine re-init for already loaded model '{currentModel.Id}' (state={_dictationSession.EngineState}).");
                await SwitchModelAsync(currentModel);
                return;
            }

            DebugLog.Log($"[App] Model change detected: {currentModel.Id}. Preparing to switch engine...");
            await Dispatcher.InvokeAsync(() => _viewModel.Status = "Checking model...");
            // ConfigureAwait(false) lets the code after this point run off the UI thread, which is
            // why every view-model update below goes through Dispatcher.InvokeAsync.
            await WaitForInactiveSessionBeforeEngineSwapAsync("model/backend switch", ct).ConfigureAwait(false);

            // Comparing with `!= true` treats a null `_modelManager` the same as a missing model.
            if (_modelManager?.IsModelAvailable(currentModel) != true)
            {
                DebugLog.Log(
                    $"[App] Model '{currentModel.Id}' is not installed; keeping the user's selection and waiting for explicit download.",
                    LogSeverity.Warning,
                    LogCategory.System);
                await Dispatcher.InvokeAsync(() => _viewModel.Status = "Missing Model");
                return;
            }

            var progress = new Progress<double>(p => Dispatcher.InvokeAsync(() =>
            {
                // Clamps to 0–100 after rounding away from zero; for example, p = 0.425 gives
                // 42.5, which rounds to 43.
                var percent = (int)Math.Max(0, Math.Min(100, Math.Round(p * 100, MidpointRounding.AwayFromZero)));
                _viewModel.Status = $"Downloading model ({percent}%)";
                if (_viewModel.ModelSelectionMode == ModelSelectionMode.Auto)
                {
                    // The setup value is 10 + percent × 0.6, for example 35.8 at 43%, running from
                    // 10 at 0% to 70 at 100%.
                    _viewModel.UpdateAutoSetup($"Preparing transcription files ({percent}%).", Math.Min(80, 10 + (percent * 0.6)));
                }
            }));

            var modelPath = await Task.Run(() => _modelManager?.EnsureModelAvailableAsync(currentModel, progress, ct), ct);
            // A null result from EnsureModelAvailableAsync falls back to the manager's stored path
            // for the model id.
            if (modelPath is null)
            {
                modelPath = _modelManager.GetModelPath(currentModel.Id);
            }

            // Either a file or a directory counts as a valid model path.
            if (string.IsNullOrEmpty(modelPath) || (!File.Exists(modelPath) && !Directory.Exists(modelPath)))
            {
                DebugLog.Log($"[App] Model path not found for {currentModel.Id}");
                await Dispatcher.InvokeAsync(() => _viewModel.Status = "Missing bundled model");
                return;
            }

            var newEngine = CreateEngineFromDecision(decision, currentModel.Id);
            DebugLog.Log($"[App] Initializing new engine '{newEngine.EngineId}' for model: {currentModel.Id}");
            DebugLog.LogDiagnostic(
                "engine_init_started",
                $"[App] Engine '{newEngine.EngineId}' initialization started for model switch.",
                LogSeverity.Info,
                LogCategory.System,
                "App");
            await Dispatcher.InvokeAsync(() => _viewModel.Status = "Initializing...");
            var initStopwatch = Stopwatch.StartNew();
            // If initialization fails or is cancelled, the new engine is disposed before the
            // exception reaches the outer handlers.
            try
            {
                await Task.Run(() => newEngine.InitializeAsync(modelPath, ct), ct);
            }
            catch
            {
                newEngine.Dispose();
                throw;
            }
            initStopwatch.Stop();
            DebugLog.LogDiagnostic(
                "engine_init_completed",
                $"[App] Engine '{newEngine.EngineId}' initialized for model switch.",
                LogSeverity.Info,
                LogCategory.System,
                "App");
            // Resolved from the initialized engine together with the decision, so the recorded
            // backend can differ from the one that was requested.
            var actualBackendId = ResolveActualBackendId(newEngine, decision);
            DictationSession newSession;
            // If the session cannot be built, the already initialized engine is disposed so it is
            // not left behind.
            try
            {
                newSession = CreateDictationSession(
                    newEngine,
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
                        EngineId = newEngine.EngineId,
                        ModelName = currentModel.DisplayName,
                        Language = ResolveSessionLanguage(currentModel, newEngine.EngineId),
                        DictionaryLanguageCode = ResolveDictionaryLanguage(currentModel)
                    },
                    currentModel,
                    actualBackendId,
                    initStopwatch.ElapsedMilliseconds);
            }
            catch
            {
                newEngine.Dispose();
                throw;
            }

            // Status becomes "Ready" on the dispatcher, and the commit of engine, session, path
            // and backend then runs under `_modelSwitchLock` in the same dispatcher call.
            await Dispatcher.InvokeAsync(() =>
            {
                _viewModel.Status = "Ready";
                _dashboardViewModel?.AccelerationViewModel.SetStatusMessage("Hardware acceleration is active.");
                lock (_modelSwitchLock)
                {
                    new ModelSwitchSessionScope
                    {
                        modelSwitch = new ModelSwitchScope { app = this, model = currentModel, ct = ct },
                        newEngine = newEngine,
                        newSession = newSession,
                        modelPath = modelPath,
                        actualBackendId = actualBackendId
                    }.CommitSession();
                }
            });
            DebugLog.Log("[App] Model switch complete.");
            // Read after the commit so the published runtime details match the committed model.
            var runtimeResolution = _modelManager.GetModelRuntimeResolution(currentModel.Id);
            await Dispatcher.InvokeAsync(() =>
            {
                PublishModelRuntimeResolution(currentModel, runtimeResolution);
                UpdateTrayStatus();
            });
        }
        catch (OperationCanceledException)
        {
            // Any cancellation after the semaphore is taken lands here; it is only logged and the
            // status text is left as it was.
            DebugLog.Log($"[App] Model switch cancelled before initialization completed: {model.Id}");
        }
        catch (Exception ex)
        {
            var reason = "model_switch_failed";
            var message = $"[App] Error during model switch: {ex.GetType().Name}: {ex.Message}";
            var severity = LogSeverity.Error;
            var category = LogCategory.System;
            var component = "App";
            var outcome = "failure";
            var fields = new Dictionary<string, object?>
            {
                ["operation"] = "model-switch",
                ["modelId"] = model.Id,
                ["engineId"] = model.EngineId,
                ["backend"] = _activeBackendId,
                ["failureCategory"] = ex is ModelAcquisitionException acquisitionFailure ? acquisitionFailure.State.ToString() : "EngineSwitchFailed",
                ["userImpact"] = "model-switch-failed",
                ["recoverable"] = true,
                ["fallbackUsed"] = _dictationSession is not null
            };
            DebugLog.LogDiagnostic(reason, message, severity, category, component, outcome, null, null, fields);
            await Dispatcher.InvokeAsync(() => _viewModel.Status = "Initialization Error");
            await Dispatcher.InvokeAsync(() =>
            {
                PublishCurrentModelRuntimeFailure();
                UpdateTrayStatus();
            });
        }
        finally
        {
            // Runs on every path after the semaphore is taken, including the skip and
            // missing-model returns; the depth is ended before the semaphore is released.
            EndEngineSwitch();
            _modelSwitchSemaphore.Release();
        }
    }

    private bool IsEngineSwitchInProgress()
    {
        // Volatile.Read lets any thread see the latest depth without taking a lock.
        return Volatile.Read(ref _engineSwitchDepth) > 0;
    }

    private void BeginEngineSwitch()
    {
        Interlocked.Increment(ref _engineSwitchDepth);
    }

    private void EndEngineSwitch()
    {
        // If more ends than begins push the count below zero, it is reset to 0 and handled as an
        // idle state.
        var depth = Interlocked.Decrement(ref _engineSwitchDepth);
        if (depth < 0)
        {
            Interlocked.Exchange(ref _engineSwitchDepth, 0);
            depth = 0;
        }

        if (depth == 0)
        {
            // Not awaited; a queued recording is retried only when the last overlapping switch
            // finishes.
            Dispatcher.InvokeAsync(() => _hotkeyController?.TryStartQueuedRecordingIfReady());
        }
    }

    private async Task WaitForInactiveSessionBeforeEngineSwapAsync(string operationName, CancellationToken ct)
    {
        var logged = false;
        // Session state is read on the dispatcher and polled every 100 ms. A null session ends the
        // wait at once, while an active or calibration-reserved session keeps it going.
        // Cancellation throws from Task.Delay.
        while (await Dispatcher.InvokeAsync(() => _dictationSession is { IsActive: true } or { IsCalibrationReserved: true }))
        {
            // The wait is logged once per call, not on every poll.
            if (!logged)
            {
                DebugLog.Log($"[App] Waiting for active dictation session to finish before {operationName}.");
                logged = true;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(100), ct).ConfigureAwait(false);
        }
    }

    internal static
        void ExecuteShowWindowCommand(ICommand? command)
    {
        // A null command, or one whose CanExecute(null) is false, is ignored without any error;
        // the command always runs with a null parameter.
        if (command != null && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// Bundles the engine, model, runtime resolution and backend id into one value, and the record
    /// gives it value equality.
    /// </summary>
    private sealed record StartupFallbackInitialization(
        IAsrEngine Engine,
        ModelMetadata Model,
        ModelRuntimeResolution RuntimeResolution,
        string BackendId);
}
