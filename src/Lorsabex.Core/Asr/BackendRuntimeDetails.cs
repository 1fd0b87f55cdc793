/*
 * Immutable set of optional runtime facts reported by a backend, from device and precision to GPU
 * memory figures.
 */
namespace Lorsabex.Core.Asr;

public sealed record BackendRuntimeDetails
{
    public string? RuntimeVersion { get; init; }
    public string? Device { get; init; }
    public string? DataType { get; init; }
    public string? Quantization { get; init; }
    public long? AvailableGpuMemoryBytes { get; init; }
    public long? RequiredGpuMemoryBytes { get; init; }
}
