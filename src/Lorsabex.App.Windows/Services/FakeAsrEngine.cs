using Lorsabex.Core.Asr;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// The engine the app falls back to when no speech model could be prepared: it keeps the
/// dictation lifecycle working (sessions start, audio is taken, sessions finish) but
/// recognises nothing, so no text is ever delivered.
/// </summary>
public sealed class FakeAsrEngine : IAsrEngine
{
    private const int SampleRate = 16000;
    private long _sampleCount;

    public string EngineId => "fake";

    public string DisplayName => "No speech model";

    public AsrEngineState State { get; private set; } = AsrEngineState.Uninitialized;

    public AsrEngineCapabilities Capabilities { get; } = new();

    public event EventHandler<AsrPartialResultEventArgs>? PartialResultAvailable;

    public event EventHandler<AsrFinalResultEventArgs>? FinalResultAvailable;

    public event EventHandler<AsrErrorEventArgs>? ErrorOccurred;

    public event EventHandler<AsrMetricsEventArgs>? MetricsAvailable;

    public Task InitializeAsync(string modelPath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        State = AsrEngineState.Ready;
        return Task.CompletedTask;
    }

    public void StartSession(AsrSessionConfig config)
    {
        if (State != AsrEngineState.Ready)
        {
            throw new InvalidOperationException($"Engine not ready. Current state: {State}");
        }

        _sampleCount = 0;
        State = AsrEngineState.SessionActive;
    }

    public void PushAudio(ReadOnlyMemory<short> pcm)
    {
        if (State == AsrEngineState.SessionActive)
        {
            Interlocked.Add(ref _sampleCount, pcm.Length);
        }
    }

    public Task<AsrFinalResult> StopAndFinalizeAsync(CancellationToken ct = default)
    {
        if (State != AsrEngineState.SessionActive)
        {
            throw new InvalidOperationException($"No active session. Current state: {State}");
        }

        var audio = TimeSpan.FromSeconds(Interlocked.Read(ref _sampleCount) / (double)SampleRate);
        State = AsrEngineState.Ready;
        var result = new AsrFinalResult { AudioDuration = audio, OriginalAudioDuration = audio, ProcessedAudioDuration = audio };
        FinalResultAvailable?.Invoke(this, new AsrFinalResultEventArgs { Result = result });
        return Task.FromResult(result);
    }

    public void CancelSession()
    {
        if (State == AsrEngineState.SessionActive)
        {
            State = AsrEngineState.Ready;
        }
    }

    public void Reset()
    {
        if (State == AsrEngineState.Error)
        {
            State = AsrEngineState.Ready;
        }
    }

    public void Dispose()
    {
        State = AsrEngineState.Disposed;
    }
}
