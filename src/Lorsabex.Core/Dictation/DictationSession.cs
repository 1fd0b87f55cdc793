/*
 * Runs one dictation at a time. Start subscribes to the capture and engine events and buffers any
 * microphone frames that arrive before the engine session is running, then streams frames to the
 * engine. StopAsync drains tail audio, finalizes and transforms the transcript, prepares it for
 * the observed destination and delivers it. CancelAsync finalizes in the background and keeps the
 * text so it can be recovered later. A single lock guards the active flag, calibration
 * reservation, recoverable transcript, cancel token and destination context. A per-session metrics
 * object is filled throughout; CompleteMetrics closes it by emitting summaries, incidents,
 * telemetry and usage, then clears it.
 */
using System.Text.Json;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Destinations;
using Lorsabex.Core.Output;
using Lorsabex.Core.Platform;
using Lorsabex.Core.Usage;

namespace Lorsabex.Core.Dictation;

/// <summary>
/// Orchestrates a complete dictation session from microphone capture to inserted text.
/// </summary>
public sealed class DictationSession : IDictationSession, IDisposable
{
    /// <summary>
    /// Dispose disposes the engine and the capture service along with the session, so the session
    /// owns both objects passed in.
    /// </summary>
    private readonly IAsrEngine _engine;
    private readonly ITranscriptSink _sink;
    private readonly IOutputRouter _outputRouter;
    private readonly IInsertionModeProvider _insertionModeProvider;
    private readonly IMetricsRecorder _metricsRecorder;
    private readonly IAudioCaptureService _audioCaptureService;
    private readonly IHistoryService _historyService;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Optional; when it is null, PersistIncidentIfNeeded returns at once and no incident is
    /// recorded for failed sessions.
    /// </summary>
    private readonly IIncidentLifecycleManager? _incidentLifecycleManager;
    /// <summary>
    /// The watchdog and its context are both required for the runtime check; if either is missing,
    /// EvaluateRuntimePerformance does nothing.
    /// </summary>
    private readonly IBackendRuntimePerformanceWatchdog? _runtimePerformanceWatchdog;
    private readonly BackendRuntimePerformanceContext? _runtimePerformanceContext;
    private readonly IPrivacySettings _settings;
    private readonly IUsageSessionRecorder _usageSessionRecorder;
    private readonly ITranscriptTransformationPipeline _transformationPipeline;
    private readonly IDestinationContextService _destinationContextService;
    private readonly IDictationOutputPreparer _outputPreparer;
    private readonly IDictationDeliveryCoordinator _deliveryCoordinator;
    /// <summary>
    /// Guards the session flags, the recoverable transcript, the cancel token source, the
    /// destination context and the calibration reservation. Start holds it for its whole run.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Frames captured before the engine session has started. OnPcmFrame fills it and
    /// FlushStartupPcmFrames replays it. Start clears it at the beginning and again on a failed
    /// start.
    /// </summary>
    private readonly List<PcmFrameEventArgs> _startupPcmFrames = new();
    /// <summary>
    /// Tracks frame count, speech detection, silence and captured audio duration for the whole
    /// session. Start resets it, and StopAsync reads its verdicts after capture has stopped.
    /// </summary>
    private readonly DictationAudioAnalyzer _audioAnalyzer = new();
    /// <summary>
    /// Arrival times of the partials that pass the speech gate. They are used only to compute the
    /// cadence percentiles when metrics are completed.
    /// </summary>
    private readonly List<DateTimeOffset> _partialTimestamps = new();
    /// <summary>
    /// Incident parameters that CreateIncidentSpec chooses from the final outcome string.
    /// </summary>
    private readonly record struct IncidentSpec(
        IncidentFailureClass FailureClass,
        string UserVisibleOutcome,
        LogSeverity Severity,
        string MachineErrorCode,
        string Summary);
    /// <summary>
    /// Replaced by UpdateSessionConfig and read at many later steps, such as transformation,
    /// history and telemetry. A swap during a running session therefore affects the steps that
    /// follow it.
    /// </summary>
    private AsrSessionConfig _sessionConfig;
    private bool _isActive;
    private DictationMetrics? _metrics;
    private bool _runtimePerformanceEvaluated;
    /// <summary>
    /// True while a calibration lease is outstanding. It makes Start throw and makes further
    /// reservations return null.
    /// </summary>
    private bool _calibrationReserved;
    /// <summary>
    /// Stays false until the engine session has started; while it is false, OnPcmFrame buffers
    /// frames instead of pushing them.
    /// </summary>
    private bool _engineSessionStarted;
    /// <summary>
    /// Set when StopAsync is entered and cleared by the next Start. RecordPartialMetrics uses it to
    /// separate partials that arrive while recording from those that arrive after stop.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Text kept by the latest recoverable cancel that completed. Null means there is nothing to
    /// recover.
    /// </summary>
    private string? _recoverableCancelledTranscript;
    private IReadOnlyList<TranscriptTextRange> _recoverableCancelledDictionaryRanges =
        Array.Empty<TranscriptTextRange>();
    /// <summary>
    /// Token source of the CancelAsync finalization that is currently allowed to store its result.
    /// Replacing it or cancelling it supersedes that flow.
    /// </summary>
    private CancellationTokenSource? _cancelFinalizationCancellation;
    /// <summary>
    /// Process CPU and memory sample taken in Start. LogSessionResourceUsage consumes it once.
    /// </summary>
    private ProcessResourceSample? _resourceSampleAtStart;
    /// <summary>
    /// Destination context for the current session, or null once ClearDestinationContext has run.
    /// </summary>
    private DestinationContext? _destinationContext;
    /// <summary>
    /// Incremented with Interlocked for every observation id, so each id in a session carries a
    /// distinct generation.
    /// </summary>
    private long _destinationObservationGeneration;
    /// <summary>
    /// Cancels the background initial observation that Start launches.
    /// </summary>
    private CancellationTokenSource? _destinationObservationCancellation;
    /// <summary>
    /// How long capture keeps running after StopAsync begins before capture is stopped.
    /// </summary>
    private static readonly TimeSpan StopTailDrainDelay = TimeSpan.FromMilliseconds(250);
    private sealed record ProcessResourceSample(
        DateTimeOffset CapturedAt,
        TimeSpan TotalProcessorTime,
        long WorkingSetBytes);

    /// <summary>
    /// Each event is raised synchronously on the thread that runs the raising method. Start raises
    /// StateChanged while it holds _lock.
    /// </summary>
    public event EventHandler<DictationState>? StateChanged;
    public event EventHandler<string>? PartialTranscriptReceived;
    public event EventHandler<float>? AudioLevelChanged;
    public event EventHandler<DictationAudioFeatures>? AudioFeaturesChanged;
    public event EventHandler<DictationErrorEventArgs>? ErrorOccurred;
    public event EventHandler<BackendRuntimePerformanceResult>? RuntimePerformanceEvaluated;

    /// <summary>
    /// Same as the main constructor but with no incident lifecycle manager, so sessions built this
    /// way never persist incidents.
    /// </summary>
    public DictationSession(
        IAsrEngine engine,
        ITranscriptSink sink,
        IOutputRouter outputRouter,
        IInsertionModeProvider insertionModeProvider,
        IMetricsRecorder metricsRecorder,
        IAudioCaptureService audioCaptureService,
        IHistoryService historyService,
        ITelemetryService telemetryService,
        IPrivacySettings settings,
        AsrSessionConfig sessionConfig,
        IBackendRuntimePerformanceWatchdog? runtimePerformanceWatchdog = null,
        BackendRuntimePerformanceContext? runtimePerformanceContext = null,
        IUsageSessionRecorder? usageSessionRecorder = null,
        ITranscriptTransformationPipeline? transformationPipeline = null,
        IDestinationContextService? destinationContextService = null,
        IDictationOutputPreparer? outputPreparer = null,
        IDictationDeliveryCoordinator? deliveryCoordinator = null)
        : this(
            engine,
            sink,
            outputRouter,
            insertionModeProvider,
            metricsRecorder,
            audioCaptureService,
            historyService,
            telemetryService,
            incidentLifecycleManager: null,
            settings,
            sessionConfig,
            runtimePerformanceWatchdog,
            runtimePerformanceContext,
            usageSessionRecorder,
            transformationPipeline,
            destinationContextService,
            outputPreparer,
            deliveryCoordinator)
    {
    }

    /// <summary>
    /// Required services throw ArgumentNullException when null. Optional ones fall back to shared
    /// null-object instances. The delivery coordinator defaults to one that wraps the same output
    /// router used for clipboard pre-warm and target-application lookup.
    /// </summary>
    public DictationSession(
        IAsrEngine engine,
        ITranscriptSink sink,
        IOutputRouter outputRouter,
        IInsertionModeProvider insertionModeProvider,
        IMetricsRecorder metricsRecorder,
        IAudioCaptureService audioCaptureService,
        IHistoryService historyService,
        ITelemetryService telemetryService,
        IIncidentLifecycleManager? incidentLifecycleManager,
        IPrivacySettings settings,
        AsrSessionConfig sessionConfig,
        IBackendRuntimePerformanceWatchdog? runtimePerformanceWatchdog = null,
        BackendRuntimePerformanceContext? runtimePerformanceContext = null,
        IUsageSessionRecorder? usageSessionRecorder = null,
        ITranscriptTransformationPipeline? transformationPipeline = null,
        IDestinationContextService? destinationContextService = null,
        IDictationOutputPreparer? outputPreparer = null,
        IDictationDeliveryCoordinator? deliveryCoordinator = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _outputRouter = outputRouter ?? throw new ArgumentNullException(nameof(outputRouter));
        _insertionModeProvider = insertionModeProvider ?? throw new ArgumentNullException(nameof(insertionModeProvider));
        _sessionConfig = sessionConfig ?? throw new ArgumentNullException(nameof(sessionConfig));
        _metricsRecorder = metricsRecorder ?? throw new ArgumentNullException(nameof(metricsRecorder));
        _audioCaptureService = audioCaptureService ?? throw new ArgumentNullException(nameof(audioCaptureService));
        _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _incidentLifecycleManager = incidentLifecycleManager;
        _runtimePerformanceWatchdog = runtimePerformanceWatchdog;
        _runtimePerformanceContext = runtimePerformanceContext;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _usageSessionRecorder = usageSessionRecorder ?? NullUsageSessionRecorder.Instance;
        _transformationPipeline = transformationPipeline ?? PassThroughTranscriptTransformationPipeline.Instance;
        _destinationContextService = destinationContextService ?? NoOpDestinationContextService.Instance;
        _outputPreparer = outputPreparer ?? IdentityDictationOutputPreparer.Instance;
        _deliveryCoordinator = deliveryCoordinator ??
                               new OutputRouterDictationDeliveryCoordinator(_outputRouter);
    }

    /// <summary>
    /// Read under the lock. It turns false as soon as a stop, cancel or termination begins, well
    /// before finalization ends.
    /// </summary>
    public bool IsActive
    {
        get
        {
            lock (_lock)
            {
                return _isActive;
            }
        }
    }

    /// <summary>
    /// True only for a non-empty transcript kept by a recoverable cancel. Start,
    /// RecoverLastCancelledAsync, DiscardRecoverableCancellation and TerminateCurrentFlow all clear
    /// it.
    /// </summary>
    public bool HasRecoverableCancellation
    {
        get
        {
            lock (_lock)
            {
                return !string.IsNullOrEmpty(_recoverableCancelledTranscript);
            }
        }
    }

    public string? RecoverableCancelledTranscript
    {
        get
        {
            lock (_lock)
            {
                return _recoverableCancelledTranscript;
            }
        }
    }

