/*
 * Init-only snapshot of CPU, GPU, memory, acceleration support and power state; text members
 * default to "Unknown" placeholders, and nullable ones default to null, which stays distinct from
 * zero or false.
 */
namespace Lorsabex.Core.Hardware;

public sealed class HardwareInfo
{
    public string CpuName { get; init; } = "Unknown CPU";
    public int CpuCores { get; init; }
    public string GpuName { get; init; } = "Unknown GPU";
    public string GpuVendor { get; init; } = "Unknown";
    public long GpuVramBytes { get; init; }
    public long? GpuSharedSystemMemoryBytes { get; init; }
    public bool? IsIntegratedGpu { get; init; }
    public string? GpuIntegrationClassificationSource { get; init; }
    public string? GpuIntegrationClassificationConfidence { get; init; }
    public long? AvailableRamBytes { get; init; }
    public bool HasCuda { get; init; }
    public bool HasVulkan { get; init; }
    public bool HasDirectMl { get; init; }
    public long TotalRamBytes { get; init; }
    public bool BatterySaverEnabled { get; init; }
    /// <summary>
    /// Defaults to true, so an instance that never sets it reads as on AC power.
    /// </summary>
    public bool OnAcPower { get; init; } = true;
}
