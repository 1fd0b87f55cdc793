/*
 * Captures microphone audio through NAudio's WASAPI wrapper and turns every capture callback into
 * fixed 480-sample frames of 16 kHz mono 16-bit PCM, raised through OnPcmFrame. Start opens the
 * device on a worker task with a five second limit, resets all per-session counters and attaches
 * the DataAvailable and RecordingStopped handlers. Each callback is decoded to float, averaged to
 * mono, linearly resampled and quantized back to short, then appended to a pending buffer from
 * which whole frames are cut. Stopping goes through StopAsync, which waits for RecordingStopped or
 * a one-second drain timeout, and CompleteCapture runs once per session to flush a padded tail
 * frame, log summaries, dispose the device and publish an AudioCaptureStopResult. Three locks
 * split the state: _callbackLock guards the sample pipeline, _stopLock the stop request fields and
 * completion source, and _cleanupLock the one-time completion flag.
 */
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Lorsabex.Core.Platform;

namespace Lorsabex.Platform.Windows;

public sealed class WasapiCaptureService : IAudioCaptureService
{
    /// <summary>
    /// HRESULT values compared with Exception.HResult in ClassifyStartFailure to sort start and
    /// device-open failures into AudioCaptureErrorKind values.
    /// </summary>
    private const int EAccessDenied = unchecked((int)0x80070005);
    private const int ElementNotFound = unchecked((int)0x80070490);
    private const int AudclntDeviceInvalidated = unchecked((int)0x88890004);
    private const int AudclntDeviceInUse = unchecked((int)0x8889000A);
    private const int AudclntServiceNotRunning = unchecked((int)0x88890010);
    private const int AudclntExclusiveModeNotAllowed = unchecked((int)0x88890019);
    private const int TargetSampleRate = 16000;
    private const int TargetChannels = 1;
    private const int TargetBitsPerSample = 16;
    private const int EngineFrameDurationMs = 30;
    /// <summary>
    /// 16000 Hz times 30 ms divided by 1000 gives 480 samples; every frame raised through
    /// OnPcmFrame has exactly this length, including the padded final one.
    /// </summary>
    private const int EngineFrameSamples = TargetSampleRate * EngineFrameDurationMs / 1000;
    private const int PendingBufferWarningSeconds = 2;
    /// <summary>
    /// 16000 times 2 gives 32000 samples; pending audio above this count is logged as a warning on
    /// each callback that sees it.
    /// </summary>
    private const int PendingBufferWarningSamples = TargetSampleRate * PendingBufferWarningSeconds;
    /// <summary>
    /// How long StopAsync waits for RecordingStopped before forcing CompleteCapture itself.
    /// </summary>
    private static readonly TimeSpan StopDrainTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Guards only _cleanupCompleted, so the body of CompleteCapture runs once per session
    /// whichever path reaches it first: start failure, StopRecording failure, RecordingStopped or
    /// drain timeout.
    /// </summary>
    private readonly object _cleanupLock = new();
    /// <summary>
    /// Serialises OnDataAvailable against CompleteCapture so the final flush and device disposal
    /// never interleave with a buffer being processed.
    /// </summary>
    private readonly object _callbackLock = new();
    /// <summary>
    /// Guards the stop request fields and _stopCompletion; IsCapturing is also changed under it
    /// when stopping and completing.
    /// </summary>
    private readonly object _stopLock = new();
    /// <summary>
    /// Holds converted 16 kHz samples not yet cut into frames; entries before _pendingStartIndex
    /// are already consumed and are removed in batches rather than after every frame.
    /// </summary>
    private readonly List<short> _pendingEngineSamples = [];
    private readonly AudioSignalDiagnostics _signalDiagnostics = new();

    private WasapiCapture? _capture;
    private WaveFormat? _sourceFormat;
    private readonly bool _enableDebugWriter;
    private readonly string? _debugFilePath;
    private readonly Func<bool> _requireExclusiveModeProvider;
    private WaveFileWriter? _debugWriter;
    /// <summary>
    /// Read cursor into _pendingEngineSamples; the unconsumed count is Count minus this value.
    /// </summary>
    private int _pendingStartIndex;
    /// <summary>
    /// MinValue marks that no frame has been emitted yet, which makes GetNextFrameTimestamp use the
    /// callback time.
    /// </summary>
    private DateTimeOffset _lastFrameTime;
    private bool _isFirstFrame;
    private long _captureCallbacks;
    private long _sourceSamplesIn;
    private long _engineFramesOut;
    private int _maxPendingSamples;
    /// <summary>
    /// Set once CompleteCapture has begun for this session; OnDataAvailable drops callbacks while
    /// it is true, and Start clears it for the next session.
    /// </summary>
    private bool _cleanupCompleted;
    private bool _streamStarted;
    private Exception? _recordingStopException;
    /// <summary>
    /// Created by the first StopAsync of a session and completed by CompleteCapture; later
    /// StopAsync calls await the same task.
    /// </summary>
    private TaskCompletionSource<AudioCaptureStopResult>? _stopCompletion;
    private bool _stopRequested;
    private DateTimeOffset? _stopRequestedAt;
    /// <summary>
    /// Callback count at the moment stop was requested, used to report how many callbacks still
    /// arrived while draining.
    /// </summary>
    private long _callbacksAtStopRequest;
    /// <summary>
    /// Real sample count and zero padding of the last flushed frame; both stay zero when nothing
    /// was pending at completion.
    /// </summary>
    private int _finalPartialFrameSamples;
    private int _finalPartialFramePaddingSamples;