    /// <summary>
    /// Starts a dictation session.
    /// </summary>
    public void Start()
    {
        // The whole startup runs under _lock. A concurrent StopAsync, CancelAsync,
        // TerminateCurrentFlow or calibration reservation therefore waits until the session is
        // either Listening or has failed and been rolled back.
        lock (_lock)
        {
            // Calibration holds the engine exclusively, so this case throws, unlike the
            // already-active case below, which is silently ignored.
            if (_calibrationReserved)
            {
                throw new InvalidOperationException("Dictation is temporarily unavailable while voice calibration is using the speech model.");
            }
            // A second Start while active is a no-op, so repeated calls neither reset metrics nor
            // attach the handlers twice.
            if (_isActive)
            {
                DebugLog.Log("[DictationSession] Start called but already active, ignoring");
                return;
            }

            DebugLog.Log("[DictationSession] Starting session...");
            // Per-session state is reset before any handler is attached, so this session's frames
            // and partials never meet values left from the previous one.
            _isActive = true;
            _audioAnalyzer.Reset();
            _stopRequested = false;
            _partialTimestamps.Clear();
            _recoverableCancelledTranscript = null;
            _recoverableCancelledDictionaryRanges = Array.Empty<TranscriptTextRange>();
            // Cancelling the old token supersedes any background finalization left by an earlier
            // CancelAsync. That flow then skips storing its transcript and does not raise
            // Cancelled.
            _cancelFinalizationCancellation?.Cancel();
            _cancelFinalizationCancellation = null;
            _engineSessionStarted = false;
            _startupPcmFrames.Clear();
            // BeginSession creates the metrics object that every Record helper and CompleteMetrics
            // use until CompleteMetrics clears _metrics.
            _metrics = _metricsRecorder.BeginSession(_engine.DisplayName, _sessionConfig.ModelName, DateTimeOffset.UtcNow);
            _metrics.Outcome = "started";
            _metrics.BackendId = ResolveMetricsBackendId();
            _metrics.AccelerationPreference = ResolveMetricsAccelerationPreference();
            _metrics.AccelerationAnalysisPending = _sessionConfig.AccelerationAnalysisPending;
            _metrics.SupportsStreaming = _engine.Capabilities.SupportsStreaming;

            // Handlers are attached before capture starts so that no frame is lost. Frames that
            // arrive before the engine session exists are buffered by OnPcmFrame.
            _audioCaptureService.OnPcmFrame += OnPcmFrame;
            _audioCaptureService.OnError += OnAudioCaptureError;

            DebugLog.Log("[DictationSession] Calling audioCaptureService.Start before engine session startup");
            try
            {
                // A blank preferred device id becomes null, so no explicit device is passed to the
                // capture service.
                _audioCaptureService.Start(new AudioCaptureStartOptions(
                    RequireExclusiveMode: false,
                    DeviceId: string.IsNullOrWhiteSpace(_settings.PreferredAudioInputDeviceId)
                        ? null
                        : _settings.PreferredAudioInputDeviceId));
                // A start that returns without error but leaves IsCapturing false is turned into
                // an AudioCaptureStartException. It then takes the same rollback and
                // error-reporting path as a thrown failure.
                if (!_audioCaptureService.IsCapturing)
                {
                    throw new AudioCaptureStartException(
                        AudioCaptureErrorKind.Unknown,
                        "Audio capture did not report an active capture state after startup.");
                }
            }
            catch (AudioCaptureStartException ex)
            {
                // Undoes the subscriptions, stops capture, resets the engine, records the failure
                // and raises Error before the exception is rethrown to the caller.
                HandleAudioCaptureStartFailure(ex);
                throw;
            }

            OnStateChanged(DictationState.Starting);
            // Paired with a second sample taken in LogSessionResourceUsage at the end of StopAsync
            // to compute CPU and working-set deltas for the session.
            _resourceSampleAtStart = CaptureProcessResourceSample();
            // The initial context uses the metrics session id and a fresh generation. The
            // background observation may replace it while the session remains active.
            _destinationContext = CreateInitialDestinationContext(_metrics);
            BeginInitialDestinationObservation(_destinationContext);
            // A language of "auto" in any letter case is recorded as null. The last argument is
            // true when private mode is on or personal usage collection is off.
            _usageSessionRecorder.BeginSession(new UsageSessionStart(
                _metrics.DictationSessionId,
                _metrics.SessionStartTs.ToUniversalTime(),
                TimeZoneInfo.Local.Id,
                _sessionConfig.EngineId,
                _sessionConfig.ModelId,
                _metrics.BackendId,
                string.Equals(_sessionConfig.Language, "auto", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : _sessionConfig.Language,
                Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                _settings.PrivateMode || !_settings.CollectPersonalUsage));

            LogSessionEvent(
                "dictation_session_started",
                "Dictation session started.",
                LogSeverity.Info,
                LogCategory.System);

            // Partial results are subscribed only once capture is known to be running.
            // OnPartialResultAvailable still drops them until the analyzer has detected speech.
            _engine.PartialResultAvailable += OnPartialResultAvailable;

            DebugLog.Log("[DictationSession] Calling engine.StartSession with config: " + _sessionConfig.EngineId);
            try
            {
                // The started flag is set and the buffer flushed while _lock is still held.
                // OnPcmFrame checks the flag under the same lock, so buffered frames reach the
                // engine before any frame that is processed after Start releases the lock.
                _engine.StartSession(_sessionConfig);
                _engineSessionStarted = true;
                FlushStartupPcmFrames();
                DebugLog.Log("[DictationSession] Session started, audio capture active");
                OnStateChanged(DictationState.Listening);
                // Start telemetry is queued on the thread pool so that Start, which still holds
                // _lock, does not wait on the telemetry service.
                QueueSessionStartedTelemetry(_metrics);
            }
            catch (AudioCaptureStartException ex)
            {
                // An engine start that surfaces an audio capture failure is reported like a
                // capture failure. The destination context is cleared here because
                // HandleAudioCaptureStartFailure does not clear it.
                ClearDestinationContext();
                HandleAudioCaptureStartFailure(ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other startup failure undoes what Start set up: flags, buffered frames, all
                // three subscriptions, capture and the engine session. Each cleanup step catches
                // its own errors, so a failing capture stop cannot skip the engine reset.
                DebugLog.Log("[DictationSession] Engine session startup failed: " + ex.GetType().Name + ": " + ex.Message);
                ClearDestinationContext();
                _isActive = false;
                _engineSessionStarted = false;
                _startupPcmFrames.Clear();
                _audioCaptureService.OnPcmFrame -= OnPcmFrame;
                _audioCaptureService.OnError -= OnAudioCaptureError;
                _engine.PartialResultAvailable -= OnPartialResultAvailable;
                try
                {
                    _audioCaptureService.Stop();
                }
                catch (Exception cleanupEx)
                {
                    DebugLog.Log("[DictationSession] Audio capture cleanup after engine start failure failed: " + cleanupEx.GetType().Name + ": " + cleanupEx.Message);
                }

                try
                {
                    _engine.CancelSession();
                    _engine.Reset();
                }
                catch (Exception resetEx)
                {
                    DebugLog.Log("[DictationSession] Engine reset after engine start failure failed: " + resetEx.GetType().Name + ": " + resetEx.Message);
                }

                // The exception type name is stored as the sanitized message. CompleteMetrics then
                // closes the session, so a failed start still produces a KPI summary and a usage
                // record.
                SetMetricsOutcome("failed", null, ex.GetType().Name);
                CompleteMetrics();
                OnStateChanged(DictationState.Error);
                throw;
            }
        }
    }

    /// <summary>
    /// True while voice calibration owns the exclusive speech-engine reservation.
    /// </summary>
    public bool IsCalibrationReserved
    {
        get
        {
            lock (_lock)
            {
                return _calibrationReserved;
            }
        }
    }

    /// <summary>
    /// Atomically reserves the ready engine for calibration unless dictation or another
    /// calibration already owns it. The caller must dispose and reacquire settings after
    /// the lease is released.
    /// </summary>
    public DictionaryCalibrationEngineLease? TryReserveEngineForCalibration()
    {
        // The check and the flag set happen within one lock. Two callers, or a caller racing
        // Start, cannot both win, and the engine must also report Ready.
        lock (_lock)
        {
            if (_isActive || _calibrationReserved || _engine.State != AsrEngineState.Ready)
            {
                return null;
            }

            _calibrationReserved = true;
            // The lease receives ReleaseCalibrationReservation as its release callback. Until that
            // callback runs, Start throws and further reservations return null.
            return new DictionaryCalibrationEngineLease(_engine, _sessionConfig, ReleaseCalibrationReservation);
        }
    }

    /// <summary>
    /// Returns the config reference current at the time of the call. A later UpdateSessionConfig
    /// swaps the field but leaves the reference already returned untouched.
    /// </summary>
    public AsrSessionConfig GetSessionConfigSnapshot()
    {
        lock (_lock)
        {
            return _sessionConfig;
        }
    }

    private void ReleaseCalibrationReservation()
    {
        lock (_lock)
        {
            _calibrationReserved = false;
        }
    }

    /// <summary>
    /// Gets structured non-secret runtime details captured by the engine when available.
    /// </summary>
    public BackendRuntimeDetails? BackendRuntimeDetails =>
        (_engine as IBackendRuntimeDetailsAware)?.RuntimeDetails;

    /// <summary>
    /// Gets the actual staged backend configured for the currently captured session config.
    /// </summary>
    public string ActualBackendId
    {
        get
        {
            lock (_lock)
            {
                // Prefers the backend the engine reports it actually staged, then the configured
                // backend, then "cpu". ResolveMetricsBackendId uses a different order that puts
                // the configured backend first.
                if (_engine is IBackendAwareAsrEngine backendAwareEngine &&
                    !string.IsNullOrWhiteSpace(backendAwareEngine.ActualBackendId))
                {
                    return backendAwareEngine.ActualBackendId!;
                }

                return string.IsNullOrWhiteSpace(_sessionConfig.BackendId)
                    ? "cpu"
                    : _sessionConfig.BackendId;
            }
        }
    }

    public AsrEngineState EngineState => _engine.State;

    /// <summary>
    /// Takes effect for the next Start. It also affects later reads of _sessionConfig in a session
    /// already running, such as transformation, history entries and telemetry.
    /// </summary>
    public void UpdateSessionConfig(AsrSessionConfig sessionConfig)
    {
        lock (_lock)
        {
            _sessionConfig = sessionConfig ?? throw new ArgumentNullException(nameof(sessionConfig));
        }
    }

    /// <summary>
    /// The configured backend wins, then the engine's actual backend, then the backend it was asked
    /// for, then "cpu". For example, an empty config with an engine that reports only a requested
    /// backend records that requested id.
    /// </summary>
    private string ResolveMetricsBackendId()
    {
        if (!string.IsNullOrWhiteSpace(_sessionConfig.BackendId))
        {
            return _sessionConfig.BackendId;
        }

        if (_engine is IBackendAwareAsrEngine backendAwareEngine)
        {
            if (!string.IsNullOrWhiteSpace(backendAwareEngine.ActualBackendId))
            {
                return backendAwareEngine.ActualBackendId!;
            }

            if (!string.IsNullOrWhiteSpace(backendAwareEngine.RequestedBackendId))
            {
                return backendAwareEngine.RequestedBackendId!;
            }
        }

        return "cpu";
    }

    /// <summary>
    /// A blank configured preference is recorded as the name of the Automatic enum value.
    /// </summary>
    private string ResolveMetricsAccelerationPreference()
    {
        if (!string.IsNullOrWhiteSpace(_sessionConfig.AccelerationPreference))
        {
            return _sessionConfig.AccelerationPreference;
        }

        return AccelerationPreference.Automatic.ToString();
    }

    /// <summary>
    /// Stops the dictation session and finalizes the transcript.
    /// </summary>
    public async Task StopAsync()
    {
        DebugLog.Log("[DictationSession] Stop called");
        // Logged in the finally block below, so only stops that reach finalization report a total
        // duration.
        var stopStopwatch = Stopwatch.StartNew();
        // Set without taking the lock. RecordPartialMetrics reads it to count only partials that
        // arrive before stop as in-recording.
        _stopRequested = true;
        var metrics = _metrics;
        if (metrics != null)
        {
            metrics.StopPressedTs = DateTimeOffset.UtcNow;
        }
        bool wasActive;

        // Flipping _isActive under the lock lets only one of two concurrent StopAsync and
        // CancelAsync calls see wasActive as true and run finalization. The other only stops
        // capture and returns.
        lock (_lock)
        {
            wasActive = _isActive;
            _isActive = false;
        }

        // Capture keeps running for StopTailDrainDelay so that the last audio before the stop
        // still reaches the engine. A session that was not active skips the wait.
        if (wasActive)
        {
            DebugLog.Log($"[DictationSession] Draining tail audio before capture stop ({StopTailDrainDelay.TotalMilliseconds:0} ms)...");
            try
            {
                await Task.Delay(StopTailDrainDelay).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        DebugLog.Log("[DictationSession] Stopping audio capture...");
        var audioStopwatch = Stopwatch.StartNew();
        // Capture is stopped and the handlers removed even when the session was not active, so a
        // stray call still releases the microphone.
        var audioStopResult = await StopAudioCaptureAsync().ConfigureAwait(false);
        audioStopwatch.Stop();
        _audioCaptureService.OnPcmFrame -= OnPcmFrame;
        _audioCaptureService.OnError -= OnAudioCaptureError;
        DebugLog.Log(
            $"[DictationSession] Audio capture stop completed in {audioStopwatch.Elapsed.TotalMilliseconds:0.0} ms; " +
            $"callbacksAfterStop={audioStopResult.CallbacksAfterStopRequest}; " +
            $"finalPartialSamples={audioStopResult.FinalPartialFrameSamples}; " +
            $"timedOut={audioStopResult.TimedOut}");

        DebugLog.Log($"[DictationSession] Audio capture stopped. Total frames received: {_audioAnalyzer.FrameCount}");

        // An inactive session stops here, with no state change, no engine call and no metrics
        // completion.
        if (!wasActive)
        {
            DebugLog.Log("[DictationSession] Session was not active, skipping finalization");
            return;
        }

        // When the analyzer saw no usable signal, the engine session is cancelled rather than
        // finalized and the session ends in the Error state.
        if (_audioAnalyzer.IsNoSignalFailure)
        {
            await HandleNoSignalFailureAsync().ConfigureAwait(false);
            return;
        }

        // Clipboard pre-warm runs alongside ASR finalization and is awaited only before insertion
        // or before returning on a blank result. It cannot fault, because
        // StartTrackedClipboardPreWarmAsync catches its own errors.
        var clipboardPrewarmTask = StartTrackedClipboardPreWarmAsync();
        DebugLog.Log("[DictationSession] Clipboard pre-warm started");

        OnStateChanged(DictationState.Transcribing);
        // Publishes fixed placeholder features so that AudioFeaturesChanged listeners see a
        // transcribing or finalizing state instead of the last live frame's values.
        PublishFinalizationAudioFeatures();

        try
        {
            RecordFinalizeStartMetrics();
            DebugLog.Log("[DictationSession] Calling engine.StopAndFinalizeAsync...");
            LogSessionEvent(
                "asr_finalize_started",
                "ASR finalization started.",
                LogSeverity.Info,
                LogCategory.System);

            var finalizeStopwatch = Stopwatch.StartNew();
            // Timing from the engine's final result goes into metrics before the text is
            // transformed.
            var finalResult = await _engine.StopAndFinalizeAsync();
            finalizeStopwatch.Stop();
            DebugLog.Log($"[DictationSession] engine.StopAndFinalizeAsync completed in {finalizeStopwatch.Elapsed.TotalMilliseconds:0.0} ms");
            RecordAsrDurations(finalResult);
            // Silent captures skip transformation and use an empty, successful result. Any text
            // the engine produced from silence is discarded, and the session completes as blank.
            var capturedAudioSilent = _audioAnalyzer.IsCapturedAudioSilent;
            var transformation = capturedAudioSilent
                ? new TranscriptTransformationResult(string.Empty, 0, TimeSpan.Zero, true)
                : TransformFinalTranscript(finalResult.Text);
            var finalText = transformation.Text;
            // Destination preparation runs even for empty text; the prepared output is used only
            // on the insertion path.
            var preparedOutput = await PrepareOutputForFinalizationAsync(finalText).ConfigureAwait(false);
            LogSessionEvent(
                string.IsNullOrEmpty(finalText) ? "asr_result_empty" : "asr_result_ready",
                string.IsNullOrEmpty(finalText) ? "ASR finalization produced no transcript." : "ASR finalization produced a transcript.",
                LogSeverity.Info,
                LogCategory.System);

            DebugLog.Log($"[DictationSession] Transcription result captured (length={finalText.Length})");
            // The sink receives the transformed final text, including an empty string, before the
            // blank check.
            _sink.OnFinalResult(finalText);
            RecordFinalizeMetrics();

            // A blank result ends in the Cancelled state with outcome completed_blank. It is never
            // inserted or written to history.
            if (string.IsNullOrEmpty(finalText))
            {
                DebugLog.Log("[DictationSession] Blank transcript detected; skipping insertion");
                SetMetricsOutcome("completed_blank");
                LogSessionEvent(
                    "dictation_session_completed",
                    "Dictation session completed with blank transcript.",
                    LogSeverity.Info,
                    LogCategory.System,
                    result: "success");
                await clipboardPrewarmTask.ConfigureAwait(false);
                OnStateChanged(DictationState.Cancelled);
                return;
            }

            await clipboardPrewarmTask.ConfigureAwait(false);
            DebugLog.Log($"[DictationSession] Clipboard pre-warm awaited | duration: {_metrics?.PreWarmDurationMs:0.0} ms | overlap: {_metrics?.PreWarmOverlapMs:0.0} ms");
            // A failed insertion does not throw: InsertFinalTranscriptAsync records insert_failed
            // and returns false. The catch below handles only errors thrown by finalization,
            // preparation or delivery.
            await InsertFinalTranscriptAsync(
                preparedOutput,
                trackMetrics: true,
                trackCompletionTelemetry: true,
                dictionaryAppliedRanges: transformation.AppliedRanges);
        }
        catch (Exception ex)
        {
            // Every exception reaching this catch is recorded with outcome failed and code
            // ASR-FINALIZE-001, even one raised by preparation or delivery. It is rethrown after
            // the Error state is raised.
            DebugLog.Log("[DictationSession] Error during Stop: " + ex.GetType().Name + ": " + ex.Message);
            SetMetricsOutcome("failed", "ASR-FINALIZE-001", ex.GetType().Name);
            LogSessionEvent(
                "asr_finalize_failed",
                "ASR finalization failed: " + ex.GetType().Name + ": " + ex.Message,
                LogSeverity.Error,
                LogCategory.System,
                result: "failure",
                errorCode: "ASR-FINALIZE-001");
            LogSessionEvent(
                "dictation_session_failed",
                "Dictation session failed during stop: " + ex.GetType().Name + ": " + ex.Message,
                LogSeverity.Error,
                LogCategory.System,
                result: "failure",
                errorCode: "ASR-FINALIZE-001");
            // Runs the runtime check now, with the exception attached. The later call from
            // CompleteMetrics returns early because the evaluated flag is already set.
            EvaluateRuntimePerformance(ex);
            OnStateChanged(DictationState.Error);
            throw;
        }
        finally
        {
            // Runs on success, blank and failure alike. Resource usage is logged before
            // CompleteMetrics, because CompleteMetrics clears the metrics object that
            // LogSessionResourceUsage writes into.
            stopStopwatch.Stop();
            DebugLog.Log($"[DictationSession] StopAsync total duration: {stopStopwatch.Elapsed.TotalMilliseconds:0.0} ms");
            LogSessionResourceUsage();
            _engine.PartialResultAvailable -= OnPartialResultAvailable;
            ClearDestinationContext();
            CompleteMetrics();
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the process counters cannot be read; resource logging
    /// is then skipped for that session.
    /// </summary>
    private static ProcessResourceSample? CaptureProcessResourceSample()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return new ProcessResourceSample(
                DateTimeOffset.UtcNow,
                process.TotalProcessorTime,
                process.WorkingSet64);
        }
        catch (Exception ex)
        {
            DebugLog.Log("[DictationSession] Could not sample process resources: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private void LogSessionResourceUsage()
    {
        // The start sample is consumed, so a second call without a new Start logs nothing.
        var start = _resourceSampleAtStart;
        _resourceSampleAtStart = null;
        var end = CaptureProcessResourceSample();
        if (start is null || end is null)
        {
            return;
        }

        // Elapsed time is floored at 1 ms to avoid division by zero, and CPU time at 0. The CPU
        // percentage is normalized per logical processor and clamped to the range 0 to 100.
        // Example: 1,000 ms of CPU over 2,000 ms on 4 processors gives 1000 / 2000 / 4 × 100 =
        // 12.5%.
        var elapsedMs = Math.Max(1, (end.CapturedAt - start.CapturedAt).TotalMilliseconds);
        var cpuMs = Math.Max(0, (end.TotalProcessorTime - start.TotalProcessorTime).TotalMilliseconds);
        var normalizedCpuPercent = Math.Clamp(cpuMs / elapsedMs / Math.Max(1, Environment.ProcessorCount) * 100.0, 0, 100);
        var workingSetDelta = end.WorkingSetBytes - start.WorkingSetBytes;

        var metrics = _metrics;
        if (metrics is not null)
        {
            // A thread count of zero or less is recorded as null.
            metrics.ConfiguredInferenceThreads = _sessionConfig.ThreadCount > 0
                ? _sessionConfig.ThreadCount
                : null;
            metrics.ProcessCpuMs = cpuMs;
            metrics.NormalizedProcessCpuPercent = normalizedCpuPercent;
            metrics.WorkingSetDeltaBytes = workingSetDelta;
        }

        DebugLog.LogDiagnostic(
            "dictation_session_resource_usage",
            "[DictationSession] Captured local process resource usage for the completed dictation session.",
            LogSeverity.Info,
            LogCategory.Engine,
            "DictationSession",
            properties: new Dictionary<string, object?>
            {
                ["backendId"] = ResolveMetricsBackendId(),
                ["engineId"] = _sessionConfig.EngineId,
                ["configuredInferenceThreads"] = _sessionConfig.ThreadCount > 0 ? _sessionConfig.ThreadCount : null,
                ["sessionElapsedMs"] = Math.Round(elapsedMs, 1),
                ["processCpuMs"] = Math.Round(cpuMs, 1),
                ["normalizedProcessCpuPercent"] = Math.Round(normalizedCpuPercent, 1),
                ["workingSetStartBytes"] = start.WorkingSetBytes,
                ["workingSetEndBytes"] = end.WorkingSetBytes,
                ["workingSetDeltaBytes"] = workingSetDelta
            });
    }

    /// <summary>
    /// Stamps the pre-warm start and end times around the router's pre-warm. The end stamp is
    /// written even on failure, and failures are logged and swallowed so finalization continues.
    /// The metrics object is captured up front, so a later clear of _metrics cannot redirect the
    /// stamps.
    /// </summary>
    private async Task StartTrackedClipboardPreWarmAsync()
    {
        var metrics = _metrics;
        var preWarmStart = DateTimeOffset.UtcNow;
        if (metrics != null)
        {
            metrics.PreWarmStartTs = preWarmStart;
        }

        try
        {
            await _outputRouter.PreWarmClipboardAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[DictationSession] Clipboard pre-warm failed; continuing without pre-warm: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (metrics != null)
            {
                metrics.PreWarmEndTs = DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>
    /// Skipped when history is off, in private mode, or for whitespace-only text. The AddEntryAsync
    /// task is not awaited, so insertion does not wait on the history store.
    /// </summary>
    private void RecordToHistory(
        string text,
        double speechDurationSeconds,
        double timeSavedSeconds,
        IReadOnlyList<TranscriptTextRange>? dictionaryAppliedRanges)
    {
        if (!_settings.SaveHistory || _settings.PrivateMode || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var entry = new HistoryEntry(
            Id: Guid.NewGuid().ToString(),
            Timestamp: DateTimeOffset.UtcNow,
            Transcript: text,
            AppContext: null!,
            EngineId: _sessionConfig.EngineId,
            ModelName: _sessionConfig.ModelName,
            SpeechDurationSeconds: speechDurationSeconds,
            TimeSavedSeconds: timeSavedSeconds,
            WordCount: TranscriptMetricsCalculator.CountWords(text),
            DictionaryAppliedRanges: dictionaryAppliedRanges!);

        _ = _historyService.AddEntryAsync(entry);
    }

    /// <summary>
    /// Nothing is sent in private mode. The transcript is attached only when the user has opted in
    /// to both improving transcription and sharing transcripts, and text was passed.
    /// </summary>
    private void TrackSessionEvent(string eventName, string? resultText = null)
    {
        if (_settings.PrivateMode)
        {
            return;
        }

        var properties = new Dictionary<string, string?>
        {
            ["Engine"] = _sessionConfig.EngineId,
            ["Model"] = _sessionConfig.ModelName
        };

        if (_settings.HelpImproveTranscription && _settings.ShareTranscripts && resultText != null)
        {
            properties["Transcript"] = resultText;
        }

        _ = _telemetryService.TrackEventAsync(eventName, properties);
    }

    /// <summary>
    /// The metrics object is passed in rather than read from _metrics, so the deferred task reports
    /// this session's ids even if the field has been cleared by then. Failures are logged as
    /// warnings, not rethrown.
    /// </summary>
    private void QueueSessionStartedTelemetry(DictationMetrics metrics)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _telemetryService.TrackTranscriptionStartedAsync(
                    metrics.DictationSessionId,
                    metrics.EngineName,
                    metrics.ModelName).ConfigureAwait(false);
                TrackSessionEvent("DictationStarted");
            }
            catch (Exception ex)
            {
                DebugLog.LogDiagnostic(
                    "telemetry_enqueue_failed",
                    "[DictationSession] Failed to enqueue deferred start telemetry: " + ex.GetType().Name + ": " + ex.Message,
                    LogSeverity.Warning,
                    LogCategory.System,
                    "DictationSession",
                    "failure",
                    "PERSIST-TELEMETRY-001");
            }
        });
    }

    /// <summary>
    /// Cancels the dictation session without inserting text.
    /// </summary>
    public async Task CancelAsync()
    {
        DebugLog.Log("[DictationSession] Cancel called");
        var cancelStopwatch = Stopwatch.StartNew();
        // Each recoverable cancel gets its own token source. After each await, comparing it by
        // reference with _cancelFinalizationCancellation decides whether this call is still the
        // current one.
        CancellationTokenSource? cancellationTokenSource = null;
        bool wasActive;
        lock (_lock)
        {
            wasActive = _isActive;
            _isActive = false;
            if (wasActive)
            {
                // Cancelling the previous pending cancel here makes that older flow skip storing
                // its transcript, so only the latest cancel's text becomes recoverable.
                _cancelFinalizationCancellation?.Cancel();
                cancellationTokenSource = new CancellationTokenSource();
                _cancelFinalizationCancellation = cancellationTokenSource;
            }
        }

        var audioStopwatch = Stopwatch.StartNew();
        // Unlike StopAsync, no tail-drain delay is applied before capture stops.
        var audioStopResult = await StopAudioCaptureAsync().ConfigureAwait(false);
        audioStopwatch.Stop();

        DebugLog.Log(
            $"[DictationSession] Cancel audio stop completed in {audioStopwatch.Elapsed.TotalMilliseconds:0.0} ms; " +
            $"callbacksAfterStop={audioStopResult.CallbacksAfterStopRequest}; " +
            $"finalPartialSamples={audioStopResult.FinalPartialFrameSamples}; " +
            $"timedOut={audioStopResult.TimedOut}");

        _audioCaptureService.OnPcmFrame -= OnPcmFrame;
        _audioCaptureService.OnError -= OnAudioCaptureError;

        if (!wasActive)
        {
            DebugLog.Log("[DictationSession] Session was not active, skipping cancellation logic");
            return;
        }

        try
        {
            try
            {
                DebugLog.Log("[DictationSession] Calling engine.StopAndFinalizeAsync for recoverable cancel...");
                // The engine is finalized rather than simply cancelled, so the spoken text can be
                // kept for RecoverLastCancelledAsync. Start and TerminateCurrentFlow cancel this
                // token to abandon it.
                var finalResult = await _engine.StopAndFinalizeAsync(cancellationTokenSource!.Token);
                // Checked again after the await, because Start, another CancelAsync or
                // TerminateCurrentFlow may have replaced or cleared the token source while the
                // engine was finalizing.
                if (cancellationTokenSource.IsCancellationRequested || !IsCurrentCancelFinalization(cancellationTokenSource))
                {
                    DebugLog.Log("[DictationSession] Recoverable cancel was superseded before transcript was stored.");
                }
                else
                {
                    var transformation = _audioAnalyzer.IsCapturedAudioSilent
                        ? new TranscriptTransformationResult(string.Empty, 0, TimeSpan.Zero, true)
                        : TransformFinalTranscript(finalResult.Text);
                    var recoverableText = transformation.Text;
                    // The check and the store share one lock acquisition. Otherwise a Start
                    // landing between them could have its fresh state overwritten by this stale
                    // transcript.
                    lock (_lock)
                    {
                        if (cancellationTokenSource.IsCancellationRequested ||
                            !ReferenceEquals(_cancelFinalizationCancellation, cancellationTokenSource))
                        {
                            return;
                        }

                        // An empty transformed text stores nothing, so HasRecoverableCancellation
                        // stays false and the outcome becomes cancelled_empty.
                        _recoverableCancelledTranscript = string.IsNullOrEmpty(recoverableText)
                            ? null
                            : recoverableText;
                        // The applied ranges are copied into a new array, so the stored list does
                        // not share storage with the transformation result.
                        _recoverableCancelledDictionaryRanges = string.IsNullOrEmpty(recoverableText)
                            ? Array.Empty<TranscriptTextRange>()
                            : transformation.AppliedRanges?.ToArray() ?? Array.Empty<TranscriptTextRange>();
                        if (_metrics is not null)
                        {
                            _metrics.Outcome = string.IsNullOrEmpty(recoverableText)
                                ? "cancelled_empty"
                                : "cancelled_recoverable";
                        }
                    }

                    DebugLog.Log($"[DictationSession] Recoverable cancellation transcript length: {recoverableText.Length}; recoverable={!string.IsNullOrEmpty(recoverableText)}");
                    LogSessionEvent(
                        "dictation_session_canceled",
                        "Dictation session cancelled.",
                        LogSeverity.Info,
                        LogCategory.System,
                        result: "cancelled");
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled during finalization. The outcome is written
                // only if this flow is still current, so a superseding Start or termination keeps
                // its own outcome.
                DebugLog.Log("[DictationSession] Cancel finalization was cancelled by flow termination.");
                if (IsCurrentCancelFinalization(cancellationTokenSource))
                {
                    SetMetricsOutcome("cancelled_terminated");
                }
            }
            catch (Exception ex)
            {
                // Finalization errors during a cancel are logged as a warning. The session still
                // ends as a cancellation, with outcome cancelled_recovery_failed.
                DebugLog.Log("[DictationSession] Error during Cancel: " + ex.GetType().Name + ": " + ex.Message);
                if (IsCurrentCancelFinalization(cancellationTokenSource))
                {
                    SetMetricsOutcome("cancelled_recovery_failed", "ASR-FINALIZE-001", ex.GetType().Name);
                    LogSessionEvent(
                        "dictation_cancel_recovery_failed",
                        "Recoverable cancellation transcript could not be finalized: " + ex.GetType().Name + ": " + ex.Message,
                        LogSeverity.Warning,
                        LogCategory.System,
                        result: "failure",
                        errorCode: "ASR-FINALIZE-001");
                }
            }
        }
        finally
        {
            // Only the flow that still owns the current token disposes it, clears the field and
            // completes metrics. Raising Cancelled also requires that the token was never
            // cancelled, so a superseded cancel never raises it.
            var wasCurrentFinalization = false;
            var shouldComplete = false;
            lock (_lock)
            {
                if (ReferenceEquals(_cancelFinalizationCancellation, cancellationTokenSource))
                {
                    cancellationTokenSource?.Dispose();
                    _cancelFinalizationCancellation = null;
                    wasCurrentFinalization = true;
                    shouldComplete = !(cancellationTokenSource?.IsCancellationRequested ?? true);
                }
            }

            cancelStopwatch.Stop();
            DebugLog.Log($"[DictationSession] CancelAsync total duration: {cancelStopwatch.Elapsed.TotalMilliseconds:0.0} ms");
            if (wasCurrentFinalization)
            {
                _engine.PartialResultAvailable -= OnPartialResultAvailable;
                ClearDestinationContext();
                CompleteMetrics();
            }
            else
            {
                // A superseded flow only disposes its own token source; the flow that superseded
                // it owns the shared cleanup.
                cancellationTokenSource?.Dispose();
            }
            if (shouldComplete)
            {
                OnStateChanged(DictationState.Cancelled);
            }
        }
    }

    /// <summary>
    /// True only while this token source is still the one stored by the latest CancelAsync; a null
    /// source is never current.
    /// </summary>
    private bool IsCurrentCancelFinalization(CancellationTokenSource? cancellationTokenSource)
    {
        lock (_lock)
        {
            return cancellationTokenSource is not null &&
                   ReferenceEquals(_cancelFinalizationCancellation, cancellationTokenSource);
        }
    }

    /// <summary>
    /// Recovers the most recent cancelled transcript, if one is available.
    /// </summary>
    public async Task<bool> RecoverLastCancelledAsync()
    {
        string transcriptToRecover;
        IReadOnlyList<TranscriptTextRange> dictionaryRangesToRecover;
        // The transcript and ranges are taken and cleared within one lock, so two concurrent
        // recovers cannot both insert the same text. The later one sees nothing and returns false.
        lock (_lock)
        {
            transcriptToRecover = _recoverableCancelledTranscript!;
            dictionaryRangesToRecover = _recoverableCancelledDictionaryRanges;
            _recoverableCancelledTranscript = null;
            _recoverableCancelledDictionaryRanges = Array.Empty<TranscriptTextRange>();
        }

        if (string.IsNullOrWhiteSpace(transcriptToRecover))
        {
            return false;
        }

        DebugLog.Log($"[DictationSession] Recovering cancelled transcript (length={transcriptToRecover.Length})");
        // Pre-warm is awaited before preparation here rather than overlapped, since no
        // finalization remains to overlap with.
        await _outputRouter.PreWarmClipboardAsync().ConfigureAwait(false);
        // Recovery prepares against a fresh unknown destination rather than any context observed
        // during the cancelled session.
        var preparedOutput = await PrepareOutputAsync(
            transcriptToRecover,
            CreateRecoveryDestinationContext()).ConfigureAwait(false);
        // trackMetrics is false, so insert timing and the insert result are not written into
        // metrics. The returned value is true only when delivery reports usable output.
        return await InsertFinalTranscriptAsync(
            preparedOutput,
            trackMetrics: false,
            trackCompletionTelemetry: true,
            dictionaryAppliedRanges: dictionaryRangesToRecover).ConfigureAwait(false);
    }

    public void DiscardRecoverableCancellation()
    {
        lock (_lock)
        {
            _recoverableCancelledTranscript = null;
            _recoverableCancelledDictionaryRanges = Array.Empty<TranscriptTextRange>();
        }
    }

    /// <summary>
    /// Ends whatever is running, without finalizing anything. Termination is reported only when
    /// there was something to end: an active session, a pending cancel finalization or a stored
    /// recoverable transcript. Otherwise the cleanup still runs, but no state or outcome is
    /// reported.
    /// </summary>
    public void TerminateCurrentFlow()
    {
        DebugLog.Log("[DictationSession] TerminateCurrentFlow called");

        CancellationTokenSource? cancellationTokenSource;
        bool shouldReportTerminated;
        lock (_lock)
        {
            shouldReportTerminated = _isActive || _cancelFinalizationCancellation is not null ||
                                     !string.IsNullOrEmpty(_recoverableCancelledTranscript);
            _isActive = false;
            _recoverableCancelledTranscript = null;
            _recoverableCancelledDictionaryRanges = Array.Empty<TranscriptTextRange>();
            cancellationTokenSource = _cancelFinalizationCancellation;
            _cancelFinalizationCancellation = null;
        }

        // Cancelling the token makes a running CancelAsync abandon its result. The field was
        // already cleared above, so that flow will neither complete metrics nor raise Cancelled.
        cancellationTokenSource?.Cancel();
        _audioCaptureService.Stop();
        _audioCaptureService.OnPcmFrame -= OnPcmFrame;
        _audioCaptureService.OnError -= OnAudioCaptureError;
        _engine.PartialResultAvailable -= OnPartialResultAvailable;
        // CancelSession and Reset are wrapped separately, so a failing cancel still lets the reset
        // run.
        try
        {
            _engine.CancelSession();
        }
        catch (Exception ex)
        {
            DebugLog.Log("[DictationSession] CancelSession during termination failed: " + ex.GetType().Name + ": " + ex.Message,
                LogSeverity.Warning,
                LogCategory.Engine);
        }

        try
        {
            _engine.Reset();
        }
        catch (Exception ex)
        {
            DebugLog.Log("[DictationSession] Reset during termination failed: " + ex.GetType().Name + ": " + ex.Message,
                LogSeverity.Warning,
                LogCategory.Engine);
        }

        if (shouldReportTerminated)
        {
            SetMetricsOutcome("terminated");
            LogSessionEvent(
                "dictation_session_canceled",
                "Dictation flow terminated.",
                LogSeverity.Info,
                LogCategory.System,
                result: "cancelled");
            OnStateChanged(DictationState.Cancelled);
        }
        // Metrics are completed even when nothing was reported; CompleteMetrics returns early if
        // there is no metrics object.
        ClearDestinationContext();
        CompleteMetrics();
    }

    /// <summary>
    /// Disposes the capture service and engine received in the constructor. Their handlers are
    /// detached before each is disposed.
    /// </summary>
    public void Dispose()
    {
        ClearDestinationContext();
        _audioCaptureService.OnPcmFrame -= OnPcmFrame;
        _audioCaptureService.OnError -= OnAudioCaptureError;
        _audioCaptureService.Dispose();
        _engine.PartialResultAvailable -= OnPartialResultAvailable;
        _engine.Dispose();
    }

    /// <summary>
    /// Frames that arrive before the engine session has started are copied into the startup buffer
    /// under _lock. Afterwards, frames go straight to ProcessPcmFrame outside the lock.
    /// </summary>
    private void OnPcmFrame(object? sender, PcmFrameEventArgs e)
    {
        lock (_lock)
        {
            if (!_engineSessionStarted)
            {
                // The samples are copied with ToArray, so the buffered frame holds its own array
                // instead of the event's memory.
                _startupPcmFrames.Add(new PcmFrameEventArgs
                {
                    PcmData = e.PcmData.ToArray(),
                    Timestamp = e.Timestamp,
                    GapSincePrevious = e.GapSincePrevious
                });
                return;
            }
        }

        ProcessPcmFrame(e);
    }

    /// <summary>
    /// Called only from Start while _lock is held, right after the engine session starts. Buffered
    /// frames are therefore replayed in arrival order before any live frame is processed.
    /// </summary>
    private void FlushStartupPcmFrames()
    {
        foreach (var frame in _startupPcmFrames)
        {
            ProcessPcmFrame(frame);
        }

        _startupPcmFrames.Clear();
    }

    private void ProcessPcmFrame(PcmFrameEventArgs e)
    {
        // The analyzer sees every frame, including replayed startup frames. Its frame count,
        // speech detection and silence flags drive the no-signal check, blank detection and
        // partial gating.
        var analysis = _audioAnalyzer.ProcessFrame(e.PcmData.Span, e.Timestamp);
        // Logs the first frame and every hundredth frame after it; the analyzer is reset in Start,
        // so the count restarts for each session.
        if (_audioAnalyzer.FrameCount == 1 || _audioAnalyzer.FrameCount % 100 == 0)
        {
            DebugLog.Log($"[DictationSession] PCM frame #{_audioAnalyzer.FrameCount}, samples={e.PcmData.Length}");
        }

        if (_audioAnalyzer.FrameCount == 1)
        {
            LogSessionEvent(
                "first_pcm_frame_received",
                "First PCM frame received from audio capture.",
                LogSeverity.Info,
                LogCategory.Audio);
        }

        // The engine receives the same memory the analyzer read. Feature events are raised only
        // for frames where the analyzer produced features.
        _engine.PushAudio(e.PcmData);
        OnAudioLevelChanged(analysis.SmoothedLevel);
        if (analysis.Features is not null)
        {
            OnAudioFeaturesChanged(analysis.Features);
        }
    }

    /// <summary>
    /// Cancels any background observation and forgets the stored destination context.
    /// </summary>
    public void DiscardDestinationObservationForPrivacy()
    {
        ClearDestinationContext();
    }

    /// <summary>
    /// Awaits the capture service's drain and logs a timeout as a warning. The result is returned
    /// so callers can log callbacks that arrived after the stop request.
    /// </summary>
    private async Task<AudioCaptureStopResult> StopAudioCaptureAsync()
    {
        var result = await _audioCaptureService.StopAsync().ConfigureAwait(false);
        var eventName = result.TimedOut
            ? "audio_capture_tail_drain_timeout"
            : "audio_capture_tail_drain_completed";
        var message = result.TimedOut
            ? "[DictationSession] Audio capture drain timed out; final available PCM was flushed."
            : "[DictationSession] Audio capture drain completed before ASR finalization.";
        var diagnosticSeverity = result.TimedOut ? LogSeverity.Warning : LogSeverity.Info;
        var diagnosticCategory = LogCategory.Audio;
        var diagnosticResult = result.TimedOut ? "timeout" : "success";
        DebugLog.LogDiagnostic(
            eventName,
            message,
            diagnosticSeverity,
            diagnosticCategory,
            "DictationSession",
            result: diagnosticResult,
            properties: new Dictionary<string, object?>
            {
                ["callbacks"] = result.CallbackCount,
                ["callbacksAfterStopRequest"] = result.CallbacksAfterStopRequest,
                ["engineFrames"] = result.EngineFrameCount,
                ["finalPartialFrameSamples"] = result.FinalPartialFrameSamples,
                ["finalPartialFramePaddingSamples"] = result.FinalPartialFramePaddingSamples,
                ["drainDurationMs"] = result.DrainDuration?.TotalMilliseconds
            });
        return result;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The engine session is cancelled and reset
    /// without finalization, and errors from that are only logged. The session closes with outcome
    /// audio_capture_no_signal, the Error state and an ErrorOccurred event of kind NoSignal.
    /// </summary>
    private Task HandleNoSignalFailureAsync()
    {
        try
        {
            _engine.CancelSession();
            _engine.Reset();
        }
        catch (Exception ex)
        {
            DebugLog.Log("[DictationSession] Engine reset after no-signal detection failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        SetMetricsOutcome("audio_capture_no_signal", "AUDIO-MIC-SIGNAL-001");
        LogSessionEvent(
            "audio_capture_no_signal",
            "Lorsabex could not detect any microphone input. Check the selected input, hardware mute, and Windows input volume.",
            LogSeverity.Error,
            LogCategory.Audio,
            result: "failure",
            errorCode: "AUDIO-MIC-SIGNAL-001");
        CompleteMetrics();
        OnStateChanged(DictationState.Error);
        OnDictationError(new DictationErrorEventArgs
        {
            Message = "Lorsabex could not detect any microphone input. Check the selected input, hardware mute, and Windows input volume.",
            AudioCaptureErrorKind = AudioCaptureErrorKind.NoSignal,
            ErrorCode = "AUDIO-MIC-SIGNAL-001"
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Partials produced before the analyzer has detected speech never reach the sink, the metrics
    /// or PartialTranscriptReceived.
    /// </summary>
    private void OnPartialResultAvailable(object? sender, AsrPartialResultEventArgs e)
    {
        if (!_audioAnalyzer.HasDetectedSpeech)
        {
            return;
        }

        // The sink is updated before metrics and subscribers, in that order for every accepted
        // partial.
        _sink.OnPartialResult(e.Text);
        RecordPartialMetrics();
        OnPartialTranscriptReceived(e.Text);
    }

    private void OnStateChanged(DictationState state)
    {
        StateChanged?.Invoke(this, state);
    }

    private void OnPartialTranscriptReceived(string text)
    {
        PartialTranscriptReceived?.Invoke(this, text);
    }

    private void OnAudioLevelChanged(float level)
    {
        AudioLevelChanged?.Invoke(this, level);
    }

    /// <summary>
    /// Zeroes volume and speed, and picks the activity value and state label according to whether
    /// the engine streams.
    /// </summary>
    private void PublishFinalizationAudioFeatures()
    {
        AudioFeaturesChanged?.Invoke(this, new DictationAudioFeatures(
            Volume: 0,
            Speed: 0,
            Activity: _engine.Capabilities.SupportsStreaming ? 0.35 : 0.55,
            Tonality: 0.5,
            Peak: false,
            Enabled: true,
            State: _engine.Capabilities.SupportsStreaming ? "transcribing" : "finalizing"));
    }

    private void OnAudioFeaturesChanged(DictationAudioFeatures features)
    {
        AudioFeaturesChanged?.Invoke(this, features);
    }

    private void OnDictationError(DictationErrorEventArgs args)
    {
        ErrorOccurred?.Invoke(this, args);
    }

    /// <summary>
    /// Runtime capture errors are only logged; they neither end the session nor raise
    /// ErrorOccurred.
    /// </summary>
    private void OnAudioCaptureError(object? sender, AudioCaptureErrorEventArgs e)
    {
        DebugLog.Log(
            $"[DictationSession] Audio capture error: kind={e.Kind}; message={e.Message}",
            LogSeverity.Error,
            LogCategory.Audio);
    }

    /// <summary>
    /// Called from Start while _lock is held, so it writes the session fields directly. It undoes
    /// subscriptions and capture, then cancels and resets the engine.
    /// </summary>
    private void HandleAudioCaptureStartFailure(AudioCaptureStartException ex)
    {
        DebugLog.Log($"[DictationSession] Audio capture startup failed: kind={ex.Kind}; message={ex.Message}");

        _isActive = false;
        _engineSessionStarted = false;
        _startupPcmFrames.Clear();
        _audioCaptureService.OnPcmFrame -= OnPcmFrame;
        _audioCaptureService.OnError -= OnAudioCaptureError;
        _engine.PartialResultAvailable -= OnPartialResultAvailable;

        try
        {
            _audioCaptureService.Stop();
        }
        catch (Exception cleanupEx)
        {
            DebugLog.Log("[DictationSession] Audio capture cleanup after start failure failed: " + cleanupEx.GetType().Name + ": " + cleanupEx.Message);
        }

        try
        {
            _engine.CancelSession();
            _engine.Reset();
        }
        catch (Exception resetEx)
        {
            DebugLog.Log("[DictationSession] Engine reset after audio start failure failed: " + resetEx.GetType().Name + ": " + resetEx.Message);
        }

        // The exception's own error code is preferred; the kind-based code is used only when the
        // exception carries none.
        SetMetricsOutcome("audio_capture_failed", ex.ErrorCode ?? GetAudioCaptureErrorCode(ex.Kind), ex.Kind.ToString());
        LogSessionEvent(
            GetAudioCaptureEventName(ex.Kind),
            ex.Message,
            LogSeverity.Error,
            LogCategory.Audio,
            result: "failure",
            errorCode: ex.ErrorCode ?? GetAudioCaptureErrorCode(ex.Kind));
        CompleteMetrics();
        OnStateChanged(DictationState.Error);
        // For kinds without a fixed text, the user message falls back to the exception message.
        OnDictationError(new DictationErrorEventArgs
        {
            Message = GetAudioCaptureUserMessage(ex.Kind, ex.Message),
            Exception = ex,
            AudioCaptureErrorKind = ex.Kind,
            ErrorCode = ex.ErrorCode ?? GetAudioCaptureErrorCode(ex.Kind)
        });
    }

    /// <summary>
    /// Unmapped kinds, including Unknown, get the generic start-failed event name.
    /// </summary>
    private static string GetAudioCaptureEventName(AudioCaptureErrorKind kind) => kind switch
    {
        AudioCaptureErrorKind.PermissionDenied => "audio_capture_permission_denied",
        AudioCaptureErrorKind.NoDevice => "audio_capture_device_missing",
        AudioCaptureErrorKind.DeviceUnavailable => "audio_capture_device_unavailable",
        AudioCaptureErrorKind.DeviceInUse => "audio_capture_device_in_use",
        AudioCaptureErrorKind.AudioServiceUnavailable => "audio_capture_service_unavailable",
        AudioCaptureErrorKind.Timeout => "audio_capture_timeout",
        AudioCaptureErrorKind.NoSignal => "audio_capture_no_signal",
        _ => "audio_capture_start_failed"
    };

    /// <summary>
    /// Unmapped kinds get AUDIO-CAPTURE-001.
    /// </summary>
    private static string GetAudioCaptureErrorCode(AudioCaptureErrorKind kind) => kind switch
    {
        AudioCaptureErrorKind.PermissionDenied => "AUDIO-MIC-PERMISSION-001",
        AudioCaptureErrorKind.NoDevice => "AUDIO-MIC-DEVICE-001",
        AudioCaptureErrorKind.DeviceUnavailable => "AUDIO-MIC-DEVICE-002",
        AudioCaptureErrorKind.DeviceInUse => "AUDIO-MIC-DEVICE-003",
        AudioCaptureErrorKind.AudioServiceUnavailable => "AUDIO-MIC-SERVICE-001",
        AudioCaptureErrorKind.Timeout => "AUDIO-MIC-SERVICE-002",
        AudioCaptureErrorKind.NoSignal => "AUDIO-MIC-SIGNAL-001",
        _ => "AUDIO-CAPTURE-001"
    };

    /// <summary>
    /// Unmapped kinds return the fallback text, which callers pass as the exception message.
    /// </summary>
    private static string GetAudioCaptureUserMessage(AudioCaptureErrorKind kind, string fallback) => kind switch
    {
        AudioCaptureErrorKind.PermissionDenied => "Windows is blocking microphone access for Lorsabex.",
        AudioCaptureErrorKind.NoDevice => "No microphone is connected or enabled.",
        AudioCaptureErrorKind.DeviceUnavailable => "The selected microphone is no longer available.",
        AudioCaptureErrorKind.DeviceInUse => "Another app is preventing private microphone access.",
        AudioCaptureErrorKind.AudioServiceUnavailable => "The Windows audio service is not available.",
        AudioCaptureErrorKind.Timeout => "Windows did not respond while Lorsabex was opening the microphone.",
        AudioCaptureErrorKind.NoSignal => "Lorsabex could not detect any microphone input.",
        _ => fallback
    };

    /// <summary>
    /// A null engine text becomes empty. The pipeline result is returned whether or not it
    /// succeeded, so callers use its Text in either case; a failure is logged as an error.
    /// </summary>
    private TranscriptTransformationResult TransformFinalTranscript(string text)
    {
        // Read the rule-set language, not the ASR hint: auto-detect Whisper
        // carries a literal "auto" hint that could never match a language code.
        var result = _transformationPipeline.Transform(new TranscriptTransformationRequest(
            Text: text ?? string.Empty,
            LanguageCode: _sessionConfig.DictionaryLanguageCode ?? _sessionConfig.Language!,
            LocalNow: DateTimeOffset.Now,
            Culture: CultureInfo.CurrentCulture,
            EngineId: _sessionConfig.EngineId,
            ModelId: _sessionConfig.ModelId));
        DebugLog.LogDiagnostic(
            result.Succeeded
                ? "transcript_transformation_completed"
                : "transcript_transformation_failed",
            result.Succeeded
                ? "Transcript transformation completed."
                : "Transcript transformation failed; normalized ASR text was preserved.",
            result.Succeeded ? LogSeverity.Info : LogSeverity.Error,
            LogCategory.System,
            "TranscriptTransformationPipeline",
            result.Succeeded ? "success" : "failure",
            properties: new Dictionary<string, object?>
            {
                ["durationMs"] = result.Duration.TotalMilliseconds,
                ["appliedRuleCount"] = result.AppliedRuleCount,
                ["inputCharacterCount"] = text?.Length ?? 0,
                ["outputCharacterCount"] = result.Text.Length
            });
        return result;
    }

    /// <summary>
    /// A service context is accepted only if it carries exactly the observation id that was
    /// requested. A null, mismatched or throwing result yields an unknown context with that id. A
    /// blank session id is replaced by a new GUID, and a default start time by the current time.
    /// </summary>
    private DestinationContext CreateInitialDestinationContext(DictationMetrics metrics)
    {
        var observation = new DestinationObservationId
        {
            SessionId = string.IsNullOrWhiteSpace(metrics.DictationSessionId)
                ? Guid.NewGuid().ToString("N")
                : metrics.DictationSessionId,
            Generation = Interlocked.Increment(ref _destinationObservationGeneration)
        };
        var observedAt = metrics.SessionStartTs == default ? DateTimeOffset.UtcNow : metrics.SessionStartTs;

        try
        {
            var context = _destinationContextService.CreateInitialContext(observation, observedAt);
            if (context is not null && context.Observation == observation)
            {
                return context;
            }

            DebugLog.Log("[DictationSession] Destination context service returned an invalid observation; using the unknown context.");
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[DictationSession] Destination context initialization failed; using the unknown context: {ex.GetType().Name}");
        }

        return DestinationContext.Unknown(observation, observedAt);
    }

    /// <summary>
    /// Uses the stored destination context, or, when none is stored, an unknown one with a new GUID
    /// session id and a fresh generation.
    /// </summary>
    private Task<PreparedDictationOutput> PrepareOutputAsync(string baselineText)
    {
        DestinationContext destination;
        lock (_lock)
        {
            destination = _destinationContext ?? DestinationContext.Unknown(
                new DestinationObservationId
                {
                    SessionId = Guid.NewGuid().ToString("N"),
                    Generation = Interlocked.Increment(ref _destinationObservationGeneration)
                },
                DateTimeOffset.UtcNow);
        }

        return PrepareOutputAsync(baselineText, destination);
    }

    /// <summary>
    /// When observation is off, the stored context's id is reused but marked unknown at the current
    /// time. When it is on, a new observation is taken with a 100 ms deadline, and the context
    /// observed since Start is not used.
    /// </summary>
    private async Task<PreparedDictationOutput> PrepareOutputForFinalizationAsync(string? baselineText)
    {
        if (!_destinationContextService.IsObservationEnabled)
        {
            DestinationContext current;
            lock (_lock)
            {
                current = _destinationContext ?? DestinationContext.Unknown(
                    new DestinationObservationId
                    {
                        SessionId = Guid.NewGuid().ToString("N"),
                        Generation = Interlocked.Increment(ref _destinationObservationGeneration)
                    },
                    DateTimeOffset.UtcNow);
            }

            return await PrepareOutputAsync(
                baselineText,
                DestinationContext.Unknown(current.Observation, DateTimeOffset.UtcNow)).ConfigureAwait(false);
        }

        var destination = await RefreshDestinationContextAsync(100).ConfigureAwait(false);
        return await PrepareOutputAsync(baselineText, destination).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts the preparer's result only if it is a pure identity: all three texts equal the
    /// baseline, the outcome is Identity, the observation matches and no attribution is appended.
    /// Any other result, a null or an exception is replaced by identity output. The insertion text
    /// is therefore always the baseline transcript.
    /// </summary>
    private async Task<PreparedDictationOutput> PrepareOutputAsync(
        string? baselineText,
        DestinationContext destination)
    {
        try
        {
            var prepared = await _outputPreparer.PrepareAsync(new DictationOutputPreparationRequest
            {
                BaselineText = baselineText,
                Destination = destination
            }).ConfigureAwait(false);
            if (prepared is not null &&
                string.Equals(prepared.BaselineText, baselineText, StringComparison.Ordinal) &&
                prepared.Destination.Observation == destination.Observation &&
                string.Equals(prepared.BodyText, baselineText, StringComparison.Ordinal) &&
                string.Equals(prepared.InsertionText, baselineText, StringComparison.Ordinal) &&
                prepared.Outcome == DestinationTextPreparationOutcome.Identity &&
                prepared.BodyText is not null &&
                prepared.InsertionText is not null &&
                prepared.Attribution is { ShouldAppend: false })
            {
                return prepared;
            }

            DebugLog.Log("[DictationSession] Destination output preparer returned an invalid result; preserving the baseline transcript.");
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[DictationSession] Destination output preparation failed; preserving the baseline transcript: {ex.GetType().Name}");
        }

        return CreateIdentityPreparedOutput(baselineText, destination);
    }

    /// <summary>
    /// Uses the current metrics session id when one exists, otherwise a new GUID; the context is
    /// always unknown.
    /// </summary>
    private DestinationContext CreateRecoveryDestinationContext()
    {
        lock (_lock)
        {
            var sessionId = _metrics?.DictationSessionId;
            return DestinationContext.Unknown(
                new DestinationObservationId
                {
                    SessionId = string.IsNullOrWhiteSpace(sessionId)
                        ? Guid.NewGuid().ToString("N")
                        : sessionId,
                    Generation = Interlocked.Increment(ref _destinationObservationGeneration)
                },
                DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Starts a background observation with a 400 ms timeout. It adopts the result only if the
    /// session is still active, this observation was not cancelled and the stored context still
    /// carries the same id. It runs from Start under _lock, which protects the swap of cancellation
    /// sources.
    /// </summary>
    private void BeginInitialDestinationObservation(DestinationContext initialContext)
    {
        if (!_destinationContextService.IsObservationEnabled)
        {
            return;
        }

        // Any earlier observation is cancelled and disposed before the new source takes its place.
        var cancellation = new CancellationTokenSource();
        _destinationObservationCancellation?.Cancel();
        _destinationObservationCancellation?.Dispose();
        _destinationObservationCancellation = cancellation;

        _ = Task.Run(async () =>
        {
            var observationStartedAt = Stopwatch.GetTimestamp();
            try
            {
                var observed = await _destinationContextService.ObserveAsync(
                    initialContext.Observation,
                    initialContext.ObservedAt,
                    timeoutMilliseconds: 400,
                    cancellation.Token).ConfigureAwait(false);
                // A result for a different observation id, or one that finished after
                // cancellation, is discarded.
                if (observed.Observation != initialContext.Observation || cancellation.IsCancellationRequested)
                {
                    return;
                }

                // Duration and outcome of the initial observation are recorded only when its
                // result is adopted.
                lock (_lock)
                {
                    if (_isActive &&
                        !cancellation.IsCancellationRequested &&
                        _destinationContext?.Observation == initialContext.Observation)
                    {
                        RecordDestinationObservationDuration(
                            initialContext.Observation,
                            isFinalRefresh: false,
                            Stopwatch.GetElapsedTime(observationStartedAt).TotalMilliseconds);
                        RecordDestinationObservationOutcome(
                            initialContext.Observation,
                            isFinalRefresh: false);
                        _destinationContext = observed;
                    }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Other errors leave the unknown context in place. Cancellation, which occurs when
                // the session ends or the context is cleared, is caught and ignored above.
                DebugLog.Log($"[DictationSession] Initial destination observation failed; preserving unknown context: {ex.GetType().Name}");
            }
        });
    }

    /// <summary>
    /// Each refresh takes a new generation under _lock, so its id differs from the initial
    /// observation's. The unknown context is returned when observation is off, or when the service
    /// cancels, fails or answers for a different id.
    /// </summary>
    private async Task<DestinationContext> RefreshDestinationContextAsync(int deadlineMilliseconds)
    {
        DestinationObservationId observation;
        DestinationContext unknown;
        lock (_lock)
        {
            var sessionId = _metrics?.DictationSessionId;
            observation = new DestinationObservationId
            {
                SessionId = string.IsNullOrWhiteSpace(sessionId)
                    ? Guid.NewGuid().ToString("N")
                    : sessionId,
                Generation = Interlocked.Increment(ref _destinationObservationGeneration)
            };
        }

        var observedAt = DateTimeOffset.UtcNow;
        unknown = DestinationContext.Unknown(observation, observedAt);
        if (!_destinationContextService.IsObservationEnabled)
        {
            return unknown;
        }

        try
        {
            var observationStartedAt = Stopwatch.GetTimestamp();
            using var cancellation = new CancellationTokenSource();
            var observed = await _destinationContextService.ObserveAsync(
                observation,
                observedAt,
                deadlineMilliseconds,
                cancellation.Token).ConfigureAwait(false);
            // Duration and outcome are recorded before the id check, so a mismatched answer still
            // contributes timing to metrics.
            RecordDestinationObservationDuration(
                observation,
                isFinalRefresh: true,
                Stopwatch.GetElapsedTime(observationStartedAt).TotalMilliseconds);
            RecordDestinationObservationOutcome(observation, isFinalRefresh: true);
            return observed.Observation == observation ? observed : unknown;
        }
        catch (OperationCanceledException)
        {
            return unknown;
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[DictationSession] Final destination observation failed; preserving unknown context: {ex.GetType().Name}");
            return unknown;
        }
    }

    /// <summary>
    /// Ignores NaN, infinite or negative durations, and any observation whose session id differs
    /// from the current metrics. A late observation from an earlier session cannot write into a
    /// newer session's metrics.
    /// </summary>
    private void RecordDestinationObservationDuration(
        DestinationObservationId observation,
        bool isFinalRefresh,
        double durationMilliseconds)
    {
        if (double.IsNaN(durationMilliseconds) ||
            double.IsInfinity(durationMilliseconds) ||
            durationMilliseconds < 0)
        {
            return;
        }

        lock (_lock)
        {
            if (_metrics is null ||
                !string.Equals(_metrics.DictationSessionId, observation.SessionId, StringComparison.Ordinal))
            {
                return;
            }

            if (isFinalRefresh)
            {
                _metrics.DestinationFinalObservationDurationMs = durationMilliseconds;
                return;
            }

            _metrics.DestinationInitialObservationDurationMs = durationMilliseconds;
        }
    }

    /// <summary>
    /// Only services that also expose observation diagnostics contribute an outcome. The
    /// diagnostics must belong to the same observation and to the session of the current metrics.
    /// </summary>
    private void RecordDestinationObservationOutcome(
        DestinationObservationId observation,
        bool isFinalRefresh)
    {
        if (_destinationContextService is not IDestinationObservationDiagnosticsSource diagnosticsSource ||
            !diagnosticsSource.TryTakeObservationDiagnostics(
                observation,
                out var diagnostics) ||
            diagnostics.Observation != observation)
        {
            return;
        }

        lock (_lock)
        {
            if (_metrics is null ||
                !string.Equals(_metrics.DictationSessionId, observation.SessionId, StringComparison.Ordinal))
            {
                return;
            }

            if (isFinalRefresh)
            {
                _metrics.DestinationFinalObservationOutcome = diagnostics.Outcome;
                return;
            }

            _metrics.DestinationInitialObservationOutcome = diagnostics.Outcome;
        }
    }

    /// <summary>
    /// The identity form: body and insertion text are the unchanged baseline, and attribution is
    /// disabled. This is the only shape PrepareOutputAsync accepts from the preparer.
    /// </summary>
    private static PreparedDictationOutput CreateIdentityPreparedOutput(
        string? baselineText,
        DestinationContext destination)
    {
        return new PreparedDictationOutput
        {
            BaselineText = baselineText,
            BodyText = baselineText,
            InsertionText = baselineText,
            Destination = destination,
            Outcome = DestinationTextPreparationOutcome.Identity,
            Attribution = DestinationAttributionDecision.Disabled
        };
    }

    /// <summary>
    /// Cancelling under _lock means a background observation that takes the lock later sees its
    /// token cancelled and leaves _destinationContext null.
    /// </summary>
    private void ClearDestinationContext()
    {
        lock (_lock)
        {
            _destinationObservationCancellation?.Cancel();
            _destinationObservationCancellation?.Dispose();
            _destinationObservationCancellation = null;
            _destinationContext = null;
        }
    }

    /// <summary>
    /// A partial counts toward PartialsBeforeStopCount and the first in-recording timestamp only
    /// while stop has not been requested. Every accepted partial's time is kept for the cadence
    /// percentiles.
    /// </summary>
    private void RecordPartialMetrics()
    {
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var isFirstPartial = !metrics.FirstPartialTs.HasValue;
        if (isFirstPartial)
        {
            metrics.FirstPartialTs = now;
        }

        metrics.PartialCount++;
        _partialTimestamps.Add(now);

        if (!_stopRequested)
        {
            metrics.PartialsBeforeStopCount++;
            if (!metrics.FirstInRecordingPartialTs.HasValue)
            {
                metrics.FirstInRecordingPartialTs = now;
            }
        }

        if (isFirstPartial)
        {
            LogSessionEvent(
                "first_transcription_chunk_received",
                "First transcription chunk received.",
                LogSeverity.Info,
                LogCategory.Engine);
        }
    }

    /// <summary>
    /// Stamps the finalize time and logs the latency figures read from the metrics object. A
    /// missing first-partial latency is attributed to a full-pass engine only when
    /// SupportsStreaming is explicitly false.
    /// </summary>
    private void RecordFinalizeMetrics()
    {
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        metrics.FinalizeTs = DateTimeOffset.UtcNow;

        if (metrics.FirstInRecordingPartialLatencyMs.HasValue)
        {
            DebugLog.Log($"[Diagnostics] First in-recording partial latency: {metrics.FirstInRecordingPartialLatencyMs.Value:0.0} ms");
        }
        else
        {
            DebugLog.Log("[Diagnostics] First in-recording partial latency: n/a (no partial before stop)");
        }

        DebugLog.Log($"[Diagnostics] Partials before stop: {metrics.PartialsBeforeStopCount}");

        if (metrics.FinalizeStartToFinalTextMs.HasValue)
        {
            DebugLog.Log($"[Diagnostics] Finalize start to final text: {metrics.FinalizeStartToFinalTextMs.Value:0.0} ms");
        }

        if (metrics.FirstPartialLatencyMs.HasValue)
        {
            DebugLog.Log($"[Diagnostics] First partial latency: {metrics.FirstPartialLatencyMs.Value:0.0} ms");
        }
        else if (metrics.SupportsStreaming == false)
        {
            DebugLog.Log("[Diagnostics] First partial latency: n/a (engine is full-pass)");
        }
        else
        {
            DebugLog.Log("[Diagnostics] First partial latency: n/a (no partial received)");
        }
    }

    private void RecordFinalizeStartMetrics()
    {
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        metrics.FinalizeStartTs = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Original and processed durations fall back to the overall audio duration when the engine
    /// reports zero for them. For example, AudioDuration 3 s with a processed duration of zero
    /// records 3 s as processed.
    /// </summary>
    private void RecordAsrDurations(AsrFinalResult result)
    {
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        metrics.AsrProcessingDurationMs = result.ProcessingDuration.TotalMilliseconds;
        metrics.AsrProcessorSetupDurationMs = result.ProcessorSetupDuration?.TotalMilliseconds;
        metrics.AsrPreprocessDurationMs = result.PreprocessDuration?.TotalMilliseconds;
        metrics.AsrInferenceDurationMs = result.InferenceDuration?.TotalMilliseconds;
        metrics.AsrPostprocessDurationMs = result.PostprocessDuration?.TotalMilliseconds;
        metrics.OriginalAudioDurationSeconds = result.OriginalAudioDuration.TotalSeconds > 0
            ? result.OriginalAudioDuration.TotalSeconds
            : result.AudioDuration.TotalSeconds;
        metrics.ProcessedAudioDurationSeconds = result.ProcessedAudioDuration.TotalSeconds > 0
            ? result.ProcessedAudioDuration.TotalSeconds
            : result.AudioDuration.TotalSeconds;
        metrics.TrimmedAudioDurationSeconds = result.TrimmedAudioDuration.TotalSeconds;
        metrics.ProcessedAudioRealTimeFactor = result.RealTimeFactor;
        metrics.PerformanceNote = result.PerformanceNote;
        metrics.DecodeAttemptCount = result.DecodeAttemptCount;
        metrics.RepetitionRecoveryAttempted = result.RepetitionRecoveryAttempted;
        metrics.RepetitionRecoveryApplied = result.RepetitionRecoveryApplied;

        var performanceNote = string.IsNullOrWhiteSpace(result.PerformanceNote)
            ? string.Empty
            : $"; note={result.PerformanceNote}";

        DebugLog.Log(
            $"[Diagnostics] Transcription complete: processingMs={result.ProcessingDuration.TotalMilliseconds:0.0}; " +
            $"originalAudioMs={metrics.OriginalAudioDurationSeconds * 1000:0.0}; " +
            $"processedAudioMs={metrics.ProcessedAudioDurationSeconds * 1000:0.0}; " +
            $"trimmedAudioMs={metrics.TrimmedAudioDurationSeconds * 1000:0.0}; " +
            $"setupMs={metrics.AsrProcessorSetupDurationMs?.ToString("0.0") ?? "n/a"}; " +
            $"preprocessMs={metrics.AsrPreprocessDurationMs?.ToString("0.0") ?? "n/a"}; " +
            $"inferenceMs={metrics.AsrInferenceDurationMs?.ToString("0.0") ?? "n/a"}; " +
            $"postprocessMs={metrics.AsrPostprocessDurationMs?.ToString("0.0") ?? "n/a"}; " +
            $"decodeAttempts={metrics.DecodeAttemptCount}; repetitionRecoveryAttempted={metrics.RepetitionRecoveryAttempted}; " +
            $"repetitionRecoveryApplied={metrics.RepetitionRecoveryApplied}; " +
            $"rtf={result.RealTimeFactor:0.00}; status={result.ChunkingStatus}{performanceNote}");
    }

    private void RecordInsertStartMetrics()
    {
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        metrics.InsertStartTs = DateTimeOffset.UtcNow;
    }

    private void RecordInsertEndMetrics()
    {
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        metrics.InsertEndTs = DateTimeOffset.UtcNow;
    }

    private void RecordInsertResultMetrics(bool inserted)
    {
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        metrics.InsertSucceeded = inserted;
    }

    /// <summary>
    /// A null receipt throws. DeliveryAttempted is true when any transport was used, the clipboard
    /// was written, input may have been dispatched, or the outcome is confirmed,
    /// dispatched-unconfirmed or indeterminate. Otherwise the delivery counts as not attempted.
    /// </summary>
    private void RecordDeliveryReceiptMetrics(OutputDeliveryReceipt? receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        metrics.DeliveryTransport = receipt.Transport;
        metrics.DeliveryOutcome = receipt.Outcome;
        metrics.DeliveryReason = receipt.Reason;
        metrics.ClipboardWriteSucceeded = receipt.ClipboardWriteSucceeded;
        metrics.InputMayHaveBeenDispatched = receipt.InputMayHaveBeenDispatched;
        metrics.DeliveryAttempted = receipt.Transport != OutputTransport.None ||
                                    receipt.ClipboardWriteSucceeded ||
                                    receipt.InputMayHaveBeenDispatched ||
                                    receipt.Outcome is
                                        OutputDeliveryOutcome.ConfirmedByAdapter or
                                        OutputDeliveryOutcome.DispatchedUnconfirmed or
                                        OutputDeliveryOutcome.Indeterminate;
    }

    /// <summary>
    /// Raises Pasting, delivers InsertionText through the coordinator and treats HasUsableOutput as
    /// success. When trackMetrics is set, insert end time and result are recorded in finally even
    /// if delivery throws; the exception then propagates to the caller.
    /// </summary>
    private async Task<bool> InsertFinalTranscriptAsync(
        PreparedDictationOutput preparedOutput,
        bool trackMetrics,
        bool trackCompletionTelemetry,
        IReadOnlyList<TranscriptTextRange>? dictionaryAppliedRanges = null)
    {
        ArgumentNullException.ThrowIfNull(preparedOutput);
        var finalText = preparedOutput.InsertionText;
        var insertionMode = _insertionModeProvider.PreferredInsertionMode;
        var inserted = false;

        if (trackMetrics)
        {
            RecordInsertStartMetrics();
        }

        try
        {
            OnStateChanged(DictationState.Pasting);
            LogSessionEvent(
                "transcript_insert_started",
                "Transcript insertion started.",
                LogSeverity.Info,
                LogCategory.UI);

            DebugLog.Log($"[DictationSession] Inserting text with mode: {insertionMode}");
            var insertStopwatch = Stopwatch.StartNew();
            var deliveryReceipt = await _deliveryCoordinator.DeliverAsync(
                preparedOutput,
                insertionMode).ConfigureAwait(false);
            RecordDeliveryReceiptMetrics(deliveryReceipt);
            inserted = deliveryReceipt.HasUsableOutput;
            DebugLog.LogDiagnostic(
                "dictation_delivery_completed",
                "Dictation delivery completed.",
                LogSeverity.Info,
                LogCategory.System,
                "DictationDeliveryCoordinator",
                deliveryReceipt.Outcome.ToString(),
                properties: new Dictionary<string, object?>
                {
                    ["transport"] = deliveryReceipt.Transport.ToString(),
                    ["reason"] = deliveryReceipt.Reason.ToString(),
                    ["clipboardWriteSucceeded"] = deliveryReceipt.ClipboardWriteSucceeded,
                    ["inputMayHaveBeenDispatched"] = deliveryReceipt.InputMayHaveBeenDispatched
                });
            insertStopwatch.Stop();
            DebugLog.Log($"[DictationSession] InsertTextAsync completed in {insertStopwatch.Elapsed.TotalMilliseconds:0.0} ms");
            DebugLog.Log($"[DictationSession] Text insertion result: {inserted}");
        }
        finally
        {
            if (trackMetrics)
            {
                RecordInsertEndMetrics();
                RecordInsertResultMetrics(inserted);
            }
        }

        // Time saved is computed from the inserted text and the analyzer's captured duration, and
        // it is written to metrics even when insertion failed.
        var speechDurationSeconds = GetCapturedAudioDurationSeconds();
        var timeSavedSeconds = TimeSavedCalculator.CalculateDisplayedTimeSavedSeconds(finalText, speechDurationSeconds);
        if (_metrics != null)
        {
            _metrics.TranscriptCharacterCount = TimeSavedCalculator.CountCharacters(finalText);
            _metrics.TranscriptWordCount = TranscriptMetricsCalculator.CountWords(finalText);
            _metrics.TimeSavedSeconds = timeSavedSeconds;
        }

        // A failed delivery records insert_failed and returns false, with no state change and no
        // history entry.
        if (!inserted)
        {
            SetMetricsOutcome("insert_failed", "OUTPUT-INSERT-001");
            LogSessionEvent(
                "transcript_insert_failed",
                "Transcript insertion failed.",
                LogSeverity.Error,
                LogCategory.UI,
                result: "failure",
                errorCode: "OUTPUT-INSERT-001");
            return false;
        }

        // History and completion telemetry are written only after a successful delivery.
        RecordToHistory(finalText, speechDurationSeconds, timeSavedSeconds, dictionaryAppliedRanges);

        if (trackCompletionTelemetry)
        {
            TrackSessionEvent("DictationCompleted", finalText);
        }
        SetMetricsOutcome("inserted");
        LogSessionEvent(
            "transcript_insert_completed",
            "Transcript inserted successfully.",
            LogSeverity.Info,
            LogCategory.UI);
        LogSessionEvent(
            "dictation_session_completed",
            "Dictation session completed successfully.",
            LogSeverity.Info,
            LogCategory.System);
        OnStateChanged(DictationState.Inserted);
        return true;
    }

    /// <summary>
    /// Closes the current metrics in a fixed order: usage stop, audio duration, cadence
    /// percentiles, KPI summary, incident, runtime check, telemetry, usage completion and recorder.
    /// _metrics is cleared last, because several of these helpers read the field; later calls then
    /// return early.
    /// </summary>
    private void CompleteMetrics()
    {
        var metrics = _metrics;
        if (metrics == null)
        {
            return;
        }

        RecordUsageStop();
        metrics.AudioDurationSeconds = GetCapturedAudioDurationSeconds();
        // Cadence is the gap between consecutive partials, so at least two partials are needed.
        // With partials at 0, 100, 250 and 600 ms, the gaps are 100, 150 and 350, giving P50 of
        // 150 and P95 of 150 + 200 × 0.9 = 330.
        if (_partialTimestamps.Count >= 2)
        {
            var cadenceMs = new List<double>(_partialTimestamps.Count - 1);
            for (var i = 1; i < _partialTimestamps.Count; i++)
            {
                cadenceMs.Add((_partialTimestamps[i] - _partialTimestamps[i - 1]).TotalMilliseconds);
            }

            metrics.PartialCadenceMsP50 = CalculatePercentile(cadenceMs, 0.50d);
            metrics.PartialCadenceMsP95 = CalculatePercentile(cadenceMs, 0.95d);
        }
        else
        {
            metrics.PartialCadenceMsP50 = null;
            metrics.PartialCadenceMsP95 = null;
        }

        EmitSessionKpiSummary(metrics);
        PersistIncidentIfNeeded(metrics);
        EvaluateRuntimePerformance(null);
        _ = _telemetryService.TrackTranscriptionFinishedAsync(metrics);
        CompleteUsage(metrics);
        _metricsRecorder.CompleteSession(metrics);
        _metrics = null;
    }

    /// <summary>
    /// Uses the time stop was pressed, or the current time when stop was never pressed, as on the
    /// cancel and termination paths.
    /// </summary>
    private void RecordUsageStop()
    {
        var metrics = _metrics;
        if (metrics is null)
        {
            return;
        }

        _usageSessionRecorder.RecordStop(new UsageSessionStop(
            metrics.DictationSessionId,
            (metrics.StopPressedTs ?? DateTimeOffset.UtcNow).ToUniversalTime(),
            GetCapturedAudioDurationSeconds(),
            null));
    }

    /// <summary>
    /// The target application id is reported only when insertion succeeded, and it is read from the
    /// router's last target at completion time.
    /// </summary>
    private void CompleteUsage(DictationMetrics metrics)
    {
        _usageSessionRecorder.CompleteSession(CreateUsageCompletion(metrics) with
        {
            TargetApplicationId = metrics.InsertSucceeded == true
                ? _outputRouter.LastTargetApplicationId
                : null
        });
    }

    /// <summary>
    /// Maps the outcome string to a usage outcome and failure category; insert_failed still counts
    /// as Completed. Unlisted outcomes, including a session still marked started, become Failed
    /// with Unknown. For example, audio_capture_no_signal maps to Failed with CaptureFailed.
    /// </summary>
    internal static UsageSessionCompletion CreateUsageCompletion(DictationMetrics metrics)
    {
        var (outcome, failure) = metrics.Outcome switch
        {
            "inserted" or "insert_failed" => (UsageSessionOutcome.Completed, (UsageFailureCategory?)null),
            "completed_blank" => (UsageSessionOutcome.Empty, null),
            "cancelled_empty" or "cancelled_recoverable" or "cancelled_terminated" or "terminated" => (UsageSessionOutcome.Cancelled, null),
            "voice_input_isolation_failed" => (UsageSessionOutcome.Blocked, UsageFailureCategory.ConcurrentAudioSession),
            "audio_capture_failed" or "audio_capture_no_signal" => (UsageSessionOutcome.Failed, UsageFailureCategory.CaptureFailed),
            "failed" or "cancelled_recovery_failed" => (UsageSessionOutcome.Failed, UsageFailureCategory.Transcription),
            _ => (UsageSessionOutcome.Failed, UsageFailureCategory.Unknown)
        };
        // Word and character counts, the fixed 190.0 value and time saved are reported only for
        // inserted, insert_failed and completed_blank; every other outcome reports null for them.
        var contributedWords = metrics.Outcome is "inserted" or "insert_failed" or "completed_blank";
        return new UsageSessionCompletion(
            metrics.DictationSessionId,
            DateTimeOffset.UtcNow,
            outcome,
            failure,
            metrics.InsertSucceeded,
            metrics.ProcessedAudioDurationSeconds,
            contributedWords ? metrics.TranscriptWordCount : null,
            contributedWords ? metrics.TranscriptCharacterCount : null,
            contributedWords ? 190.0 : null,
            contributedWords ? metrics.TimeSavedSeconds : null,
            metrics.FinalizeStartToFinalTextMs,
            metrics.StopToPasteMs,
            metrics.AsrProcessingDurationMs,
            metrics.ProcessedAudioRealTimeFactor,
            null);
    }

    /// <summary>
    /// Runs the watchdog at most once per instance, and only when a watchdog, its context and live
    /// metrics all exist. The flag is set before evaluation, so a check that throws is not retried.
    /// The asynchronous evaluation is waited on synchronously; its result is logged and raised
    /// through RuntimePerformanceEvaluated.
    /// </summary>
    private void EvaluateRuntimePerformance(Exception? failure)
    {
        var metrics = _metrics;
        if (_runtimePerformanceWatchdog is null ||
            _runtimePerformanceContext is null ||
            metrics is null ||
            _runtimePerformanceEvaluated)
        {
            return;
        }

        _runtimePerformanceEvaluated = true;
        try
        {
            var result = _runtimePerformanceWatchdog.EvaluateAsync(_runtimePerformanceContext, metrics, failure)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            DebugLog.LogDiagnostic(
                result.Passed
                    ? "transcription_backend_runtime_check_passed"
                    : "transcription_backend_runtime_check_failed",
                result.Passed
                    ? "[DictationSession] First accelerated transcription runtime check passed."
                    : $"[DictationSession] First accelerated transcription runtime check failed: {result.ErrorMessage}",
                result.Passed ? LogSeverity.Info : LogSeverity.Warning,
                LogCategory.Engine,
                nameof(DictationSession),
                result: result.Passed ? "success" : "failure",
                properties: new Dictionary<string, object?>
                {
                    ["capabilityId"] = result.CapabilityId,
                    ["backendId"] = result.BackendId,
                    ["modelId"] = result.ModelId,
                    ["engineInitializationMs"] = result.EngineInitializationMs,
                    ["firstResultMs"] = result.FirstResultMs,
                    ["totalTranscriptionMs"] = result.TotalTranscriptionMs
                });
            RuntimePerformanceEvaluated?.Invoke(this, result);
        }
        catch (Exception ex)
        {
            DebugLog.LogDiagnostic(
                "transcription_backend_runtime_check_error",
                $"[DictationSession] Failed to evaluate backend runtime performance: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Warning,
                LogCategory.Engine,
                nameof(DictationSession),
                result: "failure");
        }
    }

    private double GetCapturedAudioDurationSeconds()
    {
        return _audioAnalyzer.CapturedAudioDurationSeconds;
    }

    /// <summary>
    /// Interpolates linearly between the two nearest ranks of the sorted values and returns null
    /// for an empty list. For 100, 200, 300 and 400 at 0.95, the rank is 3 × 0.95 = 2.85, giving
    /// 300 + 100 × 0.85 = 385.
    /// </summary>
    private static double? CalculatePercentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0)
        {
            return null;
        }

        var clampedPercentile = Math.Clamp(percentile, 0.0d, 1.0d);
        var sorted = values.OrderBy(value => value).ToArray();
        var rank = (sorted.Length - 1) * clampedPercentile;
        var lowerIndex = (int)Math.Floor(rank);
        var upperIndex = (int)Math.Ceiling(rank);
        // An exact integer rank, such as the median of an odd count, returns that element without
        // interpolation.
        if (lowerIndex == upperIndex)
        {
            return sorted[lowerIndex];
        }

        var fraction = rank - lowerIndex;
        return sorted[lowerIndex] + (sorted[upperIndex] - sorted[lowerIndex]) * fraction;
    }

    /// <summary>
    /// Serializes one JSON summary per session. Error details are omitted when the failure category
    /// is none, and the logged result follows the normalized outcome rather than the raw one.
    /// </summary>
    private static void EmitSessionKpiSummary(DictationMetrics metrics)
    {
        var normalizedSessionOutcome = NormalizeSessionOutcome(metrics);
        var normalizedFailureCategory = NormalizeFailureCategory(normalizedSessionOutcome);
        var nullMetricReason = ResolveNullMetricReason(metrics, normalizedSessionOutcome);
        var summary = JsonSerializer.Serialize(new
        {
            sessionOutcome = normalizedSessionOutcome,
            failureCategory = normalizedFailureCategory,
            nullMetricReason,
            engineId = metrics.EngineName,
            engineMode = metrics.EngineMode,
            supportsStreaming = metrics.SupportsStreaming,
            modelId = metrics.ModelName,
            backendId = metrics.BackendId,
            accelerationPreference = metrics.AccelerationPreference,
            accelerationAnalysisPending = metrics.AccelerationAnalysisPending,
            outcome = normalizedSessionOutcome,
            failureClass = normalizedFailureCategory,
            errorCode = normalizedFailureCategory == "none" ? null : metrics.ErrorCode,
            machineDetail = normalizedFailureCategory == "none" ? null : metrics.ErrorCode,
            userMessage = normalizedFailureCategory == "none" ? null : metrics.ErrorMessageSanitized,
            error = normalizedFailureCategory == "none" ? null : metrics.ErrorMessageSanitized,
            astDegradedReason = nullMetricReason,
            sessionStartTs = metrics.SessionStartTs.ToUniversalTime().ToString("O"),
            audioDurationSeconds = metrics.AudioDurationSeconds,
            kpis = new
            {
                firstPartialLatencyMs = metrics.FirstPartialLatencyMs,
                firstInRecordingPartialLatencyMs = metrics.FirstInRecordingPartialLatencyMs,
                timeToFinalTextMs = metrics.TimeToFinalTextMs,
                finalizeStartToFinalTextMs = metrics.FinalizeStartToFinalTextMs,
                stopToPasteMs = metrics.StopToPasteMs,
                deliveryAttemptDurationMs = metrics.DeliveryAttemptDurationMs
            },
            delivery = new
            {
                Transport = metrics.DeliveryTransport?.ToString(),
                Outcome = metrics.DeliveryOutcome?.ToString(),
                Reason = metrics.DeliveryReason?.ToString(),
                Attempted = metrics.DeliveryAttempted,
                ClipboardWriteSucceeded = metrics.ClipboardWriteSucceeded,
                InputMayHaveBeenDispatched = metrics.InputMayHaveBeenDispatched
            },
            audioPipeline = new
            {
                originalAudioDurationSeconds = metrics.OriginalAudioDurationSeconds ?? metrics.AudioDurationSeconds,
                processedAudioDurationSeconds = metrics.ProcessedAudioDurationSeconds ?? metrics.AudioDurationSeconds,
                trimmedAudioDurationSeconds = metrics.TrimmedAudioDurationSeconds ?? 0.0,
                processingDurationMs = metrics.AsrProcessingDurationMs,
                processedAudioRealTimeFactor = metrics.ProcessedAudioRealTimeFactor,
                performanceNote = metrics.PerformanceNote
            },
            asrInternalPhases = new
            {
                setupMs = metrics.AsrProcessorSetupDurationMs,
                preprocessMs = metrics.AsrPreprocessDurationMs,
                inferenceMs = metrics.AsrInferenceDurationMs,
                postprocessMs = metrics.AsrPostprocessDurationMs
            },
            microphonePrewarm = new
            {
                durationMs = metrics.PreWarmDurationMs,
                overlapMs = metrics.PreWarmOverlapMs
            },
            cadence = new
            {
                p50Ms = metrics.PartialCadenceMsP50,
                p95Ms = metrics.PartialCadenceMsP95,
                partialsBeforeStop = metrics.PartialsBeforeStopCount
            }
        });

        DebugLog.LogDiagnostic(
            "dictation_session_kpi_summary",
            $"[Diagnostics] SessionKpiSummary {summary}",
            LogSeverity.Info,
            LogCategory.System,
            "DictationSession",
            normalizedSessionOutcome == "success" ? "success" : "failure",
            null,
            string.IsNullOrWhiteSpace(metrics.DictationSessionId)
                ? null
                : new Dictionary<string, string?> { ["dictation_session_id"] = metrics.DictationSessionId });

        // The stop-to-paste breakdown is logged only when the metrics object provides a
        // stop-to-paste time.
        if (metrics.StopToPasteMs.HasValue)
        {
            DebugLog.Log(
                $"[Diagnostics] Stop-to-paste total: {metrics.StopToPasteMs.Value:0.0} ms | " +
                $"ASR finalize: {metrics.FinalizeStartToFinalTextMs:0.0} ms | " +
                $"pre-warm: {metrics.PreWarmDurationMs:0.0} ms | " +
                $"pre-warm overlap: {metrics.PreWarmOverlapMs:0.0} ms");
        }
    }

    /// <summary>
    /// An inserted session counts as success only when all four timing KPIs are present. Otherwise
    /// "inserted" falls through to the default arm and becomes metric_error. A session still marked
    /// started maps to cancelled.
    /// </summary>
    private static string NormalizeSessionOutcome(DictationMetrics metrics)
    {
        if (IsSuccessfulMetricsOutcome(metrics.Outcome) &&
            metrics.TimeToFinalTextMs.HasValue &&
            metrics.FinalizeStartToFinalTextMs.HasValue &&
            metrics.AsrProcessingDurationMs.HasValue &&
            metrics.ProcessedAudioRealTimeFactor.HasValue)
        {
            return "success";
        }

        return metrics.Outcome switch
        {
            "completed_blank" => "no_transcript",
            "cancelled_empty" => "empty_audio",
            "cancelled_recoverable" => "user_aborted",
            "cancelled_terminated" => "cancelled",
            "cancelled_recovery_failed" => "engine_error",
            "audio_capture_no_signal" => "empty_audio",
            "audio_capture_failed" => "engine_error",
            "voice_input_isolation_failed" => "engine_error",
            "insert_failed" => "engine_error",
            "failed" => "engine_error",
            "terminated" => "user_aborted",
            "started" => "cancelled",
            _ => IsSuccessfulMetricsOutcome(metrics.Outcome) ? "metric_error" : "unknown"
        };
    }

    private static bool IsSuccessfulMetricsOutcome(string? outcome)
    {
        return string.Equals(outcome, "inserted", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps normalized outcomes to coarse categories; no_transcript and engine_error both count as
    /// runtime.
    /// </summary>
    private static string NormalizeFailureCategory(string sessionOutcome) => sessionOutcome switch
    {
        "success" => "none",
        "cancelled" or "user_aborted" => "cancellation",
        "no_speech" or "empty_audio" => "audio_pipeline",
        "no_transcript" => "runtime",
        "engine_error" => "runtime",
        "timeout" => "timeout",
        "metric_error" => "unknown",
        _ => "unknown"
    };

    /// <summary>
    /// Returns null when all four timing KPIs exist; otherwise the normalized outcome itself is
    /// used as the reason.
    /// </summary>
    private static string? ResolveNullMetricReason(DictationMetrics metrics, string sessionOutcome)
    {
        if (metrics.TimeToFinalTextMs.HasValue &&
            metrics.FinalizeStartToFinalTextMs.HasValue &&
            metrics.AsrProcessingDurationMs.HasValue &&
            metrics.ProcessedAudioRealTimeFactor.HasValue)
        {
            return null;
        }

        return sessionOutcome switch
        {
            "success" => "success-session-missing-required-kpi",
            _ => sessionOutcome
        };
    }

    /// <summary>
    /// Error code and message are overwritten only by non-blank values. A later outcome change
    /// without details, such as terminated, keeps the earlier error fields.
    /// </summary>
    private void SetMetricsOutcome(string outcome, string? errorCode = null, string? errorMessageSanitized = null)
    {
        if (_metrics == null)
        {
            return;
        }

        _metrics.Outcome = outcome;
        if (!string.IsNullOrWhiteSpace(errorCode))
        {
            _metrics.ErrorCode = errorCode;
        }

        if (!string.IsNullOrWhiteSpace(errorMessageSanitized))
        {
            _metrics.ErrorMessageSanitized = errorMessageSanitized;
        }
    }

    /// <summary>
    /// Does nothing without an incident manager or for outcomes that have no incident spec. The
    /// record call is waited on synchronously, and failures are logged, never rethrown.
    /// </summary>
    private void PersistIncidentIfNeeded(DictationMetrics metrics)
    {
        if (_incidentLifecycleManager == null)
        {
            return;
        }

        var incident = CreateIncidentSpec(metrics);
        if (incident == null)
        {
            return;
        }

        try
        {
            // The key combines the session id and the outcome, for example
            // dictation:<id>:insert_failed. The evidence links name that failure's event alongside
            // dictation_session_completed.
            _incidentLifecycleManager.RecordFailureAsync(
                incident.Value.FailureClass,
                incident.Value.UserVisibleOutcome,
                incident.Value.Severity,
                incident.Value.MachineErrorCode,
                incident.Value.Summary,
                metrics.DictationSessionId,
                metrics.Outcome,
                "dictation:" + metrics.DictationSessionId + ":" + incident.Value.UserVisibleOutcome,
                new IncidentEvidenceLinks(
                    DiagnosticEventNames: new[] { IncidentEventName(incident.Value.UserVisibleOutcome), "dictation_session_completed" },
                    MetricsCorrelationId: metrics.DictationSessionId)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            DebugLog.LogDiagnostic(
                "incident_record_failed",
                "[DictationSession] Failed to record incident: " + ex.GetType().Name + ": " + ex.Message,
                LogSeverity.Error,
                LogCategory.System,
                nameof(DictationSession),
                "failure",
                "DIAG-PIPELINE-001",
                string.IsNullOrWhiteSpace(metrics.DictationSessionId)
                    ? null
                    : new Dictionary<string, string?> { ["dictation_session_id"] = metrics.DictationSessionId });
        }
    }

    /// <summary>
    /// Maps failed, insert_failed and cancel_failed to incident specs. Every other outcome,
    /// including capture failures, cancellations, blanks and successes, yields null.
    /// </summary>
    private static IncidentSpec? CreateIncidentSpec(DictationMetrics metrics)
    {
        return metrics.Outcome switch
        {
            "failed" => new IncidentSpec(
                IncidentFailureClass.AsrTranscription,
                metrics.Outcome,
                LogSeverity.Error,
                "ASR-FINALIZE-001",
                "Dictation session failed during ASR finalization or cancellation."),
            "insert_failed" => new IncidentSpec(
                IncidentFailureClass.OutputInsertion,
                metrics.Outcome,
                LogSeverity.Error,
                "OUTPUT-INSERT-001",
                "Transcript insertion failed after transcription completed."),
            "cancel_failed" => new IncidentSpec(
                IncidentFailureClass.AsrTranscription,
                metrics.Outcome,
                LogSeverity.Error,
                "ASR-FINALIZE-001",
                "Dictation session failed during ASR finalization or cancellation."),
            _ => null
        };
    }

    /// <summary>
    /// Insert failures point to transcript_insert_failed; every other outcome points to
    /// asr_finalize_failed.
    /// </summary>
    private static string IncidentEventName(string outcome) => outcome switch
    {
        "insert_failed" => "transcript_insert_failed",
        _ => "asr_finalize_failed"
    };

    /// <summary>
    /// Tags the event with the current session id whenever a metrics object with an id exists.
    /// Events logged after CompleteMetrics therefore carry no session context.
    /// </summary>
    private void LogSessionEvent(
        string eventName,
        string message,
        LogSeverity severity = LogSeverity.Info,
        LogCategory category = LogCategory.System,
        string? result = null,
        string? errorCode = null)
    {
        var metrics = _metrics;
        var context = metrics is not null && !string.IsNullOrWhiteSpace(metrics.DictationSessionId)
            ? new Dictionary<string, string?> { ["dictation_session_id"] = metrics.DictationSessionId }
            : null;

        DebugLog.LogDiagnostic(
            eventName,
            "[DictationSession] " + message,
            severity,
            category,
            nameof(DictationSession),
            result,
            errorCode,
            context);
    }
}
