using Lorsabex.Core.Acceleration;

namespace Lorsabex.Core.Asr;

/// <summary>Construction options for engines that choose an execution provider.</summary>
public sealed record AsrEngineRuntimeOptions
{
    public AsrEngineRuntimeOptions()
    {
    }

    public AsrEngineRuntimeOptions(AsrModelFile modelFile, string backendId)
    {
        ModelFile = modelFile;
        BackendId = backendId;
    }

    public AsrModelFile? ModelFile { get; init; }
    public string BackendId { get; init; } = "cpu";
    /// <summary>Retry on CPU when the requested provider fails; off unless asked, so probes see the real provider.</summary>
    public bool AllowFallback { get; init; }
    public int CpuThreadCount { get; init; } = Math.Max(1, Environment.ProcessorCount / 2);
    public int? GpuDeviceId { get; init; }
    public Action<BackendFailureRecord>? BackendFailureRecorder { get; init; }
}
