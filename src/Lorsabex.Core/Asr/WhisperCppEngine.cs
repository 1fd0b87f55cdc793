/*
 * Wraps whisper.cpp through Whisper.net as a batch speech recognizer that transcribes a whole
 * recording at once rather than streaming. InitializeAsync sets the process-wide native runtime
 * order and loads the model into a factory, falling back to CPU if GPU factory creation throws.
 * StartSession builds a per-session processor, and PushAudio buffers 16-bit PCM under a lock.
 * StopAndFinalizeAsync converts the buffer to floats, trims edge silence and decodes it in one
 * pass, re-decoding once if the text repeats badly, then raises metrics and final-result events.
 * The _state field gates every call, and a Dispose that arrives during finalization is completed
 * in that method's finally block.
 */
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Diagnostics;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Whisper.net;
using Whisper.net.LibraryLoader;
using RuntimeLibrary = Whisper.net.LibraryLoader.RuntimeLibrary;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Lorsabex.Core.Asr;

public class WhisperCppEngine : IAsrEngine, IBackendAwareAsrEngine
{
    /// <summary>
    /// Holds the loaded model. It is created once in InitializeAsync, every processor is built from
    /// it, and only DisposeResources releases it.
    /// </summary>
    private WhisperFactory? _factory;
    /// <summary>
    /// Processor for the current session only. StopAndFinalizeAsync's finally block, CancelSession
    /// or DisposeResources disposes it and sets it back to null.
    /// </summary>
    private WhisperProcessor? _processor;
    private readonly bool _preferGpu;
    private readonly string _requestedBackendId;
    private readonly int? _requestedGpuDeviceId;
    /// <summary>
    /// Set only by LogLoadedRuntime after the model loads. It stays null before that, or if reading
    /// runtime info throws, which is why BuildProcessorForLanguage logs _requestedBackendId in its
    /// place.
    /// </summary>
    private string _actualBackendId;
    private AsrEngineState _state;
    private string? _modelPath;
    /// <summary>
    /// Pushed samples are taken to be at this rate, and all durations are sample count divided by
    /// it. For example, 48000 samples gives 3 s.
    /// </summary>
    private const int SampleRate = 16000; // Whisper expects 16kHz
    
    /// <summary>
    /// Created per session. CancelSession cancels it, and StopAndFinalizeAsync links it into the
    /// decode token.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    /// <summary>
    /// Collects every sample of the session with no size limit. It is read and written only under
    /// _sessionLock, and it is cleared by StartSession or Reset, not by finalization.
    /// </summary>
    private readonly List<short> _sessionAudio = new();
    private readonly object _sessionLock = new();
    private AsrSessionConfig? _sessionConfig;
    /// <summary>
    /// The language the processor was actually built with. This can be "auto" after a rejected
    /// language, and the repetition-recovery decode reuses it.
    /// </summary>
    private string? _sessionLanguage;
    
    private DateTimeOffset _sessionStartTs;
    private TimeSpan? _lastProcessorSetupDuration;
    /// <summary>
    /// _disposeRequested records that Dispose was called. _resourcesDisposed records that the
    /// factory and processor are actually gone, which may happen later.
    /// </summary>
    private bool _disposeRequested;
    private bool _resourcesDisposed;

    /// <summary>
    /// Streaming is reported as unsupported, which matches the PartialResultAvailable event that
    /// never fires.
    /// </summary>
    public AsrEngineCapabilities Capabilities { get; } = new()
    {
        SupportsStreaming = false,
        SupportsLanguageDetection = true,
        SupportedLanguages = new[] { "auto", "en", "de", "fr", "es", "it", "ja", "zh", "pt", "nl", "pl", "ru", "ko", "ar", "hi", "tr" }
    };

    public WhisperCppEngine(
        bool preferGpu = true,
        string? requestedBackendId = null,
        int? gpuDeviceId = null)
    {
        _preferGpu = preferGpu;
        // An empty id becomes "cuda" or "cpu" depending on preferGpu. A supplied id is kept as
        // given, and GetRuntimeLibraryOrder trims and lowercases it later.
        _requestedBackendId = string.IsNullOrWhiteSpace(requestedBackendId)
            ? preferGpu ? "cuda" : "cpu"
            : requestedBackendId;
        // Negative ids become null. CreateGpuFactoryOptions then maps null to device 0, so passing
        // -1 ends up on GPU 0.
        _requestedGpuDeviceId = gpuDeviceId is >= 0 ? gpuDeviceId : null;
    }

