/*
 * Wraps a sherpa-onnx offline recognizer as a session-based speech engine fed 16 kHz mono 16-bit
 * PCM. InitializeAsync finds the model files under a directory, builds the recognizer on the
 * requested execution provider and can retry on CPU. Between StartSession and
 * StopAndFinalizeAsync, PushAudio appends samples to a locked session list. Whenever a full 8 s
 * window past the chunk cursor exists, one background task decodes overlapping windows, merges
 * their text into a running transcript and raises partial results. Finalizing either decodes the
 * leftover tail and merges it, or, when no partial text exists, decodes the whole recording in one
 * pass or through VAD segments.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SherpaOnnx;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Core.Asr
{
    /// <summary>
    /// The engine moves through these states: Uninitialized, Initializing, Ready, SessionActive,
    /// Finalizing, then Ready again; Error is set on failure and Disposed at the end. Most public
    /// methods check _state before doing anything.
    /// </summary>
    public class SherpaOnnxEngine : IAsrEngine, IBackendAwareAsrEngine
    {
        private readonly AsrEngineRuntimeOptions _options;
        /// <summary>
        /// Null until InitializeAsync succeeds; each session and each chunk decode creates its own
        /// stream from this single instance.
        /// </summary>
        private OfflineRecognizer? _recognizer;
        private AsrEngineState _state = AsrEngineState.Uninitialized;
        private string? _modelPath;
        /// <summary>
        /// Starts as "cpu" and is overwritten only when a recognizer is created, with the backend
        /// id passed to TryCreateRecognizer rather than the provider string.
        /// </summary>
        private string _actualBackendId = "cpu";

        /// <summary>
        /// Created per session; its token drives background chunk decoding and is cancelled by
        /// CancelSession.
        /// </summary>
        private CancellationTokenSource? _sessionCts;

        /// <summary>
        /// Receives every pushed sample alongside _sessionAudio; StartSession and Reset empty it.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<short> _audioBuffer = new();

        /// <summary>
        /// Holds every sample of the current session. It is guarded by _sessionLock together with
        /// _nextChunkStartSample and _mergedTranscript, because PushAudio, the background task and
        /// finalization all touch them from different threads.
        /// </summary>
        private readonly System.Collections.Generic.List<short> _sessionAudio = new();
        private readonly object _sessionLock = new();
        /// <summary>
        /// At most one chunk-processing task runs per session; StopAndFinalizeAsync awaits it
        /// before reading the transcript.
        /// </summary>
        private Task? _backgroundChunkTask;
        /// <summary>
        /// Index into _sessionAudio where the next 8 s background window begins; it only grows by
        /// ChunkStepSamples during a session.
        /// </summary>
        private int _nextChunkStartSample;

        /// <summary>
        /// Running merge of all non-empty background chunk transcripts; when it is empty at
        /// finalization, the full recording is decoded from scratch instead.
        /// </summary>
        private string _mergedTranscript = string.Empty;

        private const int SampleRate = 16000;
        private const int ChunkDurationSeconds = 8;
        private const int OverlapDurationSeconds = 1;
        /// <summary>
        /// 16000 × 8 = 128000 samples per background window.
        /// </summary>
        private const int ChunkSamples = SampleRate * ChunkDurationSeconds;
        /// <summary>
        /// (8 − 1) × 16000 = 112000, so consecutive windows share 16000 samples (1 s). Windows
        /// start at 0, 112000, 224000, and so on, and window n can only run once start + 128000
        /// samples have arrived.
        /// </summary>
        private const int ChunkStepSamples = (ChunkDurationSeconds - OverlapDurationSeconds) * SampleRate;
        private const string NeMoTransducerModelType = "nemo_transducer";
        /// <summary>
        /// 16000 × 0.75 = 12000 zero samples appended to every decoded chunk.
        /// </summary>
        private const float TrailingSilencePaddingSeconds = 0.75f;

        /// <summary>
        /// "auto" is listed, but StartSession never passes a language to the recognizer.
        /// </summary>
        public AsrEngineCapabilities Capabilities { get; } = new() 
        { 
            SupportsStreaming = true,
            SupportsLanguageDetection = true,
            SupportedLanguages = new[] { "auto", "en", "de", "fr", "es", "it", "pt", "nl", "pl", "ru", "ja", "ko", "zh", "ar", "hi", "tr", "sv", "da", "no", "fi", "cs", "el", "hu", "ro", "sk", "uk" }
        };

        public SherpaOnnxEngine() : this(new AsrEngineRuntimeOptions { BackendId = "cpu" }) { }

        public SherpaOnnxEngine(AsrEngineRuntimeOptions options)
        {
            _options = options;
        }

        public string EngineId => "sherpa-onnx";
        public string DisplayName => "Sherpa-Onnx (Parakeet/Zipformer)";
        public AsrEngineState State => _state;
        public string RequestedBackendId => _options.BackendId;
        public string ActualBackendId => _actualBackendId;

        public event EventHandler<AsrPartialResultEventArgs>? PartialResultAvailable;
        public event EventHandler<AsrFinalResultEventArgs>? FinalResultAvailable;
        public event EventHandler<AsrErrorEventArgs>? ErrorOccurred;
        public event EventHandler<AsrMetricsEventArgs>? MetricsAvailable;

        /// <summary>
        /// A second call while one is still running returns at once without waiting for it; calls
        /// in any other state, Ready included, rebuild the recognizer. On any failure, cancellation
        /// included, the state becomes Error, a fatal ModelLoadFailed error is raised and the
        /// exception is rethrown.
        /// </summary>
        public async Task InitializeAsync(string modelPath, CancellationToken ct = default)
        {
            if (_state == AsrEngineState.Initializing)
            {
                return;
            }

            try
            {
                _state = AsrEngineState.Initializing;
                _modelPath = modelPath;

                // Checked up front because FindFile searches this directory and Directory.GetFiles
                // throws on a missing path.
                if (!Directory.Exists(modelPath))
                {
                    throw new DirectoryNotFoundException($"SherpaOnnx model directory not found: {modelPath}");
                }

                // Model loading is blocking native work, so it runs on the thread pool. If ct is
                // already cancelled, Task.Run throws before the delegate starts.
                await Task.Run(() =>
                {
                    var requestedProvider = ResolveProviderName(_options.BackendId);
                    DebugLog.LogDiagnostic(
                        "transcription_backend_init_started",
                        $"[SherpaOnnx] Requested backend={_options.BackendId}, provider={requestedProvider}",
                        LogSeverity.Info,
                        LogCategory.Engine,
                        component: nameof(SherpaOnnxEngine),
                        properties: new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["requestedBackendId"] = _options.BackendId,
                            ["requestedProvider"] = requestedProvider,
                            ["allowFallback"] = _options.AllowFallback
                        });

                    var recognizerCreation = TryCreateRecognizer(modelPath, requestedProvider, _options.BackendId, ct);
                    _recognizer = recognizerCreation.Recognizer;

                    // Fallback happens only when allowed and when the requested provider was not
                    // already CPU. A backend id like "vulkan" resolves to the "cpu" provider, so a
                    // failure there skips straight to the exception below.
                    if (_recognizer is null && _options.AllowFallback && requestedProvider != "cpu")
                    {
                        var failureMessage = recognizerCreation.ErrorMessage ?? $"Provider '{requestedProvider}' failed.";
                        TranscriptionBackendDiagnostics.LogFallback(
                            engineId: EngineId,
                            requestedBackendId: _options.BackendId,
                            fallbackBackendId: "cpu",
                            reason: failureMessage);
                        // The failure is recorded before the CPU retry, so it is reported even if
                        // that retry also fails.
                        RecordBackendFailure(failureMessage);

                        // Set here as well as inside TryCreateRecognizer, so ActualBackendId reads
                        // "cpu" after a fallback attempt even if the CPU creation fails.
                        _actualBackendId = "cpu";
                        _recognizer = TryCreateRecognizer(modelPath, "cpu", "cpu", ct).Recognizer;
                    }

                    if (_recognizer is null)
                    {
                        throw new InvalidOperationException(
                            $"[SherpaOnnx] Could not create recognizer with provider '{requestedProvider}' or CPU fallback.");
                    }

                    DebugLog.LogDiagnostic(
                        "transcription_backend_init_completed",
                        $"[SherpaOnnx] Recognizer created. requested={_options.BackendId}, actual={_actualBackendId}",
                        LogSeverity.Info,
                        LogCategory.Engine,
                        component: nameof(SherpaOnnxEngine),
                        result: "initialized",
                        properties: new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["requestedBackendId"] = _options.BackendId,
                            ["actualBackendId"] = _actualBackendId
                        });
                }, ct);

                _state = AsrEngineState.Ready;
            }
            catch (Exception ex)
            {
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

        /// <summary>
        /// Maps backend ids to sherpa-onnx provider names; anything besides "directml" and "cuda",
        /// null excepted, becomes "cpu".
        /// </summary>
        public static string ResolveProviderName(string backendId)
        {
            return backendId switch
            {
                "directml" => "directml",
                "cuda" => "cuda",
                _ => "cpu"
            };
        }

        /// <summary>
        /// Copies the model config, sets its model type and writes it back into config. Callers
        /// must keep the returned config for the change to take effect.
        /// </summary>
        internal static OfflineRecognizerConfig ConfigureNeMoTransducer(OfflineRecognizerConfig config)
        {
            var modelConfig = config.ModelConfig;
            modelConfig.ModelType = NeMoTransducerModelType;
            config.ModelConfig = modelConfig;
            return config;
        }

        /// <summary>
        /// TryCreateRecognizer creates a OfflineRecognizer for the specified provider.
        /// This method centralises the logic for creating recognizers with different sherpa-onnx
        /// execution providers such as "cpu", "directml", or "cuda".
        /// </summary>
        /// <param name="modelPath">Root directory containing the downloaded offline model files.</param>
        /// <param name="provider">One of "cpu", "directml", or "cuda".</param>
        /// <param name="actualBackendId">Backend id recorded when creation succeeds.</param>
        /// <param name="ct">Cancellation token passed through from InitializeAsync.</param>
        /// <returns>The recognizer, or null together with the error message if creation failed.</returns>
        private (OfflineRecognizer? Recognizer, string? ErrorMessage) TryCreateRecognizer(
            string modelPath,
            string provider,
            string actualBackendId,
            CancellationToken ct)
        {
            // Returns null plus the message on ordinary failures so the caller can decide on
            // fallback. Cancellation is rethrown instead, so it aborts initialization rather than
            // triggering a CPU retry.
            try
            {
                ct.ThrowIfCancellationRequested();

                var config = new OfflineRecognizerConfig();
                // Explicitly set transducer model paths.
                config.ModelConfig.Transducer.Encoder = FindFile(modelPath, "*encoder*.onnx");
                config.ModelConfig.Transducer.Decoder = FindFile(modelPath, "*decoder*.onnx");
                config.ModelConfig.Transducer.Joiner = FindFile(modelPath, "*joiner*.onnx");
                config.ModelConfig.Tokens = FindFile(modelPath, "tokens.txt");
                // The NeMo transducer type is applied only when an encoder file was found;
                // decoder, joiner and tokens may still be empty strings if their patterns matched
                // nothing.
                if (!string.IsNullOrEmpty(config.ModelConfig.Transducer.Encoder))
                {
                    config = ConfigureNeMoTransducer(config);
                }

                DebugLog.Log($"[SherpaOnnx] Model files: Encoder={config.ModelConfig.Transducer.Encoder}; Decoder={config.ModelConfig.Transducer.Decoder}; Joiner={config.ModelConfig.Transducer.Joiner}; Tokens={config.ModelConfig.Tokens}", LogSeverity.Info, LogCategory.Engine);

                // Paraformer fallback – only set if transducer is unavailable.
                if (string.IsNullOrEmpty(config.ModelConfig.Transducer.Encoder))
                {
                    config.ModelConfig.Paraformer.Model = FindFile(modelPath, "*paraformer*.onnx");
                    DebugLog.Log($"[SherpaOnnx] Paraformer={config.ModelConfig.Paraformer.Model}", LogSeverity.Info, LogCategory.Engine);
                }

                // Feature configuration – match the 16 kHz mono PCM pipeline.
                config.FeatConfig.SampleRate = SampleRate;
                try { config.FeatConfig.FeatureDim = 80; } catch { }
                try { config.DecodingMethod = "greedy_search"; } catch { }

                // Threading & provider settings.
                config.ModelConfig.NumThreads = ResolveWorkerThreadCount(
                    actualBackendId,
                    _options.CpuThreadCount,
                    Environment.ProcessorCount);
                config.ModelConfig.Debug = 1;
                config.ModelConfig.Provider = provider;

                // The device id is only logged; nothing in the config selects a GPU index.
                if (_options.GpuDeviceId.HasValue && provider != "cpu")
                {
                    DebugLog.Log($"[SherpaOnnx] Requested GpuDeviceId={_options.GpuDeviceId.Value} (binding selects device automatically)", LogSeverity.Info, LogCategory.Engine);
                }

                DebugLog.Log($"[SherpaOnnx] Feature Config: SampleRate={config.FeatConfig.SampleRate}", LogSeverity.Info, LogCategory.Engine);
                DebugLog.Log($"[SherpaOnnx] Model Config: NumThreads={config.ModelConfig.NumThreads}, Provider={config.ModelConfig.Provider}", LogSeverity.Info, LogCategory.Engine);

                var recognizer = new OfflineRecognizer(config);
                // Recorded only after the constructor returns, so a failed attempt leaves the
                // previous backend id in place.
                _actualBackendId = actualBackendId;
                DebugLog.Log($"[SherpaOnnx] Recognizer created successfully with provider '{provider}'", LogSeverity.Info, LogCategory.Engine);
                return (recognizer, null);
            }
            catch (OperationCanceledException)
            {
                // Honour cancellation – propagate to caller.
                throw;
            }
            catch (Exception ex)
            {
                DebugLog.LogDiagnostic(
                    "transcription_backend_init_failed",
                    $"[SherpaOnnx] Recognizer creation failed with provider '{provider}': {ex.Message}",
                    LogSeverity.Warning,
                    LogCategory.Engine,
                    component: nameof(SherpaOnnxEngine),
                    result: "failed",
                    properties: new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["provider"] = provider,
                        ["errorMessage"] = ex.Message
                    });
                // Indicate failure – caller may fall back to CPU if allowed.
                return (null, ex.Message);
            }
        }

        /// <summary>
        /// Reports a failure of the requested backend to the optional recorder callback. Context
        /// always notes "cpu" as the backend actually used, because this is called only on the
        /// fallback path.
        /// </summary>
        private void RecordBackendFailure(string errorMessage)
        {
            _options.BackendFailureRecorder?.Invoke(
                new BackendFailureRecord
                {
                    CapabilityId = MapBackendToCapabilityId(_options.BackendId),
                    BackendId = _options.BackendId,
                    FailedAt = DateTimeOffset.UtcNow,
                    ErrorMessage = errorMessage,
                    Context = new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["engineId"] = EngineId,
                        ["actualBackendId"] = "cpu"
                    }
                });
        }

        /// <summary>
        /// Translates a backend id to a capability id; unknown ids map to "cpu-baseline".
        /// </summary>
        private static string MapBackendToCapabilityId(string backendId)
        {
            return backendId switch
            {
                "directml" => "directml-onnx",
                "cuda" => "cuda-nvidia",
                "vulkan" => "vulkan-cross-vendor",
                _ => "cpu-baseline"
            };
        }

        /// <summary>
        /// Example: a "directml" backend on 12 logical processors gets 6 threads, and on 1
        /// processor gets max(1, 0) = 1. A "cpu" backend with CpuThreadCount 0 or less gets 1. The
        /// comparison ignores case.
        /// </summary>
        private static int ResolveWorkerThreadCount(string actualBackendId, int cpuThreadCount, int logicalProcessorCount)
        {
            if (!string.Equals(actualBackendId, "cpu", StringComparison.OrdinalIgnoreCase))
            {
                return Math.Max(1, logicalProcessorCount / 2);
            }

            return Math.Max(1, cpuThreadCount);
        }

        /// <summary>
        /// Searches subdirectories recursively and takes the first match in the order
        /// Directory.GetFiles returns. It yields an empty string, not null, when nothing matches.
        /// </summary>
        private string FindFile(string directory, string pattern)
        {
            var files = Directory.GetFiles(directory, pattern, SearchOption.AllDirectories);
            return files.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Allowed from Ready or SessionActive, so a new session may start over an active one.
        /// config.Language is only logged, and the recognizer decodes without a language hint.
        /// </summary>
        public void StartSession(AsrSessionConfig config)
        {
            if (_state != AsrEngineState.Ready && _state != AsrEngineState.SessionActive)
            {
                throw new InvalidOperationException($"Engine not ready. Current state: {_state}");
            }

            if (_recognizer is null)
            {
                throw new InvalidOperationException("Model not initialized.");
            }

            // Replaced before the state flips, so TryScheduleBackgroundChunkProcessing never sees
            // SessionActive with a null token source from this call.
            _sessionCts = new CancellationTokenSource();
            _state = AsrEngineState.SessionActive;

            DebugLog.Log($"[SherpaOnnxEngine] Session started; model={config.ModelName}; language=auto; requestedLanguage={config.Language ?? "auto"}; explicit=false");

            // Both buffers are emptied and the cursor and transcript are reset, so no audio or
            // text carries over from an earlier session.
            while (_audioBuffer.TryDequeue(out _)) { }
            lock (_sessionLock)
            {
                _sessionAudio.Clear();
                _nextChunkStartSample = 0;
                _mergedTranscript = string.Empty;
            }
            _backgroundChunkTask = null;
        }

        /// <summary>
        /// Samples arriving in any state other than SessionActive are dropped, including those
        /// arriving during Finalizing. Each call may start background decoding once enough audio
        /// has built up.
        /// </summary>
        public void PushAudio(ReadOnlyMemory<short> pcm)
        {
            if (_state != AsrEngineState.SessionActive)
            {
                return;
            }

            var span = pcm.Span;
            for (int i = 0; i < span.Length; i++)
            {
                _audioBuffer.Enqueue(span[i]);
            }

            // The whole copy happens under one lock, so the background task never sees half of a
            // pushed block.
            lock (_sessionLock)
            {
                for (int i = 0; i < span.Length; i++)
                {
                    _sessionAudio.Add(span[i]);
                }
            }

            TryScheduleBackgroundChunkProcessing();
        }

        /// <summary>
        /// Returns empty text at once when no session is active. Otherwise it waits for background
        /// decoding, takes a snapshot of the session, decodes what remains, and raises metrics and
        /// the final result. The finally block clears session data on success, failure and the
        /// empty-audio return alike.
        /// </summary>
        public async Task<AsrFinalResult> StopAndFinalizeAsync(CancellationToken ct = default)
        {
            if (_state != AsrEngineState.SessionActive)
            {
                return new AsrFinalResult { Text = string.Empty };
            }

            // Leaving SessionActive stops PushAudio from adding samples and stops new background
            // tasks from starting while the snapshot is taken.
            _state = AsrEngineState.Finalizing;

            try
            {
                if (_recognizer is null)
                {
                    throw new InvalidOperationException("Recognizer not initialized.");
                }

                if (_backgroundChunkTask is not null)
                {
                    // Any exception from background decoding surfaces here and sends the engine to
                    // Error through the catch below.
                    await _backgroundChunkTask;
                }

                // 1. Collect all audio accumulated in this session
                short[] audioData;
                int nextChunkStartSample;
                string mergedSoFar;
                lock (_sessionLock)
                {
                    audioData = _sessionAudio.ToArray();
                    // The clamp keeps the tail start inside the captured audio when computing
                    // remainingTailSamples.
                    nextChunkStartSample = Math.Min(_nextChunkStartSample, _sessionAudio.Count);
                    mergedSoFar = _mergedTranscript;
                }
                
                Console.WriteLine($"[SherpaOnnx] Audio buffer size: {audioData.Length} samples ({audioData.Length / (double)SampleRate:F2}s)");
                
                if (audioData.Length == 0)
                {
                    Console.WriteLine("[SherpaOnnx] WARNING: Audio buffer is empty!");
                    return new AsrFinalResult { Text = string.Empty };
                }

                // Convert short[] to float[] (-1.0 to 1.0)
                var floatAudio = new float[audioData.Length];
                // Scales 16-bit PCM to floats: −32768 becomes −1.0 and 32767 becomes about
                // 0.99997.
                for (int i = 0; i < audioData.Length; i++)
                {
                    floatAudio[i] = audioData[i] / 32768.0f;
                }
                
                // Display audio statistics
                var minValue = floatAudio.Min();
                var maxValue = floatAudio.Max();
                var rms = Math.Sqrt(floatAudio.Select(s => s * s).Average());
                var nanCount = floatAudio.Count(s => float.IsNaN(s));
                var infCount = floatAudio.Count(s => float.IsInfinity(s));
                
                // Check for leading/trailing silence
                const float silenceThreshold = 0.01f;
                int leadingSilence = 0;
                for (int i = 0; i < floatAudio.Length; i++)
                {
                    if (Math.Abs(floatAudio[i]) > silenceThreshold) break;
                    leadingSilence++;
                }
                
                int trailingSilence = 0;
                for (int i = floatAudio.Length - 1; i >= 0; i--)
                {
                    if (Math.Abs(floatAudio[i]) > silenceThreshold) break;
                    trailingSilence++;
                }
                
                Console.WriteLine($"[SherpaOnnx] Audio Statistics:");
                Console.WriteLine($"  Min: {minValue:F4}, Max: {maxValue:F4}, RMS: {rms:F4}");
                Console.WriteLine($"  NaN count: {nanCount}, Inf count: {infCount}");
                Console.WriteLine($"  Leading silence: {leadingSilence / (float)SampleRate:F2}s");
                Console.WriteLine($"  Trailing silence: {trailingSilence / (float)SampleRate:F2}s");
                Console.WriteLine($"  Active audio: {(floatAudio.Length - leadingSilence - trailingSilence) / (float)SampleRate:F2}s");

                var startTime = DateTime.Now;
                string resultText;

                // Empty partial text means no background window produced text, either because
                // fewer than 128000 samples arrived or because every window decoded to whitespace.
                // In that case the whole recording is decoded here.
                if (string.IsNullOrWhiteSpace(mergedSoFar))
                {
                    // 2. Decide processing strategy
                    const int ModelContextLimit = SampleRate * 15; // 15 seconds

                    // More than 320000 samples (20 s) goes to VAD segmentation; 20 s or less is
                    // decoded as one stream.
                    if (floatAudio.Length > SampleRate * 20) // If audio is longer than 20 seconds, ALWAYS use VAD
                    {
                        Console.WriteLine($"[SherpaOnnx] Audio is long ({floatAudio.Length / (float)SampleRate:F1}s), using VAD-based segmentation");
                        resultText = await ProcessAudioWithVAD(floatAudio, SampleRate, ct);
                        
                        // If VAD produced empty result but audio has content, fall back to fixed chunking
                        if (string.IsNullOrWhiteSpace(resultText) && floatAudio.Length > ModelContextLimit)
                        {
                            Console.WriteLine($"[SherpaOnnx] WARNING: VAD segmentation produced empty result, falling back to fixed chunking");
                            resultText = await ProcessAudioInChunks(floatAudio, SampleRate, ct);
                        }
                    }
                    else
                    {
                        // Short audio - single pass
                        Console.WriteLine("[SherpaOnnx] Processing audio in single pass");
                        resultText = await ProcessAudioChunk(floatAudio, SampleRate, ct);
                    }
                }
                else
                {
                    // Example: a 20 s session (320000 samples) decodes windows at 0 and 112000,
                    // which leaves the cursor at 224000. The tail is then 96000 samples (6 s), and
                    // its first 16000 samples repeat the end of the last window.
                    int remainingTailSamples = Math.Max(0, audioData.Length - nextChunkStartSample);
                    string tailTranscript = string.Empty;

                    if (remainingTailSamples > 0)
                    {
                        var tailAudio = new float[remainingTailSamples];
                        for (int i = 0; i < remainingTailSamples; i++)
                        {
                            tailAudio[i] = audioData[nextChunkStartSample + i] / 32768.0f;
                        }

                        Console.WriteLine($"[SherpaOnnx] Processing tail chunk: {remainingTailSamples / (float)SampleRate:F1}s");
                        tailTranscript = await ProcessAudioChunk(tailAudio, SampleRate, ct);
                    }

                    // The tail text goes through the same merge as the background chunks, so any
                    // overlap handling is the same for both.
                    resultText = MergeTranscripts(mergedSoFar, tailTranscript);
                }

                var duration = DateTime.Now - startTime;
                var audioDur = TimeSpan.FromSeconds((double)audioData.Length / SampleRate);

                var result = new AsrFinalResult
                {
                    Text = resultText,
                    ProcessingDuration = duration,
                    AudioDuration = audioDur,
                    ChunkingApplicable = false,
                    ChunkingStatus = "Not applicable for this model/pathway (streaming Sherpa-Onnx path)."
                };

                MetricsAvailable?.Invoke(this, new AsrMetricsEventArgs
                {
                    TimeToFirstToken = duration,
                    ChunkProcessingTime = duration,
                    RealTimeFactor = audioDur.TotalSeconds > 0 ? (float)(duration.TotalSeconds / audioDur.TotalSeconds) : 0
                });

                FinalResultAvailable?.Invoke(this, new AsrFinalResultEventArgs { Result = result });
                
                // Reset state for next session
                _state = AsrEngineState.Ready;
                return result;
            }
            catch (Exception ex)
            {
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
                // Cleanup runs on every exit, so the next StartSession begins from an empty
                // buffer, cursor 0 and no transcript.
                _sessionCts?.Dispose();
                _sessionCts = null;

                lock (_sessionLock)
                {
                    _sessionAudio.Clear();
                    _nextChunkStartSample = 0;
                    _mergedTranscript = string.Empty;
                }
                _backgroundChunkTask = null;
            }
        }

        /// <summary>
        /// Cancelling the token stops chunks not yet handed to the thread pool and the VAD loop
        /// between segments; a decode already running still completes. The state returns to Ready
        /// without clearing buffers, which Reset does.
        /// </summary>
        public void CancelSession()
        {
            _sessionCts?.Cancel();
            _state = AsrEngineState.Ready;
        }

        public void Reset()
        {
            CancelSession();
            while (_audioBuffer.TryDequeue(out _)) { }
            lock (_sessionLock)
            {
                _sessionAudio.Clear();
                _nextChunkStartSample = 0;
                _mergedTranscript = string.Empty;
            }
            _backgroundChunkTask = null;
        }

        /// <summary>
        /// Disposes the recognizer, so any later use of this instance must fail; the state becomes
        /// Disposed.
        /// </summary>
        public void Dispose()
        {
            _sessionCts?.Dispose();
            _recognizer?.Dispose();
            _state = AsrEngineState.Disposed;
        }

        /// <summary>
        /// The token source is read once into a local, so a concurrent finalize that nulls
        /// _sessionCts cannot change it partway through.
        /// </summary>
        private void TryScheduleBackgroundChunkProcessing()
        {
            var cts = _sessionCts;
            if (cts is null || _recognizer is null || _state != AsrEngineState.SessionActive)
            {
                return;
            }

            lock (_sessionLock)
            {
                if (_sessionAudio.Count < _nextChunkStartSample + ChunkSamples)
                {
                    return;
                }

                // A new task starts only when none is running. A running task re-checks the buffer
                // on each loop, so audio pushed meanwhile is picked up without a second task.
                if (_backgroundChunkTask is null || _backgroundChunkTask.IsCompleted)
                {
                    // The async method runs synchronously up to its first await while this lock is
                    // held. Its own lock on _sessionLock succeeds because C# locks are reentrant
                    // on the same thread.
                    _backgroundChunkTask = ProcessAvailableChunksAsync(cts.Token);
                }
            }
        }

        /// <summary>
        /// Decodes every complete 8 s window available, one at a time, until fewer than 128000
        /// samples lie past the cursor, then finishes. Results are merged in window order because
        /// windows are never decoded in parallel.
        /// </summary>
        private async Task ProcessAvailableChunksAsync(CancellationToken ct)
        {
            while (true)
            {
                float[]? chunkAudio = null;

                lock (_sessionLock)
                {
                    if (_sessionAudio.Count < _nextChunkStartSample + ChunkSamples)
                    {
                        break;
                    }

                    chunkAudio = new float[ChunkSamples];
                    for (int i = 0; i < ChunkSamples; i++)
                    {
                        chunkAudio[i] = _sessionAudio[_nextChunkStartSample + i] / 32768.0f;
                    }

                    // The cursor moves 112000 samples, not 128000, before decoding, so the next
                    // window or the final tail overlaps this one by 1 s.
                    _nextChunkStartSample += ChunkStepSamples;
                }

                if (chunkAudio is null)
                {
                    break;
                }

                var chunkTranscript = await ProcessAudioChunk(chunkAudio, SampleRate, ct);
                // A blank window is skipped: nothing is merged and no partial result is raised,
                // though the cursor has already moved past it.
                if (string.IsNullOrWhiteSpace(chunkTranscript))
                {
                    continue;
                }

                string mergedSnapshot;
                lock (_sessionLock)
                {
                    _mergedTranscript = MergeTranscripts(_mergedTranscript, chunkTranscript);
                    mergedSnapshot = _mergedTranscript;
                }

                // Raised outside the lock with a snapshot, so event handlers cannot block
                // PushAudio or see a transcript that is changing.
                PartialResultAvailable?.Invoke(this, new AsrPartialResultEventArgs
                {
                    Text = mergedSnapshot,
                    Stability = 0.7f,
                    IsFinal = false,
                    StableCharacterCount = mergedSnapshot.Length
                });
            }
        }

        /// <summary>
        /// Each call creates a fresh stream, so chunks are decoded independently with no state
        /// shared between them. ct only prevents the work from starting; once it starts, the decode
        /// runs to completion.
        /// </summary>
        private async Task<string> ProcessAudioChunk(float[] audioChunk, int sampleRate, CancellationToken ct)
        {
             return await Task.Run(() =>
            {
                // Add trailing silence padding to help the model finalize decoding
                var paddingSamples = (int)(sampleRate * TrailingSilencePaddingSeconds);
                // The padded array is 12000 samples longer than the input, and new float arrays
                // start at zero, so the extra samples are silence.
                var paddedAudio = new float[audioChunk.Length + paddingSamples];
                Array.Copy(audioChunk, paddedAudio, audioChunk.Length);
                // The rest is already zero (silence)
                
                Console.WriteLine($"[SherpaOnnx] Added {TrailingSilencePaddingSeconds}s trailing silence padding");
                
                using var stream = _recognizer!.CreateStream();
                stream.AcceptWaveform(sampleRate, paddedAudio);
                _recognizer.Decode(new[] { stream });
                var result = stream.Result;
                
                Console.WriteLine($"[SherpaOnnx] Chunk result: '{result.Text}' (Length: {result.Text.Length})");

                return result.Text;
            }, ct);
        }

        /// <summary>
        /// Cuts the full recording into speech segments and decodes each one separately. Non-empty
        /// texts are joined with single spaces, without the overlap merge. An empty segment list
        /// returns an empty string, which lets the caller fall back to fixed chunking.
        /// </summary>
        private async Task<string> ProcessAudioWithVAD(float[] fullAudio, int sampleRate, CancellationToken ct)
        {
            // Create VAD segmenter
            var vadSegmenter = new SimpleVadSegmenter
            {
                MinSegmentDurationSec = 3.0f,
                MaxSegmentDurationSec = 15.0f,
                MergeGapThresholdMs = 300,
                FrameSizeMs = 32,
                EnergyPercentileThreshold = 35,
                LeadingPaddingMs = 100,
                TrailingPaddingMs = 300
            };

            // Segment audio using VAD
            var segments = await Task.Run(() => vadSegmenter.SegmentAudio(fullAudio, sampleRate), ct).ConfigureAwait(false);
            
            if (segments.Count == 0)
            {
                Console.WriteLine("[SherpaOnnx] WARNING: VAD detected no speech segments");
                return string.Empty;
            }

            Console.WriteLine($"[SherpaOnnx] VAD detected {segments.Count} speech segments");

            // Process each segment
            var transcripts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < segments.Count; i++)
            {
                // Cancellation is checked between segments, so a cancel stops the loop at the next
                // segment boundary.
                ct.ThrowIfCancellationRequested();
                
                var segment = segments[i];
                int segmentLength = segment.EndSample - segment.StartSample;
                float durationSeconds = segmentLength / (float)sampleRate;
                
                Console.WriteLine($"[SherpaOnnx] Processing VAD segment {i + 1}/{segments.Count}: {durationSeconds:F1}s at position {segment.StartSample / (float)sampleRate:F1}s");
                
                // Extract segment audio
                var segmentAudio = new float[segmentLength];
                // Copies the range from StartSample up to EndSample, excluding EndSample, out of
                // the full audio.
                Array.Copy(fullAudio, segment.StartSample, segmentAudio, 0, segmentLength);
                
                // Process segment
                var transcript = await ProcessAudioChunk(segmentAudio, sampleRate, ct).ConfigureAwait(false);
                Console.WriteLine($"[SherpaOnnx] VAD segment {i + 1} result: '{transcript}' (Length: {transcript.Length})");
                
                if (!string.IsNullOrWhiteSpace(transcript))
                {
                    transcripts.Add(transcript);
                }
                else
                {
                    Console.WriteLine($"[SherpaOnnx] WARNING: VAD segment {i + 1} produced empty result");
                }
            }

            // Merge all segment transcripts
            var mergedTranscript = string.Join(" ", transcripts);
            Console.WriteLine($"[SherpaOnnx] VAD segmentation complete: {segments.Count} segments -> {transcripts.Count} non-empty transcripts (final length: {mergedTranscript.Length})");
            
            return mergedTranscript;
        }

        /// <summary>
        /// Decodes 240000-sample (15 s) chunks, each starting 224000 samples after the previous
        /// one, so neighbours overlap by 1 s. For 30 s of audio (480000 samples) the chunks start
        /// at 0, 224000 and 448000, and the last one holds 32000 samples.
        /// </summary>
        private async Task<string> ProcessAudioInChunks(float[] fullAudio, int sampleRate, CancellationToken ct)
        {
            int chunkSamples = sampleRate * 15; // 15 second chunks
            int overlapSamples = sampleRate;    // 1 second overlap
            
            var transcripts = new System.Collections.Generic.List<string>();
            var position = 0;
            var chunkIndex = 0;

            while (position < fullAudio.Length)
            {
                var remaining = fullAudio.Length - position;
                var currentChunkSize = Math.Min(chunkSamples, remaining);
                
                var chunk = new float[currentChunkSize];
                Array.Copy(fullAudio, position, chunk, 0, currentChunkSize);
                
                Console.WriteLine($"[SherpaOnnx] Processing chunk {++chunkIndex}: {currentChunkSize / (float)sampleRate:F1}s at position {position / (float)sampleRate:F1}s");
                
                var textReq = await ProcessAudioChunk(chunk, sampleRate, ct);
                
                if (!string.IsNullOrWhiteSpace(textReq))
                {
                    transcripts.Add(textReq);
                }

                position += (chunkSamples - overlapSamples);
                
                // Break if we are at the very end (avoid tiny fragment processing)
                if (fullAudio.Length - position < overlapSamples) break;
            }

            // Merge transcripts
            string mergedTranscript = string.Empty;
            // Merges in chunk order, so each new chunk is merged against everything already
            // combined.
            foreach (var t in transcripts)
            {
                mergedTranscript = MergeTranscripts(mergedTranscript, t);
            }
            
            Console.WriteLine($"[SherpaOnnx] Merged {transcripts.Count} chunks into final result (Length: {mergedTranscript.Length})");
            return mergedTranscript;
        }

        /// <summary>
        /// Every overlapping-chunk merge goes through TranscriptMergeHelper.Merge: background
        /// windows, the final tail and fixed chunking.
        /// </summary>
        private string MergeTranscripts(string existing, string newPart)
        {
            return TranscriptMergeHelper.Merge(existing, newPart);
        }
    }
}