    public bool IsCapturing { get; private set; }

    public event EventHandler<PcmFrameEventArgs>? OnPcmFrame;
    public event EventHandler<AudioCaptureErrorEventArgs>? OnError;

    /// <summary>
    /// Defaults are no debug WAV, a timestamped path under the temp directory computed once per
    /// instance, and shared mode unless the provider returns true.
    /// </summary>
    public WasapiCaptureService(
        bool enableDebugWriter = false,
        string? debugFilePath = null,
        Func<bool>? requireExclusiveModeProvider = null)
    {
        _enableDebugWriter = enableDebugWriter;
        _debugFilePath = debugFilePath ?? GetDefaultDebugPath();
        _requireExclusiveModeProvider = requireExclusiveModeProvider ?? (() => false);
    }

    /// <summary>
    /// Returns at once if already capturing. Opens and starts the device on a thread-pool task and
    /// blocks up to five seconds for it; a failure inside the task is raised through OnError,
    /// cleaned up and then rethrown here as AudioCaptureStartException, so callers see both the
    /// event and the exception.
    /// </summary>
    public void Start(AudioCaptureStartOptions? options = null)
    {
        if (IsCapturing)
        {
            return;
        }

        options ??= new AudioCaptureStartOptions();

        Core.Diagnostics.DebugLog.LogDiagnostic(
            "audio_capture_init_started",
            "[WasapiCaptureService] Audio capture initialization started.",
            Core.Diagnostics.LogSeverity.Info);

        AudioCaptureStartException? startException = null;
        // startException is written by the task and read only after Wait returns true, so the
        // rethrown exception belongs to the finished task.
        var initTask = Task.Run(() =>
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                var selectedDevice = ResolveInputDevice(enumerator, options.DeviceId);
                // Either the per-call option or the constructor's provider can force exclusive
                // mode; a provider that throws counts as false.
                var exclusiveModeRequired = options.RequireExclusiveMode || ShouldRequireExclusiveMode();
                _capture = new WasapiCapture(selectedDevice)
                {
                    ShareMode = exclusiveModeRequired ? AudioClientShareMode.Exclusive : AudioClientShareMode.Shared
                };
                // The device's own format drives ConvertAndResample for every callback and is read
                // once here.
                _sourceFormat = _capture.WaveFormat;
                // Counters and the pending buffer are reset so each AudioCaptureStopResult and log
                // summary covers only this session.
                _pendingEngineSamples.Clear();
                _pendingStartIndex = 0;
                _isFirstFrame = true;
                _lastFrameTime = DateTimeOffset.MinValue;
                _captureCallbacks = 0;
                _sourceSamplesIn = 0;
                _engineFramesOut = 0;
                _maxPendingSamples = 0;
                _streamStarted = false;
                _recordingStopException = null;
                lock (_stopLock)
                {
                    _stopCompletion = null;
                    _stopRequested = false;
                    _stopRequestedAt = null;
                    _callbacksAtStopRequest = 0;
                    _finalPartialFrameSamples = 0;
                    _finalPartialFramePaddingSamples = 0;
                }
                _signalDiagnostics.Reset();
                // Cleared after the reset so callbacks are accepted only against fresh session
                // state; CompleteCapture sets it again when the session ends.
                lock (_cleanupLock)
                {
                    _cleanupCompleted = false;
                }

                if (_enableDebugWriter)
                {
                    var targetFormat = new WaveFormat(TargetSampleRate, TargetBitsPerSample, 1);
                    EnsureDirectoryExists(_debugFilePath);
                    _debugWriter = new WaveFileWriter(_debugFilePath, targetFormat);
                }

                // Handlers are attached before StartRecording so the first buffer and an early
                // stop are both observed.
                _capture.DataAvailable += OnDataAvailable;
                _capture.RecordingStopped += OnRecordingStopped;
                _capture.StartRecording();
                IsCapturing = true;
                _streamStarted = true;
                LogPipelineStart(_sourceFormat, _capture.ShareMode, exclusiveModeRequired);
                Core.Diagnostics.DebugLog.LogDiagnostic(
                    "audio_stream_started",
                    "[WasapiCaptureService] Audio stream started.",
                    Core.Diagnostics.LogSeverity.Info);
            }
            catch (Exception ex)
            {
                // Recomputes the exclusive flag so an exclusive-mode refusal is classed as
                // DeviceInUse only when exclusive mode was actually requested.
                var kind = ClassifyStartFailure(
                    ex,
                    options.RequireExclusiveMode || ShouldRequireExclusiveMode());
                var message = GetUserMessage(kind);
                var errorCode = GetDiagnosticErrorCode(kind);
                var eventType = kind switch
                {
                    AudioCaptureErrorKind.PermissionDenied => "audio_capture_permission_denied",
                    AudioCaptureErrorKind.NoDevice => "audio_capture_device_missing",
                    AudioCaptureErrorKind.DeviceUnavailable => "audio_capture_device_unavailable",
                    AudioCaptureErrorKind.DeviceInUse => "audio_capture_device_in_use",
                    AudioCaptureErrorKind.AudioServiceUnavailable => "audio_capture_service_unavailable",
                    _ => "audio_capture_init_failed"
                };

                Core.Diagnostics.DebugLog.LogDiagnostic(
                    eventType,
                    $"[WasapiCaptureService] Failed to start audio capture: {ex.GetType().Name}: {ex.Message}",
                    Core.Diagnostics.LogSeverity.Error,
                    result: "failure",
                    errorCode: errorCode);
                OnError?.Invoke(this, new AudioCaptureErrorEventArgs
                {
                    Message = message,
                    Exception = ex,
                    Kind = kind,
                    ErrorCode = errorCode
                });
                // CleanupCapture disposes any partly built capture and completes the session, so a
                // failed start leaves IsCapturing false.
                CleanupCapture();
                startException = new AudioCaptureStartException(kind, message, ex, errorCode);
            }
        });

        // If the worker is still blocked in the device stack after five seconds, this thread stops
        // waiting and reports a Timeout failure instead.
        if (!initTask.Wait(TimeSpan.FromSeconds(5)))
        {
            Core.Diagnostics.DebugLog.LogDiagnostic(
                "audio_capture_init_failed",
                "[WasapiCaptureService] Audio capture initialization timed out.",
                Core.Diagnostics.LogSeverity.Error,
                result: "timeout",
                errorCode: "AUDIO-CAPTURE-001");
            var timeoutException = new TimeoutException("WASAPI initialization timeout");
            OnError?.Invoke(this, new AudioCaptureErrorEventArgs
            {
                Message = "Audio capture initialization timed out after 5 seconds. Audio services may be hung.",
                Exception = timeoutException,
                Kind = AudioCaptureErrorKind.Timeout,
                ErrorCode = "AUDIO-MIC-SERVICE-002"
            });
            CleanupCapture();
            // The worker may still finish and start recording later; once it ends, Stop runs so
            // such a late start is torn down.
            _ = initTask.ContinueWith(_ => Stop(), TaskScheduler.Default);
            throw new AudioCaptureStartException(
                AudioCaptureErrorKind.Timeout,
                "Audio capture initialization timed out after 5 seconds. Audio services may be hung.",
                timeoutException,
                "AUDIO-MIC-SERVICE-002");
        }

        if (startException != null)
        {
            throw startException;
        }
    }

    /// <summary>
    /// Blocks on StopAsync and discards any exception, so the caller gets no outcome; Dispose
    /// relies on it.
    /// </summary>
    public void Stop()
    {
        try
        {
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // Synchronous Stop remains fire-and-forget for callers that do not observe
            // the terminal outcome. Use StopAsync when the caller needs to publish or
            // delete session artifacts only after WASAPI RecordingStopped has completed.
        }
    }

    /// <summary>
    /// Only the first call in a session invokes StopRecording; concurrent or later calls share its
    /// completion task, and a call while nothing is capturing returns NotCaptured at once. The
    /// result always comes from CompleteCapture, reached through RecordingStopped, a StopRecording
    /// exception or the drain timeout.
    /// </summary>
    public async Task<AudioCaptureStopResult> StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        WasapiCapture? captureToStop = null;
        Task<AudioCaptureStopResult> completion;
        lock (_stopLock)
        {
            if (_stopCompletion is not null)
            {
                completion = _stopCompletion.Task;
            }
            else if (!IsCapturing)
            {
                return AudioCaptureStopResult.NotCaptured;
            }
            else
            {
                // IsCapturing drops as soon as stop is requested, before the device has actually
                // stopped.
                IsCapturing = false;
                _stopRequested = true;
                _stopRequestedAt = DateTimeOffset.UtcNow;
                _callbacksAtStopRequest = _captureCallbacks;
                // RunContinuationsAsynchronously keeps awaiting code from running inline inside
                // CompleteCapture while it still holds _stopLock.
                _stopCompletion = new TaskCompletionSource<AudioCaptureStopResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                completion = _stopCompletion.Task;
                captureToStop = _capture;
            }
        }

        // Called outside _stopLock, which CompleteCapture also takes when reached from
        // RecordingStopped.
        if (captureToStop is not null)
        {
            try
            {
                captureToStop.StopRecording();
            }
            catch (Exception ex)
            {
                Core.Diagnostics.DebugLog.LogDiagnostic(
                    "audio_capture_stop_failed",
                    $"[WasapiCaptureService] StopRecording failed: {ex.GetType().Name}: {ex.Message}",
                    Core.Diagnostics.LogSeverity.Warning,
                    result: "failure",
                    errorCode: "AUDIO-CAPTURE-004");
                // If StopRecording throws, the session is completed here with that exception
                // recorded instead of waiting for RecordingStopped.
                CompleteCapture(ex, timedOut: false);
            }
        }

        try
        {
            return await completion.WaitAsync(StopDrainTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Core.Diagnostics.DebugLog.LogDiagnostic(
                "audio_capture_stop_drain_timeout",
                $"[WasapiCaptureService] RecordingStopped was not received within {StopDrainTimeout.TotalMilliseconds:0} ms; forcing final PCM flush.",
                Core.Diagnostics.LogSeverity.Warning,
                result: "timeout",
                errorCode: "AUDIO-CAPTURE-005");
            // Forces the flush and result with TimedOut true; if RecordingStopped won the race,
            // CompleteCapture returns early and the awaited result is the one already set.
            CompleteCapture(stopException: null, timedOut: true);
            return await completion.ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Runs for each WASAPI buffer. Under _callbackLock it converts the bytes to 16 kHz mono
    /// shorts, feeds signal statistics and the optional debug WAV, then cuts frames. Exceptions
    /// from conversion or from OnPcmFrame subscribers are logged and raised as OnError with Kind
    /// Unknown instead of leaving the handler.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_callbackLock)
        {
            // Buffers arriving after CompleteCapture are dropped so no frame follows the flushed
            // tail.
            if (_cleanupCompleted)
            {
                return;
            }
            if (e.BytesRecorded == 0)
            {
                Core.Diagnostics.DebugLog.LogDiagnostic(
                    "audio_capture_zero_bytes",
                    "[WasapiCaptureService] Audio callback returned zero bytes.",
                    Core.Diagnostics.LogSeverity.Warning,
                    result: "empty",
                    errorCode: "AUDIO-CAPTURE-002");
                return;
            }

            if (_sourceFormat == null)
            {
                return;
            }

            try
            {
                // Counted before conversion, so a buffer whose conversion throws still counts
                // toward CallbackCount.
                _captureCallbacks++;
                var resampled = ConvertAndResample(e.Buffer, e.BytesRecorded, _sourceFormat);
                // Adds the count of converted 16 kHz samples, not raw device samples.
                _sourceSamplesIn += resampled.Length;
                _signalDiagnostics.Add(resampled);
                var callbackTs = DateTimeOffset.UtcNow;

                // Write debug file if enabled
                _debugWriter?.WriteSamples(resampled, 0, resampled.Length);

                EmitDeterministicFrames(resampled, callbackTs);
            }
            catch (Exception ex)
            {
                Core.Diagnostics.DebugLog.LogDiagnostic(
                    "audio_capture_corrupted",
                    $"[WasapiCaptureService] Error processing audio frame: {ex.GetType().Name}: {ex.Message}",
                    Core.Diagnostics.LogSeverity.Error,
                    result: "failure",
                    errorCode: "AUDIO-CAPTURE-006");
                OnError?.Invoke(this, new AudioCaptureErrorEventArgs
                {
                    Message = "Error processing audio frame",
                    Exception = ex,
                    Kind = AudioCaptureErrorKind.Unknown
                });
            }
        }
    }

    /// <summary>
    /// A non-null exception is kept for the stop log and reported through OnError before the
    /// session is completed; a clean stop goes straight to CompleteCapture.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            _recordingStopException = e.Exception;
            OnError?.Invoke(this, new AudioCaptureErrorEventArgs
            {
                Message = "Recording stopped unexpectedly",
                Exception = e.Exception,
                Kind = AudioCaptureErrorKind.Unknown
            });
        }

        CompleteCapture(e.Exception, timedOut: false);
    }

    private void CleanupCapture()
    {
        CompleteCapture(stopException: null, timedOut: false);
    }

    /// <summary>
    /// Single exit for a session: the first caller sets _cleanupCompleted and proceeds, any later
    /// caller returns immediately. It flushes the tail frame, logs, disposes the capture and builds
    /// the result under _callbackLock, then closes the debug writer and completes _stopCompletion.
    /// Without a stop request, as after a start failure, WasCapturing is false and DrainDuration
    /// null.
    /// </summary>
    private void CompleteCapture(Exception? stopException, bool timedOut)
    {
        lock (_cleanupLock)
        {
            if (_cleanupCompleted)
            {
                return;
            }

            _cleanupCompleted = true;
        }

        // The first recorded exception is kept, so one from RecordingStopped is not replaced by a
        // later one.
        if (stopException != null && _recordingStopException == null)
        {
            _recordingStopException = stopException;
        }

        AudioCaptureStopResult result;
        lock (_callbackLock)
        {
            FlushPendingEngineFrame();
            LogPipelineStop();
            LogStructuredCaptureStop();
            _capture?.Dispose();
            _capture = null;
            DateTimeOffset? stopRequestedAt;
            long callbacksAtStopRequest;
            bool stopRequested;
            lock (_stopLock)
            {
                stopRequestedAt = _stopRequestedAt;
                callbacksAtStopRequest = _callbacksAtStopRequest;
                stopRequested = _stopRequested;
            }
            // Example: stop requested at 120 callbacks and completed at 122 gives
            // CallbacksAfterStopRequest 2; Math.Max keeps it from going negative.
            result = new AudioCaptureStopResult(
                WasCapturing: stopRequested,
                TimedOut: timedOut,
                CallbackCount: _captureCallbacks,
                CallbacksAfterStopRequest: stopRequested
                    ? Math.Max(0, _captureCallbacks - callbacksAtStopRequest)
                    : 0,
                EngineFrameCount: _engineFramesOut,
                FinalPartialFrameSamples: _finalPartialFrameSamples,
                FinalPartialFramePaddingSamples: _finalPartialFramePaddingSamples,
                DrainDuration: stopRequestedAt is { } requestedAt
                    ? DateTimeOffset.UtcNow - requestedAt
                    : null);
        }
        // Closed outside _callbackLock; OnDataAvailable no longer writes to it once
        // _cleanupCompleted is set.
        _debugWriter?.Dispose();
        _debugWriter = null;

        // When no StopAsync created a completion source, this only clears IsCapturing.
        lock (_stopLock)
        {
            IsCapturing = false;
            _stopCompletion?.TrySetResult(result);
        }
    }

    /// <summary>
    /// Decodes to float in [-1, 1], averages channels, resamples, then quantizes. Example: 10 ms of
    /// 48 kHz stereo float is 3840 bytes, giving 960 floats, 480 mono samples and 160 samples at 16
    /// kHz.
    /// </summary>
    private short[] ConvertAndResample(byte[] buffer, int bytesRecorded, WaveFormat sourceFormat)
    {
        var samples = ConvertToFloat(buffer, bytesRecorded, sourceFormat);
        if (sourceFormat.Channels > 1)
        {
            samples = ConvertToMono(samples, sourceFormat.Channels);
        }

        if (sourceFormat.SampleRate != TargetSampleRate)
        {
            samples = Resample(samples, sourceFormat.SampleRate, TargetSampleRate);
        }

        return ConvertToShort(samples);
    }

    /// <summary>
    /// Checks the float encoding first, so 32-bit float data is copied as it is before the integer
    /// 32-bit branch is considered. Integer formats are scaled by their full-scale value, and in
    /// those branches trailing bytes that do not fill a sample are dropped by the division. Any
    /// other bit depth throws NotSupportedException, which OnDataAvailable reports as an error.
    /// </summary>
    private static float[] ConvertToFloat(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        int sampleCount;
        float[] samples;

        if (format.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            sampleCount = bytesRecorded / 4;
            samples = new float[sampleCount];
            Buffer.BlockCopy(buffer, 0, samples, 0, bytesRecorded);
        }
        else if (format.BitsPerSample == TargetBitsPerSample)
        {
            sampleCount = bytesRecorded / 2;
            samples = new float[sampleCount];
            for (var i = 0; i < sampleCount; i++)
            {
                var sample = BitConverter.ToInt16(buffer, i * 2);
                samples[i] = sample / 32768f;
            }
        }
        else if (format.BitsPerSample == 24)
        {
            sampleCount = bytesRecorded / 3;
            samples = new float[sampleCount];
            for (var i = 0; i < sampleCount; i++)
            {
                // Little-endian 24-bit: the top byte is cast to sbyte so the shift sign-extends,
                // e.g. bytes 00 00 80 give -8388608, which is -1.0 after dividing by 2^23.
                var value = buffer[i * 3] | (buffer[i * 3 + 1] << 8) | ((sbyte)buffer[i * 3 + 2] << 16);
                samples[i] = value / 8388608f;
            }
        }
        else if (format.BitsPerSample == 32)
        {
            sampleCount = bytesRecorded / 4;
            samples = new float[sampleCount];
            for (var i = 0; i < sampleCount; i++)
            {
                var value = BitConverter.ToInt32(buffer, i * 4);
                samples[i] = value / 2147483648f;
            }
        }
        else
        {
            throw new NotSupportedException($"Unsupported bits per sample: {format.BitsPerSample}");
        }

        return samples;
    }

    /// <summary>
    /// Averages interleaved channels per sample frame; e.g. stereo L=0.5 and R=-0.1 become 0.2. An
    /// incomplete trailing frame is dropped by the integer division.
    /// </summary>
    private static float[] ConvertToMono(float[] samples, int channels)
    {
        var monoSamples = new float[samples.Length / channels];
        for (var i = 0; i < monoSamples.Length; i++)
        {
            var sum = 0f;
            for (var ch = 0; ch < channels; ch++)
            {
                sum += samples[i * channels + ch];
            }

            monoSamples[i] = sum / channels;
        }

        return monoSamples;
    }

    /// <summary>
    /// Linear interpolation at fractional source positions i times ratio. Example at 44.1 kHz:
    /// ratio 2.75625, 441 samples give 160 outputs, and output 1 reads position 2.75625, blending
    /// 0.24375 of samples[2] with 0.75625 of samples[3]. Each buffer is resampled on its own, so
    /// positions restart at zero per callback and the output count is truncated.
    /// </summary>
    private static float[] Resample(float[] samples, int sourceRate, int targetRate)
    {
        var ratio = (double)sourceRate / targetRate;
        var targetCount = (int)(samples.Length / ratio);
        var resampled = new float[targetCount];

        for (var i = 0; i < targetCount; i++)
        {
            var sourceIndex = i * ratio;
            var lowerIndex = (int)sourceIndex;
            var fraction = sourceIndex - lowerIndex;

            // Near the end, a position with no right neighbour takes the last sample unchanged.
            if (lowerIndex + 1 < samples.Length)
            {
                resampled[i] = (float)(samples[lowerIndex] * (1 - fraction) + samples[lowerIndex + 1] * fraction);
            }
            else if (lowerIndex < samples.Length)
            {
                resampled[i] = samples[lowerIndex];
            }
        }

        return resampled;
    }

    /// <summary>
    /// Clamps to [-1, 1], then scales by 32767 and truncates toward zero, so 1.0 gives 32767, -1.0
    /// gives -32767 and 0.5 gives 16383.
    /// </summary>
    private static short[] ConvertToShort(float[] samples)
    {
        var pcmData = new short[samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            var sample = Math.Clamp(samples[i], -1.0f, 1.0f);
            pcmData[i] = (short)(sample * 32767);
        }

        return pcmData;
    }

    /// <summary>
    /// Appends the buffer's samples, then cuts as many 480-sample frames as fit and keeps the
    /// remainder for the next callback. Example: three 160-sample buffers yield one frame on the
    /// third; a single 512-sample buffer yields one frame and leaves 32.
    /// </summary>
    private void EmitDeterministicFrames(short[] resampled, DateTimeOffset callbackTs)
    {
        // Keep one microphone frame contract across WASAPI callback sizes:
        // 16 kHz mono PCM16, 480 samples per frame (30 ms).
        // Neural AEC + RNNoise require exact frame sizes, so never forward partial frames downstream.
        for (var i = 0; i < resampled.Length; i++)
        {
            _pendingEngineSamples.Add(resampled[i]);
        }

        // The maximum feeds the stop log; the count is taken before frames are cut, so it includes
        // this buffer's full length.
        var pendingCount = _pendingEngineSamples.Count - _pendingStartIndex;
        _maxPendingSamples = Math.Max(_maxPendingSamples, pendingCount);
        if (pendingCount > PendingBufferWarningSamples)
        {
            Core.Diagnostics.DebugLog.Log(
                $"[WasapiCaptureService] Warning: pending audio buffer grew above threshold: " +
                $"pendingSamples={pendingCount}; pendingMs={(double)pendingCount * 1000d / TargetSampleRate:0.0}");
        }

        while ((_pendingEngineSamples.Count - _pendingStartIndex) >= EngineFrameSamples)
        {
            var frame = new short[EngineFrameSamples];
            _pendingEngineSamples.CopyTo(_pendingStartIndex, frame, 0, EngineFrameSamples);
            _pendingStartIndex += EngineFrameSamples;
            _engineFramesOut++;

            // After the first frame, timestamps advance exactly 30 ms from the previous frame
            // rather than following the clock, so several frames cut from one buffer get distinct,
            // evenly spaced times.
            var frameTs = GetNextFrameTimestamp(callbackTs);
            // Null for the first frame of the session, otherwise the difference between this and
            // the previous frame timestamp.
            var gapSincePrevious = !_isFirstFrame ? frameTs - _lastFrameTime : (TimeSpan?)null;
            if (gapSincePrevious.HasValue && gapSincePrevious.Value > TimeSpan.FromMilliseconds(60))
            {
                Core.Diagnostics.DebugLog.LogDiagnostic(
                    "audio_chunk_gap_detected",
                    $"[WasapiCaptureService] Audio frame gap detected: {gapSincePrevious.Value.TotalMilliseconds:0.0} ms.",
                    Core.Diagnostics.LogSeverity.Warning,
                    result: "gap",
                    errorCode: "AUDIO-CAPTURE-007");
            }
            _isFirstFrame = false;
            _lastFrameTime = frameTs;

            OnPcmFrame?.Invoke(this, new PcmFrameEventArgs
            {
                PcmData = frame,
                Timestamp = frameTs,
                GapSincePrevious = gapSincePrevious
            });
        }

        // Compacts only when the consumed prefix reaches 4096 samples or half the list, so the
        // list is not shifted after every frame. Example: Count 500 with cursor 480 compacts to 20
        // samples at cursor 0.
        if (_pendingStartIndex > 0 && (_pendingStartIndex >= 4096 ||
                                       _pendingStartIndex >= _pendingEngineSamples.Count / 2))
        {
            _pendingEngineSamples.RemoveRange(0, _pendingStartIndex);
            _pendingStartIndex = 0;
        }
    }

    /// <summary>
    /// Called from CompleteCapture. Copies the leftover samples into a zero-filled 480-sample array
    /// so the last frame keeps the fixed size. Example: 200 leftover samples give a frame of 200
    /// real samples and 280 zeros, reported as 200 and 280 in the stop result.
    /// </summary>
    private void FlushPendingEngineFrame()
    {
        var pendingCount = Math.Max(0, _pendingEngineSamples.Count - _pendingStartIndex);
        if (pendingCount <= 0)
        {
            return;
        }

        // The neural frontend owns residual filter latency. Submit the exact tail here;
        // the backend AudioFormatConverter owns any ASR-specific reframing.
        var frame = new short[EngineFrameSamples];
        _pendingEngineSamples.CopyTo(_pendingStartIndex, frame, 0, pendingCount);
        _pendingStartIndex += pendingCount;
        _engineFramesOut++;
        _finalPartialFrameSamples = pendingCount;
        _finalPartialFramePaddingSamples = EngineFrameSamples - pendingCount;

        // The current time is used only if no frame has been emitted yet; otherwise the 30 ms
        // sequence continues.
        var frameTs = GetNextFrameTimestamp(DateTimeOffset.UtcNow);
        var gapSincePrevious = !_isFirstFrame ? frameTs - _lastFrameTime : (TimeSpan?)null;
        _isFirstFrame = false;
        _lastFrameTime = frameTs;

        Core.Diagnostics.DebugLog.Log(
            $"[WasapiCaptureService] Flushed final partial audio frame: " +
            $"pendingSamples={pendingCount}; paddedSamples={EngineFrameSamples - pendingCount}; " +
            $"pendingMs={(double)pendingCount * 1000d / TargetSampleRate:0.0}");

        OnPcmFrame?.Invoke(this, new PcmFrameEventArgs
        {
            PcmData = frame,
            Timestamp = frameTs,
            GapSincePrevious = gapSincePrevious
        });
    }

    /// <summary>
    /// Returns the callback time for the session's first frame and otherwise the previous frame
    /// time plus 30 ms.
    /// </summary>
    private DateTimeOffset GetNextFrameTimestamp(DateTimeOffset callbackTs)
    {
        if (_isFirstFrame || _lastFrameTime == DateTimeOffset.MinValue)
        {
            return callbackTs;
        }

        return _lastFrameTime + TimeSpan.FromMilliseconds(EngineFrameDurationMs);
    }

    private void LogPipelineStart(WaveFormat sourceFormat, AudioClientShareMode shareMode, bool exclusiveModeRequired)
    {
        Core.Diagnostics.DebugLog.Log(
            $"[WasapiCaptureService] Audio pipeline start: " +
            $"source={sourceFormat.Encoding}/{sourceFormat.SampleRate}Hz/{sourceFormat.Channels}ch/{sourceFormat.BitsPerSample}bit; " +
            $"shareMode={shareMode}; exclusiveModeRequired={exclusiveModeRequired}; " +
            $"target={TargetSampleRate}Hz/{TargetChannels}ch/{TargetBitsPerSample}bit; " +
            $"engineFrameSamples={EngineFrameSamples} ({EngineFrameDurationMs}ms); " +
            $"pendingBufferWarningSamples={PendingBufferWarningSamples} ({PendingBufferWarningSeconds * 1000}ms)");
    }

    /// <summary>
    /// emittedSamples counts every frame as 480 samples, so after a flush it includes the padding.
    /// </summary>
    private void LogPipelineStop()
    {
        var pendingSamples = Math.Max(0, _pendingEngineSamples.Count - _pendingStartIndex);
        Core.Diagnostics.DebugLog.Log(
            $"[WasapiCaptureService] Audio pipeline stop: " +
            $"callbacks={_captureCallbacks}; sourceSamplesIn={_sourceSamplesIn}; " +
            $"engineFramesOut={_engineFramesOut}; emittedSamples={_engineFramesOut * EngineFrameSamples}; " +
            $"pendingSamples={pendingSamples}; maxPendingSamples={_maxPendingSamples}; " +
            $"maxPendingMs={(double)_maxPendingSamples * 1000d / TargetSampleRate:0.0}");
    }

    /// <summary>
    /// Runs only for sessions whose stream actually started and clears _streamStarted at the end,
    /// so the summary is logged once. Because CompleteCapture calls it after the flush, the
    /// partial-frame counts are final. The same property bag goes to the level summary, to silence
    /// and clipping warnings when the snapshot reports them, and to a closing event that is an
    /// error when a stop exception was recorded.
    /// </summary>
    private void LogStructuredCaptureStop()
    {
        if (!_streamStarted)
        {
            return;
        }

        var snapshot = _signalDiagnostics.Snapshot();
        var context = new Dictionary<string, object?>
        {
            ["sampleCount"] = snapshot.SampleCount,
            ["durationSeconds"] = snapshot.DurationSeconds,
            ["rmsLevel"] = snapshot.RmsLevel,
            ["peakLevel"] = snapshot.PeakLevel,
            ["clippedSampleCount"] = snapshot.ClippedSampleCount,
            ["clippingRatio"] = snapshot.ClippingRatio,
            ["captureCallbacks"] = _captureCallbacks,
            ["engineFramesOut"] = _engineFramesOut,
            ["stopRequested"] = _stopRequested,
            ["callbacksAfterStopRequest"] = _stopRequested ? Math.Max(0, _captureCallbacks - _callbacksAtStopRequest) : 0,
            ["finalPartialFrameSamples"] = _finalPartialFrameSamples,
            ["finalPartialFramePaddingSamples"] = _finalPartialFramePaddingSamples
        };

        Core.Diagnostics.DebugLog.LogDiagnostic(
            "audio_signal_level_summary",
            "[WasapiCaptureService] Audio signal summary recorded.",
            Core.Diagnostics.LogSeverity.Info,
            result: "success",
            properties: context);

        if (snapshot.IsSilence)
        {
            Core.Diagnostics.DebugLog.LogDiagnostic(
                "audio_silence_detected",
                "[WasapiCaptureService] Captured audio remained below the signal threshold.",
                Core.Diagnostics.LogSeverity.Warning,
                result: "silence",
                errorCode: "AUDIOQUALITY-SIGNAL-001",
                properties: context);
        }

        if (snapshot.IsClipping)
        {
            Core.Diagnostics.DebugLog.LogDiagnostic(
                "audio_clipping_detected",
                "[WasapiCaptureService] Captured audio exceeded the clipping threshold.",
                Core.Diagnostics.LogSeverity.Warning,
                result: "clipping",
                errorCode: "AUDIOQUALITY-SIGNAL-002",
                properties: context);
        }

        Core.Diagnostics.DebugLog.LogDiagnostic(
            "audio_capture_stopped",
            _recordingStopException is null
                ? "[WasapiCaptureService] Audio capture stopped."
                : "[WasapiCaptureService] Audio capture stopped unexpectedly.",
            _recordingStopException is null
                ? Core.Diagnostics.LogSeverity.Info
                : Core.Diagnostics.LogSeverity.Error,
            result: _recordingStopException is null ? "success" : "failure",
            errorCode: _recordingStopException is null ? null : "AUDIO-CAPTURE-003",
            properties: context);

        _streamStarted = false;
    }

    /// <summary>
    /// The file name carries the local time to the second; the folder is created only when the
    /// debug writer is enabled.
    /// </summary>
    private static string GetDefaultDebugPath()
    {
        var tempPath = Path.GetTempPath();
        var lorsabexTempPath = Path.Combine(tempPath, "Lorsabex");
        return Path.Combine(lorsabexTempPath, $"debug_capture_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
    }

    /// <summary>
    /// A provider that throws counts as not requiring exclusive mode.
    /// </summary>
    private bool ShouldRequireExclusiveMode()
    {
        try
        {
            return _requireExclusiveModeProvider();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// With no configured id, returns the default communications capture endpoint. A configured
    /// device is used only if its state includes Active; an inactive one is disposed, and a lookup
    /// failure classed as NoDevice or DeviceUnavailable is logged, both then falling back to the
    /// default. Other lookup failures propagate to the catch in Start.
    /// </summary>
    private static MMDevice ResolveInputDevice(MMDeviceEnumerator enumerator, string? configuredDeviceId)
    {
        if (string.IsNullOrWhiteSpace(configuredDeviceId))
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }

        try
        {
            var device = enumerator.GetDevice(configuredDeviceId);
            if ((device.State & DeviceState.Active) == DeviceState.Active)
            {
                return device;
            }
            device.Dispose();
            Core.Diagnostics.DebugLog.LogDiagnostic(
                "audio_capture_saved_device_inactive",
                "[WasapiCaptureService] The saved microphone is inactive; using the current default communications input.",
                Core.Diagnostics.LogSeverity.Warning,
                result: "fallback");
        }
        catch (Exception ex) when (ShouldFallbackToDefaultInput(ClassifyStartFailure(ex, false)))
        {
            // The filter classifies without the exclusive flag, so only missing-device and
            // invalidated-device failures are absorbed here.
            Core.Diagnostics.DebugLog.LogDiagnostic(
                "audio_capture_saved_device_unavailable",
                $"[WasapiCaptureService] The saved microphone could not be opened ({ex.HResult:X8}); using the current default communications input.",
                Core.Diagnostics.LogSeverity.Warning,
                result: "fallback");
        }

        return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
    }

    /// <summary>
    /// True for the kinds meaning the saved device is gone rather than blocked, which lets
    /// ResolveInputDevice fall back.
    /// </summary>
    internal static bool ShouldFallbackToDefaultInput(AudioCaptureErrorKind kind) =>
        kind is AudioCaptureErrorKind.NoDevice or AudioCaptureErrorKind.DeviceUnavailable;

    /// <summary>
    /// Checks run in order and the first match wins; an UnauthorizedAccessException is
    /// PermissionDenied whatever its HResult. The exclusive-mode refusal maps to DeviceInUse only
    /// when exclusive mode was required and otherwise falls through to Unknown.
    /// </summary>
    internal static AudioCaptureErrorKind ClassifyStartFailure(Exception ex, bool exclusiveModeRequired)
    {
        if (ex is UnauthorizedAccessException || ex.HResult == EAccessDenied)
        {
            return AudioCaptureErrorKind.PermissionDenied;
        }
        if (ex.HResult == ElementNotFound)
        {
            return AudioCaptureErrorKind.NoDevice;
        }
        if (ex.HResult == AudclntDeviceInvalidated)
        {
            return AudioCaptureErrorKind.DeviceUnavailable;
        }
        if (ex.HResult == AudclntServiceNotRunning)
        {
            return AudioCaptureErrorKind.AudioServiceUnavailable;
        }
        if (ex.HResult == AudclntDeviceInUse ||
            (exclusiveModeRequired && ex.HResult == AudclntExclusiveModeNotAllowed))
        {
            return AudioCaptureErrorKind.DeviceInUse;
        }

        return AudioCaptureErrorKind.Unknown;
    }

    /// <summary>
    /// Error code attached to logs, events and AudioCaptureStartException; Unknown and any unlisted
    /// kind get AUDIO-CAPTURE-001.
    /// </summary>
    internal static string GetDiagnosticErrorCode(AudioCaptureErrorKind kind) => kind switch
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
    /// Text shown to the user per kind, with a general message for Unknown and unlisted kinds.
    /// </summary>
    internal static string GetUserMessage(AudioCaptureErrorKind kind) => kind switch
    {
        AudioCaptureErrorKind.PermissionDenied => "Windows is blocking microphone access for Lorsabex.",
        AudioCaptureErrorKind.NoDevice => "No microphone is connected or enabled.",
        AudioCaptureErrorKind.DeviceUnavailable => "The selected microphone is no longer available.",
        AudioCaptureErrorKind.DeviceInUse => "Another app is preventing private microphone access.",
        AudioCaptureErrorKind.AudioServiceUnavailable => "The Windows audio service is not available.",
        AudioCaptureErrorKind.Timeout => "Windows did not respond while Lorsabex was opening the microphone.",
        AudioCaptureErrorKind.NoSignal => "Lorsabex could not detect any microphone input.",
        _ => "Lorsabex could not start the microphone."
    };

    /// <summary>
    /// Skips creation when the path has no directory part; CreateDirectory also creates missing
    /// parent folders.
    /// </summary>
    private static void EnsureDirectoryExists(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }
}
