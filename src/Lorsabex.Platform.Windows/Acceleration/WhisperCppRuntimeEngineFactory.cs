using Lorsabex.Platform.Windows.Whisper;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>Creates Whisper.net (whisper.cpp) runtime engines for a requested backend and GPU.</summary>
public sealed class WhisperCppRuntimeEngineFactory : IWhisperRuntimeEngineFactory
{
    public IWhisperRuntimeEngine Create(bool preferGpu, string requestedBackendId, int? gpuDeviceId)
        => new WhisperRuntimeEngine(preferGpu, requestedBackendId, gpuDeviceId);
}
