using System.Diagnostics;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Asr;

/// <summary>
/// Full-pass engine for the experimental Gemma models: buffers the session audio and hands it
/// to an <see cref="IGemmaTranscriptionRunner"/>. No runner ships with the app, so without one
/// initialization fails with <see cref="AsrErrorCode.EngineNotAvailable"/>.
/// </summary>
public sealed class GemmaTransformersEngine : IAsrEngine, IBackendAwareAsrEngine
{
    private const int SampleRate = 16000;
    private readonly IGemmaTranscriptionRunner? _runner;
    private readonly List<short> _sessionAudio = new();
    private readonly object _sessionLock = new();
    private string? _sessionLanguage;

    public GemmaTransformersEngine(
        string backendId,
        bool allowCpuFallback,
        GemmaRuntimeRequirements? runtimeRequirements = null,
        IGemmaTranscriptionRunner? runner = null)
    {
        RequestedBackendId = string.IsNullOrWhiteSpace(backendId) ? "cpu" : backendId;
        AllowCpuFallback = allowCpuFallback;
        RuntimeRequirements = runtimeRequirements;
        _runner = runner;
    }

    public string EngineId => "gemma-transformers";
    public string DisplayName => "Gemma (Transformers)";
    public AsrEngineState State { get; private set; } = AsrEngineState.Uninitialized;
    public AsrEngineCapabilities Capabilities { get; } = new() { SupportsLanguageDetection = true, SupportedLanguages = new[] { "auto" } };
    public string? RequestedBackendId { get; }
    public string? ActualBackendId { get; private set; }
    public bool AllowCpuFallback { get; }
    public GemmaRuntimeRequirements? RuntimeRequirements { get; }

    public event EventHandler<AsrPartialResultEventArgs>? PartialResultAvailable { add { } remove { } }
    public event EventHandler<AsrFinalResultEventArgs>? FinalResultAvailable;
    public event EventHandler<AsrErrorEventArgs>? ErrorOccurred;
    public event EventHandler<AsrMetricsEventArgs>? MetricsAvailable { add { } remove { } }

    public async Task InitializeAsync(string modelPath, CancellationToken ct = default)
    {
        State = AsrEngineState.Initializing;
        try
        {
            if (_runner is null)
            {
                throw new InvalidOperationException("The Gemma transcription runner is not available in this build.");
            }

            var runtime = await _runner.StartAsync(modelPath, ct).ConfigureAwait(false);
            if (!string.Equals(runtime.BackendId, RequestedBackendId, StringComparison.OrdinalIgnoreCase)
                && !(AllowCpuFallback && string.Equals(runtime.BackendId, "cpu", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"The Gemma runner started on '{runtime.BackendId}', not '{RequestedBackendId}'.");
            }

            var expected = RuntimeRequirements;
            if (expected is not null
                && (Differs(expected.ExpectedArchitecture, runtime.Architecture)
                    || Differs(expected.ExpectedQuantization, runtime.Quantization)
                    || Differs(expected.RuntimePackageVersion, runtime.RuntimeVersion)))
            {
                throw new InvalidOperationException(
                    $"The Gemma runner reports {runtime.Architecture}/{runtime.Quantization}/{runtime.RuntimeVersion}, which the model's runtime requirements do not accept.");
            }

            ActualBackendId = runtime.BackendId;
            State = AsrEngineState.Ready;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            State = AsrEngineState.Error;
            ErrorOccurred?.Invoke(this, new AsrErrorEventArgs
            {
                Code = _runner is null ? AsrErrorCode.EngineNotAvailable : AsrErrorCode.ModelLoadFailed,
                Message = ex.Message,
                Exception = ex,
                IsFatal = true
            });
            throw;
        }
    }

    private static bool Differs(string expected, string actual) =>
        !string.IsNullOrWhiteSpace(expected) && !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);

    public void StartSession(AsrSessionConfig config)
    {
        if (State != AsrEngineState.Ready)
            throw new InvalidOperationException($"Engine not ready. Current state: {State}");

        lock (_sessionLock)
        {
            _sessionAudio.Clear();
        }

        _sessionLanguage = config.Language;
        State = AsrEngineState.SessionActive;
    }

    public void PushAudio(ReadOnlyMemory<short> pcm)
    {
        if (State != AsrEngineState.SessionActive) return;
        lock (_sessionLock)
        {
            _sessionAudio.AddRange(pcm.Span);
        }
    }

    public async Task<AsrFinalResult> StopAndFinalizeAsync(CancellationToken ct = default)
    {
        if (State != AsrEngineState.SessionActive || _runner is null)
            return new AsrFinalResult { Text = string.Empty };

        State = AsrEngineState.Finalizing;
        short[] captured;
        lock (_sessionLock)
        {
            captured = _sessionAudio.ToArray();
            _sessionAudio.Clear();
        }

        var audioDuration = TimeSpan.FromSeconds(captured.Length / (double)SampleRate);
        try
        {
            var stopwatch = Stopwatch.StartNew();
            var response = captured.Length == 0
                ? new GemmaTranscriptionResponse(string.Empty, TimeSpan.Zero)
                : await _runner.TranscribeAsync(new GemmaTranscriptionRequest(captured, SampleRate, _sessionLanguage), ct).ConfigureAwait(false);
            stopwatch.Stop();
            var result = new AsrFinalResult
            {
                Text = response.Text.Trim(),
                ProcessingDuration = stopwatch.Elapsed,
                InferenceDuration = response.ProcessingDuration,
                AudioDuration = audioDuration,
                OriginalAudioDuration = audioDuration,
                ProcessedAudioDuration = audioDuration,
                ChunkingStatus = "No chunking - full-pass transcription."
            };
            FinalResultAvailable?.Invoke(this, new AsrFinalResultEventArgs { Result = result });
            State = AsrEngineState.Ready;
            return result;
        }
        catch (OperationCanceledException)
        {
            State = AsrEngineState.Ready;
            return new AsrFinalResult { Text = string.Empty };
        }
        catch (Exception ex)
        {
            State = AsrEngineState.Error;
            ErrorOccurred?.Invoke(this, new AsrErrorEventArgs { Code = AsrErrorCode.InferenceError, Message = ex.Message, Exception = ex });
            throw;
        }
    }

    public void CancelSession()
    {
        lock (_sessionLock)
        {
            _sessionAudio.Clear();
        }

        if (State == AsrEngineState.SessionActive) State = AsrEngineState.Ready;
    }

    public void Reset()
    {
        CancelSession();
        if (State == AsrEngineState.Error) State = ActualBackendId is null ? AsrEngineState.Uninitialized : AsrEngineState.Ready;
    }

    public void Dispose()
    {
        _runner?.Dispose();
        State = AsrEngineState.Disposed;
    }
}