    public string EngineId => "whisper-cpp";

    public string DisplayName => "Whisper (whisper.cpp)";

    public AsrEngineState State => _state;

    public string RequestedBackendId => _requestedBackendId;

    public int? RequestedGpuDeviceId => _requestedGpuDeviceId;

    public string? ActualBackendId => _actualBackendId;

    /// <summary>
    /// Both accessors are empty, so handlers are dropped and subscribers never receive partial
    /// results.
    /// </summary>
    public event EventHandler<AsrPartialResultEventArgs>? PartialResultAvailable
    {
        add { }
        remove { }
    }

    public event EventHandler<AsrFinalResultEventArgs>? FinalResultAvailable;
    public event EventHandler<AsrErrorEventArgs>? ErrorOccurred;
    public event EventHandler<AsrMetricsEventArgs>? MetricsAvailable;

    public async Task InitializeAsync(string modelPath, CancellationToken ct = default)
    {
        // A second call while loading returns at once, and its task completes before the model is
        // ready.
        if (_state == AsrEngineState.Initializing) return;
        
        try
        {
            _state = AsrEngineState.Initializing;
            _modelPath = modelPath;
            
            // This exception is caught below like any load failure, so a missing file also sets
            // Error, raises ModelLoadFailed and rethrows.
            if (!File.Exists(modelPath))
            {
                throw new FileNotFoundException("Whisper model file not found.", modelPath);
            }

            // The runtime order must be set before the factory is created, because it decides
            // which native library is tried first.
            ConfigureRuntimeSelection();

            // whisper.cpp model loading can be slow, so pass to ThreadPool
             await Task.Run(() =>
             {
                 // The token only stops the task from starting. Once loading has begun,
                 // cancellation does not interrupt it.
                 _factory = CreateFactoryWithFallback(modelPath);
             }, ct);

            // Runs only after a successful load, so the loaded native library can be read and
            // recorded as the actual backend.
            LogLoadedRuntime();
            
            _state = AsrEngineState.Ready;
        }
        catch (Exception ex)
        {
            // Cancellation lands here too, so a canceled load leaves the engine in Error, which
            // StartSession rejects.
            _state = AsrEngineState.Error;
            ErrorOccurred?.Invoke(this, new AsrErrorEventArgs 
            { 
                Code = AsrErrorCode.ModelLoadFailed,
                Message = ex.Message,
                Exception = ex,
                IsFatal = true 
            });
            throw;
        }
    }

    public void StartSession(AsrSessionConfig config)
    {
        // SessionActive is accepted, so calling again rebuilds the processor and clears buffered
        // audio. After an inference error the engine stays in Error until InitializeAsync runs
        // again.
        if (_state != AsrEngineState.Ready && _state != AsrEngineState.SessionActive)
            throw new InvalidOperationException($"Engine not ready. Current state: {_state}");
            
        if (_factory is null) throw new InvalidOperationException("Model not initialized.");

        _sessionCts = new CancellationTokenSource();
        var normalizedLanguage = NormalizeLanguage(config.Language);
        var processorSetupStopwatch = Stopwatch.StartNew();
        // The timed span includes the possible second build with auto-detect, so the setup
        // duration can cover two processor builds.
        var processorSetup = BuildProcessor(config, normalizedLanguage);
        processorSetupStopwatch.Stop();
        _lastProcessorSetupDuration = processorSetupStopwatch.Elapsed;
        _processor = processorSetup.Processor;
        _sessionConfig = config;
        _sessionLanguage = processorSetup.Language;
        _state = AsrEngineState.SessionActive;
        
        lock (_sessionLock)
        {
            // Any audio left from an earlier session or a canceled one is discarded here.
            _sessionAudio.Clear();
        }

        _sessionStartTs = DateTimeOffset.UtcNow;
        DebugLog.Log($"[WhisperCppEngine] Session started (full-pass mode); engine={EngineId}; model={config.ModelName}; " +
                            $"language={processorSetup.Language}; processorSetupMs={_lastProcessorSetupDuration.Value.TotalMilliseconds:0.0}");
    }

