/*
 * Wraps one WhisperCppEngine and forwards every call to it, reducing the final result to its text.
 */
using Lorsabex.Core.Asr;
using Lorsabex.Platform.Windows.Acceleration;

namespace Lorsabex.Platform.Windows.Whisper;

/// <summary>
/// Whisper.net runtime engine on one requested backend, used by backend validation and speed benchmarks.
/// </summary>
public sealed class WhisperRuntimeEngine : IWhisperRuntimeEngine
{
    /// <summary>
    /// Owned by this wrapper and released through Dispose.
    /// </summary>
    private readonly WhisperCppEngine _engine;

    public WhisperRuntimeEngine(bool preferGpu, string requestedBackendId, int? gpuDeviceId)
        => _engine = new WhisperCppEngine(preferGpu, requestedBackendId, gpuDeviceId);

    /// <summary>
    /// Reports "cpu" whenever the wrapped engine gives no backend id.
    /// </summary>
    public string ActualBackendId => _engine.ActualBackendId ?? "cpu";

    public Task InitializeAsync(string modelPath, CancellationToken ct) => _engine.InitializeAsync(modelPath, ct);

    public void StartSession(AsrSessionConfig config) => _engine.StartSession(config);

    public void PushAudio(ReadOnlyMemory<short> pcm) => _engine.PushAudio(pcm);

    /// <summary>
    /// Awaits the wrapped engine without resuming on the caller's context, then returns its Text,
    /// or an empty string when Text is null.
    /// </summary>
    public async Task<string> StopAndFinalizeAsync(CancellationToken ct)
        => (await _engine.StopAndFinalizeAsync(ct).ConfigureAwait(false)).Text ?? string.Empty;

    public void Dispose() => _engine.Dispose();
}
