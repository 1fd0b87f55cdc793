using Lorsabex.Core.Asr;

namespace Lorsabex.Tests;

// A test engine that answers one transcript once it has heard audio, or fails to start its session.
internal sealed class ScriptedEngine(string transcript, Exception? startFailure = null) : IAsrEngine
{
    private int _samples;
    public string EngineId => "whisper-cpp";
    public string DisplayName => "Scripted";
    public AsrEngineState State { get; private set; } = AsrEngineState.Ready;
    public AsrEngineCapabilities Capabilities { get; } = new();
    public event EventHandler<AsrPartialResultEventArgs>? PartialResultAvailable { add { } remove { } }
    public event EventHandler<AsrFinalResultEventArgs>? FinalResultAvailable { add { } remove { } }
    public event EventHandler<AsrErrorEventArgs>? ErrorOccurred { add { } remove { } }
    public event EventHandler<AsrMetricsEventArgs>? MetricsAvailable { add { } remove { } }
    public Task InitializeAsync(string modelPath, CancellationToken ct = default) => Task.CompletedTask;
    public void StartSession(AsrSessionConfig config) => State = startFailure is null ? AsrEngineState.SessionActive : throw startFailure;
    public void PushAudio(ReadOnlyMemory<short> pcm) => _samples += pcm.Length;
    public Task<AsrFinalResult> StopAndFinalizeAsync(CancellationToken ct = default)
    {
        State = AsrEngineState.Ready;
        return Task.FromResult(new AsrFinalResult { Text = _samples > 0 ? transcript : "", AudioDuration = TimeSpan.FromSeconds(_samples / 16000d) });
    }
    public void CancelSession() => State = AsrEngineState.Ready;
    public void Reset() => State = AsrEngineState.Ready;
    public void Dispose() { }
}