    public void PushAudio(ReadOnlyMemory<short> pcm)
    {
        // Audio is silently dropped outside an active session, including while finalizing, so
        // samples pushed after stop are never transcribed.
        if (_state != AsrEngineState.SessionActive) return;
        
        var span = pcm.Span;
        lock (_sessionLock)
        {
            // Samples are appended under the lock, so a snapshot taken in StopAndFinalizeAsync
            // never sees half of a chunk.
            for (int i = 0; i < span.Length; i++)
            {
                _sessionAudio.Add(span[i]);
            }
        }
    }

    public async Task<AsrFinalResult> StopAndFinalizeAsync(CancellationToken ct = default)
    {
        // When no session is active, this returns an empty result and raises no events.
        if (_state != AsrEngineState.SessionActive)
            return new AsrFinalResult { Text = string.Empty };
            
        // Finalizing tells CancelSession and Dispose to leave cleanup to this method's finally
        // block.
        _state = AsrEngineState.Finalizing;

        try
        {
            if (_processor is null) throw new InvalidOperationException("Processor not initialized.");

            // The decode stops if either the caller's token or CancelSession fires, and both paths
            // end in the OperationCanceledException handler.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _sessionCts?.Token ?? CancellationToken.None);
            ct = linkedCts.Token;

            var processingStopwatch = Stopwatch.StartNew();
            var processorSetupDuration = _lastProcessorSetupDuration;
            var preprocessDuration = TimeSpan.Zero;
            var inferenceDuration = TimeSpan.Zero;
            
            short[] captured;
            lock (_sessionLock)
            {
                // The snapshot is copied so that decoding runs outside the lock.
                captured = _sessionAudio.ToArray();
            }

            var audioDuration = TimeSpan.FromSeconds(captured.Length / (double)SampleRate);
            var processedAudioDuration = audioDuration;
            var trimmedAudioDuration = TimeSpan.Zero;
            var transcript = string.Empty;
            var decodeAttemptCount = 1;
            var repetitionRecoveryAttempted = false;
            var repetitionRecoveryApplied = false;

            if (captured.Length > 0)
            {
                var preprocessStopwatch = Stopwatch.StartNew();
                var floatAudio = new float[captured.Length];
                for(int i=0; i<captured.Length; i++)
                {
                    // Dividing by 32768 maps the short range into [-1, 1), so -32768 becomes -1.0
                    // and 32767 becomes about 0.99997.
                    floatAudio[i] = captured[i] / 32768.0f;
                }

                var preprocessResult = WhisperAudioPreprocessor.TrimLeadingAndTrailingSilence(floatAudio, SampleRate);
                preprocessStopwatch.Stop();
                preprocessDuration = preprocessStopwatch.Elapsed;
                processedAudioDuration = TimeSpan.FromSeconds(preprocessResult.Audio.Length / (double)SampleRate);
                // For example, 5 s captured with 3.2 s kept gives 1.8 s trimmed.
                trimmedAudioDuration = audioDuration - processedAudioDuration;

                if (preprocessResult.Trimmed)
                {
                    DebugLog.Log($"[WhisperCppEngine] Silence trim applied: originalMs={audioDuration.TotalMilliseconds:0.0}; " +
                                        $"processedMs={processedAudioDuration.TotalMilliseconds:0.0}; trimmedMs={trimmedAudioDuration.TotalMilliseconds:0.0}");
                }
                else
                {
                    DebugLog.Log($"[WhisperCppEngine] Silence trim skipped: audioMs={audioDuration.TotalMilliseconds:0.0}");
                }
                
                // Process the captured session audio through Whisper
                var inferenceStopwatch = Stopwatch.StartNew();
                transcript = await TranscribeAsync(_processor, preprocessResult.Audio, ct);
                TranscriptRepetitionAssessmentResult primaryAssessment = TranscriptRepetitionAssessment.Analyze(transcript);

                // Only a transcript judged severely repetitive triggers a second decode of the
                // same trimmed audio.
                if (primaryAssessment.IsSevere && _sessionConfig != null && !string.IsNullOrWhiteSpace(_sessionLanguage))
                {
                    repetitionRecoveryAttempted = true;
                    decodeAttemptCount++;

                    try
                    {
                        using WhisperProcessor recoveryProcessor = BuildProcessorForLanguage(_sessionConfig, _sessionLanguage, maxLastTextTokens: 0);
                        string recoveryTranscript = await TranscribeAsync(recoveryProcessor, preprocessResult.Audio, ct);
                        TranscriptRepetitionAssessmentResult recoveryAssessment = TranscriptRepetitionAssessment.Analyze(recoveryTranscript);

                        // The recovery text replaces the primary only if it passes
                        // ShouldUseRecoveryTranscript. Otherwise the primary text is kept.
                        if (ShouldUseRecoveryTranscript(primaryAssessment, recoveryAssessment))
                        {
                            transcript = recoveryTranscript;
                            repetitionRecoveryApplied = true;
                        }

                        DebugLog.LogDiagnostic(
                            "whisper_repetition_recovery_evaluated",
                            "Whisper repetition recovery decode was evaluated.",
                            LogSeverity.Info,
                            LogCategory.System,
                            component: "WhisperCppEngine",
                            result: repetitionRecoveryApplied ? "recovered" : "primary_retained",
                            properties: new Dictionary<string, object?>
                            {
                                ["decodeAttemptCount"] = decodeAttemptCount,
                                ["primaryRepeatedWordCount"] = primaryAssessment.RepeatedWordCount,
                                ["primaryRepeatedWordCoverage"] = primaryAssessment.RepeatedWordCoverage,
                                ["recoveryRepeatedWordCount"] = recoveryAssessment.RepeatedWordCount,
                                ["recoveryRepeatedWordCoverage"] = recoveryAssessment.RepeatedWordCoverage,
                                ["recoveryApplied"] = repetitionRecoveryApplied
                            });
                    }
                    catch (Exception recoveryEx) when (recoveryEx is not OperationCanceledException)
                    {
                        DebugLog.LogDiagnostic(
                            "whisper_repetition_recovery_failed",
                            "Whisper repetition recovery decode failed: " + recoveryEx.GetType().Name + ".",
                            LogSeverity.Warning,
                            LogCategory.Engine,
                            component: "WhisperCppEngine",
                            result: "primary_retained");
                    }
                }

                inferenceStopwatch.Stop();
                inferenceDuration = inferenceStopwatch.Elapsed;

                DebugLog.Log($"[WhisperCppEngine] Full-pass transcription complete: originalAudioMs={audioDuration.TotalMilliseconds:0.0}; " +
                                    $"processedAudioMs={processedAudioDuration.TotalMilliseconds:0.0}; preprocessMs={preprocessDuration.TotalMilliseconds:0.0}; " +
                                    $"inferenceMs={inferenceDuration.TotalMilliseconds:0.0}; textLength={transcript.Length}");
            }
            else
            {
                DebugLog.Log("[WhisperCppEngine] No audio captured; skipping transcription.");
            }
            
            processingStopwatch.Stop();
            var processingDuration = processingStopwatch.Elapsed;
            // Whatever time is not preprocessing or inference counts as postprocessing. For
            // example, 2.0 s total minus 0.1 s minus 1.7 s leaves 0.2 s, and the value is clamped
            // at zero for timer rounding.
            var postprocessDuration = processingDuration - preprocessDuration - inferenceDuration;
            if (postprocessDuration < TimeSpan.Zero)
            {
                postprocessDuration = TimeSpan.Zero;
            }
            var performanceNote = CreatePerformanceNote(audioDuration, processedAudioDuration, processingDuration);
            if (repetitionRecoveryApplied)
            {
                performanceNote = string.IsNullOrWhiteSpace(performanceNote)
                    ? "repetition_recovery_applied"
                    : performanceNote + ";repetition_recovery_applied";
            }
            
            // AudioDuration reports the trimmed length, not the captured length.
            var final = new AsrFinalResult
            {
                Text = transcript.Trim(),
                ProcessingDuration = processingDuration,
                ProcessorSetupDuration = processorSetupDuration,
                PreprocessDuration = preprocessDuration,
                InferenceDuration = inferenceDuration,
                PostprocessDuration = postprocessDuration,
                AudioDuration = processedAudioDuration,
                OriginalAudioDuration = audioDuration,
                ProcessedAudioDuration = processedAudioDuration,
                TrimmedAudioDuration = trimmedAudioDuration,
                PerformanceNote = performanceNote,
                ChunkingApplicable = false,
                ChunkingStatus = trimmedAudioDuration > TimeSpan.Zero
                    ? "No chunking - full-pass transcription with leading/trailing silence trim."
                    : "No chunking - full-pass transcription.",
                DecodeAttemptCount = decodeAttemptCount,
                RepetitionRecoveryAttempted = repetitionRecoveryAttempted,
                RepetitionRecoveryApplied = repetitionRecoveryApplied
            };
            
            // With no streaming, time to first token and chunk time both equal the whole
            // processing time. RealTimeFactor is processing time over processed audio, so 1.5 s
            // for 3 s gives 0.5, and no audio gives 0.
            MetricsAvailable?.Invoke(this, new AsrMetricsEventArgs
            {
                TimeToFirstToken = processingDuration,
                ChunkProcessingTime = processingDuration,
                RealTimeFactor = processedAudioDuration.TotalSeconds > 0
                    ? (float)(processingDuration.TotalSeconds / processedAudioDuration.TotalSeconds)
                    : 0
            });
            
            // Handlers run while the state is still Finalizing.
            FinalResultAvailable?.Invoke(this, new AsrFinalResultEventArgs { Result = final });

            // If Dispose was called during finalization, the state ends as Disposed instead of
            // Ready.
            _state = _disposeRequested ? AsrEngineState.Disposed : AsrEngineState.Ready;
            return final;
        }
        catch (OperationCanceledException)
        {
            // A canceled decode returns empty text without raising metrics or final-result events.
            _state = _disposeRequested ? AsrEngineState.Disposed : AsrEngineState.Ready;
            return new AsrFinalResult { Text = string.Empty };
        }
        catch (Exception ex)
        {
            // Errors other than cancellation are reported as non-fatal but leave the engine in
            // Error. The finally block still releases session objects before the rethrow.
            _state = AsrEngineState.Error;
            ErrorOccurred?.Invoke(this, new AsrErrorEventArgs 
            { 
                Code = AsrErrorCode.InferenceError,
                Message = ex.Message,
                Exception = ex,
                IsFatal = false 
            });
            throw;
        }
        finally
        {
            // This runs on every path, so per-session objects never outlive the call, and a
            // deferred Dispose is completed here.
            _sessionCts?.Dispose();
            _processor?.Dispose();
            _processor = null;
            _sessionCts = null;
            _sessionConfig = null;
            _sessionLanguage = null;

            if (_disposeRequested)
            {
                DisposeResources();
            }
        }
    }

