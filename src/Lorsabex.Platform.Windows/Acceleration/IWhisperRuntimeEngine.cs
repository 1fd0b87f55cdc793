/*
 * Declares a disposable speech engine that takes a model path, a session config and chunks of
 * 16-bit PCM samples and returns text, plus a factory that picks engines by GPU preference,
 * backend id and an optional device.
 */
using Lorsabex.Platform.Windows.Whisper;

namespace Lorsabex.Platform.Windows.Acceleration;

public interface IWhisperRuntimeEngine : IDisposable
{
    string ActualBackendId { get; }

    Task InitializeAsync(string modelPath, CancellationToken ct);

    void StartSession(Core.Asr.AsrSessionConfig config);

    void PushAudio(ReadOnlyMemory<short> pcm);

    Task<string> StopAndFinalizeAsync(CancellationToken ct);
}

public interface IWhisperRuntimeEngineFactory
{
    IWhisperRuntimeEngine Create(bool preferGpu, string requestedBackendId, int? gpuDeviceId);
}
