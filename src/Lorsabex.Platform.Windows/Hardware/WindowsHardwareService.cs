using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Hardware;
using Lorsabex.Platform.Windows.Acceleration;

namespace Lorsabex.Platform.Windows.Hardware;

/// <summary>The hardware summary model selection uses, read from the Windows hardware inventory.</summary>
public sealed class WindowsHardwareService : IHardwareService
{
    private readonly IHardwareInventoryService _inventoryService;

    public WindowsHardwareService(IHardwareInventoryService? inventoryService = null)
    {
        _inventoryService = inventoryService ?? new WindowsHardwareInventoryService();
    }

    public HardwareInfo GetHardwareInfo() => Detect();

    public HardwareInfo Detect()
    {
        HardwareInventory inventory = _inventoryService.GetInventory();
        HardwareAdapter? gpu = inventory.PrimaryGpu;
        return new HardwareInfo
        {
            CpuName = inventory.CpuName,
            CpuCores = inventory.CpuPhysicalCores ?? inventory.CpuLogicalCores,
            GpuName = gpu?.Name ?? "Unknown GPU",
            GpuVendor = gpu?.Vendor ?? "Unknown",
            GpuVramBytes = gpu?.DedicatedVramBytes ?? 0,
            GpuSharedSystemMemoryBytes = gpu?.SharedSystemMemoryBytes,
            IsIntegratedGpu = gpu?.IsIntegrated,
            GpuIntegrationClassificationSource = gpu?.IntegrationClassificationSource,
            GpuIntegrationClassificationConfidence = gpu?.IntegrationClassificationConfidence,
            AvailableRamBytes = inventory.AvailableRamBytes,
            // Capability flags from the adapters present: NVIDIA adapters run CUDA, DX12 adapters DirectML.
            HasCuda = inventory.GpuAdapters.Any(a => a.Vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)),
            HasVulkan = inventory.GpuAdapters.Count > 0,
            HasDirectMl = inventory.GpuAdapters.Any(a => a.SupportsDx12),
            TotalRamBytes = inventory.TotalRamBytes,
            BatterySaverEnabled = inventory.BatterySaverEnabled,
            OnAcPower = inventory.OnAcPower
        };
    }
}