    public void CancelSession()
    {
        // The token is canceled first so that an in-flight decode observes it even when the
        // cleanup below is skipped.
        _sessionCts?.Cancel();

        // An active finalization owns cleanup, because its finally block disposes the processor.
        if (_state == AsrEngineState.Finalizing || _state == AsrEngineState.Processing)
        {
            return;
        }

        // Only an idle active session is torn down here. Buffered audio is kept, and Reset is what
        // clears it.
        if (_state == AsrEngineState.SessionActive)
        {
            _processor?.Dispose();
            _processor = null;
            _sessionCts?.Dispose();
            _sessionCts = null;
            _state = _disposeRequested ? AsrEngineState.Disposed : AsrEngineState.Ready;
        }
    }

    public void Reset()
    {
        // Cancels first, then clears buffered audio, so no state is left over for the next
        // session.
        CancelSession();
        lock (_sessionLock)
        {
            _sessionAudio.Clear();
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent once resources are gone. A second call during a deferred dispose
        // repeats only the cancellation.
        if (_resourcesDisposed)
        {
            return;
        }

        _disposeRequested = true;
        CancelSession();

        // While a decode is running, releasing the factory is left to StopAndFinalizeAsync's
        // finally block, which sees _disposeRequested.
        if (_state is AsrEngineState.Finalizing or AsrEngineState.Processing)
        {
            return;
        }

        DisposeResources();
    }

    /// <summary>
    /// Protected by _resourcesDisposed, so calls from both Dispose and the finally block release
    /// each object once.
    /// </summary>
    private void DisposeResources()
    {
        if (_resourcesDisposed)
        {
            return;
        }

        _resourcesDisposed = true;
        _sessionCts?.Dispose();
        _sessionCts = null;
        _processor?.Dispose();
        _processor = null;
        _factory?.Dispose();
        _factory = null;
        _state = AsrEngineState.Disposed;
    }

    /// <summary>
    /// Segment texts are joined with no separator and then trimmed. Empty audio returns empty text
    /// without calling the processor.
    /// </summary>
    private static async Task<string> TranscribeAsync(WhisperProcessor processor, float[] floatAudio, CancellationToken ct)
    {
        if (floatAudio.Length == 0)
            return string.Empty;

        string transcript = string.Empty;

        await foreach (SegmentData result in processor.ProcessAsync(floatAudio, ct).WithCancellation(ct))
        {
            transcript += result.Text;
        }

        return transcript.Trim();
    }

    private static bool ShouldUseRecoveryTranscript(
        TranscriptRepetitionAssessmentResult primary,
        TranscriptRepetitionAssessmentResult recovery)
    {
        // For example, with 40 primary words at 0.6 coverage, the recovery must not be severe,
        // must have at least max(3, 20) = 20 words, and must have coverage below 0.3. Integer
        // division means 5 primary words need 3.
        if (recovery.IsSevere || recovery.TotalWordCount < Math.Max(3, primary.TotalWordCount / 2))
        {
            return false;
        }

        return recovery.RepeatedWordCoverage < primary.RepeatedWordCoverage / 2d;
    }

    /// <summary>
    /// The short-audio threshold uses the original length, but the real-time factor uses the
    /// trimmed length. For example, 2 s of audio processed in 2.5 s gives a factor of 1.25 and
    /// produces the note, while 4 s of audio returns null.
    /// </summary>
    private static string? CreatePerformanceNote(TimeSpan originalAudioDuration, TimeSpan processedAudioDuration, TimeSpan processingDuration)
    {
        if (processedAudioDuration.TotalSeconds <= 0)
        {
            return null;
        }

        double rtf = processingDuration.TotalSeconds / processedAudioDuration.TotalSeconds;
        if (originalAudioDuration.TotalSeconds < 3 && rtf > 1)
        {
            return "short_utterance_high_rtf";
        }

        return null;
    }

    /// <summary>
    /// If the requested language is rejected, the build is retried once with "auto". A second
    /// failure propagates to StartSession.
    /// </summary>
    private (WhisperProcessor Processor, string Language) BuildProcessor(AsrSessionConfig config, string language)
    {
        try
        {
            return (BuildProcessorForLanguage(config, language), language);
        }
        catch (Exception ex) when (ShouldRetryWithAutoDetect(language, ex))
        {
            DebugLog.Log($"[WhisperCppEngine] Language '{language}' was rejected by Whisper; retrying once with auto-detect. {ex.GetType().Name}: {ex.Message}");
            return (BuildProcessorForLanguage(config, "auto"), "auto");
        }
    }

    private WhisperProcessor BuildProcessorForLanguage(
        AsrSessionConfig config,
        string language,
        int? maxLastTextTokens = null)
    {
        if (_factory is null)
        {
            throw new InvalidOperationException("Model not initialized.");
        }

        int threadCount = ResolveThreadCount(config.ThreadCount, Environment.ProcessorCount);
        DebugLog.Log($"[WhisperCppEngine] Creating processor with {threadCount} inference thread(s); backend={_actualBackendId ?? _requestedBackendId}.");

        WhisperProcessorBuilder builder = _factory.CreateBuilder()
            .WithLanguage(language)
            .WithThreads(threadCount);
        // Null leaves the library default in place, and only the recovery decode passes a value.
        if (maxLastTextTokens.HasValue)
        {
            builder.WithMaxLastTextTokens(maxLastTextTokens.Value);
        }

        builder.WithGreedySamplingStrategy();

        return builder.Build();
    }

    /// <summary>
    /// A count of zero or less means half the logical processors, with a minimum of 1. For example,
    /// 8 gives 4 and 1 gives 1, while a positive count is used as is.
    /// </summary>
    private static int ResolveThreadCount(int configuredThreadCount, int logicalProcessorCount)
    {
        if (configuredThreadCount <= 0)
        {
            return Math.Max(1, logicalProcessorCount / 2);
        }

        return configuredThreadCount;
    }

    private static string NormalizeLanguage(string? language)
    {
        string normalized = TranscriptionLanguagePreference.Normalize(language);
        // A preference that normalizes to empty or whitespace means auto-detect.
        return string.IsNullOrWhiteSpace(normalized) ? "auto" : normalized;
    }

    private static bool ShouldRetryWithAutoDetect(string? language, Exception ex)
    {
        // Never retrying from "auto" keeps the fallback to a single attempt.
        return !string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase)
            && IsLanguageParameterFailure(ex);
    }

    private static bool IsLanguageParameterFailure(Exception ex)
    {
        // Walks the inner-exception chain, because the language complaint may be wrapped. The
        // check is a case-insensitive substring match on message text.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            string message = current.Message;
            if (message.Contains("language", StringComparison.OrdinalIgnoreCase)
                || message.Contains("lang", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
    
    private void ConfigureRuntimeSelection()
    {
        // RuntimeLibraryOrder is accessed through the type, so this setting is shared by the whole
        // process, not just this instance.
        RuntimeOptions.RuntimeLibraryOrder = GetRuntimeLibraryOrder(_preferGpu, _requestedBackendId);
    }

    /// <summary>
    /// Libraries are tried in list order, with AVX CPU before the no-AVX CPU build. Ids other than
    /// cuda and vulkan, including "auto" or "cpu", fall to the default branch when a GPU is
    /// preferred.
    /// </summary>
    internal static List<RuntimeLibrary> GetRuntimeLibraryOrder(bool preferGpu, string requestedBackendId)
    {
        if (!preferGpu)
        {
            return new List<RuntimeLibrary>
            {
                RuntimeLibrary.Cpu,
                RuntimeLibrary.CpuNoAvx
            };
        }

        return requestedBackendId.Trim().ToLowerInvariant() switch
        {
            "cuda" => new List<RuntimeLibrary>
            {
                RuntimeLibrary.Cuda,
                RuntimeLibrary.Cpu,
                RuntimeLibrary.CpuNoAvx
            },
            "vulkan" => new List<RuntimeLibrary>
            {
                RuntimeLibrary.Vulkan,
                RuntimeLibrary.Cpu,
                RuntimeLibrary.CpuNoAvx
            },
            _ => new List<RuntimeLibrary>
            {
                RuntimeLibrary.Cuda,
                RuntimeLibrary.Vulkan,
                RuntimeLibrary.Cpu,
                RuntimeLibrary.CpuNoAvx
            }
        };
    }

    private WhisperFactory CreateFactoryWithFallback(string modelPath)
    {
        if (!_preferGpu)
        {
            return WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions
            {
                UseGpu = false
            });
        }

        try
        {
            return WhisperFactory.FromPath(modelPath, CreateGpuFactoryOptions(_requestedGpuDeviceId));
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[WhisperCppEngine] GPU initialization failed, falling back to CPU: {ex.GetType().Name}: {ex.Message}");
            // The CPU-only order is set before the retry, and it stays process-wide for factories
            // created afterwards.
            RuntimeOptions.RuntimeLibraryOrder = new List<RuntimeLibrary>
            {
                RuntimeLibrary.Cpu,
                RuntimeLibrary.CpuNoAvx
            };

            return WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions
            {
                UseGpu = false
            });
        }
    }

    private static WhisperFactoryOptions CreateGpuFactoryOptions(int? gpuDeviceId)
    {
        // A null device id selects GPU 0.
        return new WhisperFactoryOptions
        {
            UseGpu = true,
            GpuDevice = gpuDeviceId ?? 0
        };
    }

    private void LogLoadedRuntime()
    {
        try
        {
            string runtimeInfo = WhisperFactory.GetRuntimeInfo();

            string runtimeName = RuntimeOptions.LoadedLibrary?.ToString() ?? "unknown";
            // Without a GPU preference, the backend is reported as "cpu" whatever library actually
            // loaded.
            _actualBackendId = _preferGpu
                ? ResolveBackendId(RuntimeOptions.LoadedLibrary)
                : "cpu";
            string selectedBackend = _preferGpu ? runtimeName : RuntimeLibrary.Cpu.ToString();

            DebugLog.Log(
                $"[WhisperCppEngine] Runtime selected: {selectedBackend}; " +
                $"NativeLibrary={runtimeName}; " +
                $"RequestedBackend={_requestedBackendId}; " +
                $"ActualBackend={_actualBackendId}; " +
                $"PreferGpu={_preferGpu}; " +
                $"RequestedGpuDevice={_requestedGpuDeviceId?.ToString() ?? "auto-default-0"}; " +
                $"RuntimeInfo={FormatRuntimeInfo(runtimeInfo)}");
            // The native dependency probe runs only when a GPU was wanted but a CPU library
            // loaded.
            if (_preferGpu
                && (RuntimeOptions.LoadedLibrary == RuntimeLibrary.Cpu
                    || RuntimeOptions.LoadedLibrary == RuntimeLibrary.CpuNoAvx))
            {
                string cudaDiagnostics = GetCudaRuntimeDiagnostics();
                DebugLog.Log($"[WhisperCppEngine] GPU fallback diagnostics: {cudaDiagnostics}");
            }
        }
        catch (Exception ex)
        {
            // Logging failures never fail initialization.
            DebugLog.Log($"[WhisperCppEngine] Could not read runtime info: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Null and both CPU builds map to "cpu".
    /// </summary>
    private static string ResolveBackendId(RuntimeLibrary? runtimeLibrary)
    {
        return runtimeLibrary switch
        {
            RuntimeLibrary.Cuda => "cuda",
            RuntimeLibrary.Vulkan => "vulkan",
            _ => "cpu"
        };
    }

    /// <summary>
    /// Takes an object so that non-string runtime info can be read by reflection. The caller here
    /// passes a string, which takes the text path.
    /// </summary>
    private static string FormatRuntimeInfo(object? runtimeInfo)
    {
        if (runtimeInfo is null)
        {
            return "null";
        }

        if (runtimeInfo is string runtimeText)
        {
            return NormalizeRuntimeInfoText(runtimeText);
        }

        var values = new List<string>();
        Type runtimeInfoType = runtimeInfo.GetType();
        foreach (string propertyName in GetCuratedRuntimeInfoPropertyNames())
        {
            PropertyInfo? property = runtimeInfoType.GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // Skips missing, write-only and indexed properties. Null values and getters that throw
            // are also skipped below, and if nothing is readable only the type name is returned.
            if (property is null || !property.CanRead || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            try
            {
                object? value = property.GetValue(runtimeInfo);
                if (value is null)
                {
                    continue;
                }

                values.Add($"{property.Name}={value}");
            }
            catch
            {
            }
        }

        return values.Count == 0 ? "Type=" + runtimeInfoType.Name : string.Join(", ", values);
    }

    private static string NormalizeRuntimeInfoText(string? runtimeText)
    {
        if (string.IsNullOrWhiteSpace(runtimeText))
        {
            return "<empty>";
        }

        // Collapses multi-line text onto one log line. For example, "a\r\n  b\n" becomes "a b".
        string normalized = string.Join(
            " ",
            runtimeText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return normalized;
    }

    /// <summary>
    /// These names are matched case-insensitively, and any the info type lacks are skipped.
    /// </summary>
    private static IReadOnlyList<string> GetCuratedRuntimeInfoPropertyNames()
    {
        return new[]
        {
            "Runtime",
            "RuntimeLibrary",
            "Library",
            "LibraryPath",
            "RuntimePath",
            "Version",
            "Backend",
            "IsCudaAvailable",
            "CudaAvailable",
            "CudaVersion",
            "CudaDeviceCount",
            "IsVulkanAvailable",
            "VulkanAvailable",
            "CpuFeatures",
            "SupportsAvx",
            "SupportsAvx2",
            "SupportsF16C",
            "SupportsFma"
        };
    }

    private static string GetCudaRuntimeDiagnostics()
    {
        // The probe looks only for Windows DLL names, so other platforms skip it.
        if (!OperatingSystem.IsWindows())
        {
            return "Non-Windows platform; CUDA dependency probe skipped.";
        }

        try
        {
            bool nvcudaFound = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvcuda.dll"));
            // Wildcards match versioned DLL names, so cublas64_12.dll counts as found.
            bool cublas64Found = ExistsOnPath("cublas64_*.dll");
            bool cublasLtFound = ExistsOnPath("cublasLt64_*.dll");
            return $"nvcuda.dll={nvcudaFound}, cublas64_*.dll={cublas64Found}, cublasLt64_*.dll={cublasLtFound}";
        }
        catch (Exception ex)
        {
            return "CUDA dependency probe failed: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    private static bool ExistsOnPath(string filePattern)
    {
        foreach (string searchDirectory in EnumerateSearchDirectories())
        {
            // An unreadable or malformed directory is skipped, and the search moves on instead of
            // failing the probe.
            try
            {
                if (!Directory.Exists(searchDirectory))
                {
                    continue;
                }

                if (Directory.EnumerateFiles(searchDirectory, filePattern, SearchOption.TopDirectoryOnly).Any())
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    private static IEnumerable<string> EnumerateSearchDirectories()
    {
        // Yields the system directory first, then each PATH entry once, comparing
        // case-insensitively. Entries are produced lazily, so the search stops at the first match.
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (!string.IsNullOrWhiteSpace(systemDirectory))
        {
            yielded.Add(systemDirectory);
            yield return systemDirectory;
        }

        string? pathValue = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathValue))
        {
            yield break;
        }

        foreach (string rawEntry in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!yielded.Add(rawEntry))
            {
                continue;
            }

            yield return rawEntry;
        }
    }
}
