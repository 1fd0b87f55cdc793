/*
 * Sorts a HardwareInfo into coarse class labels with heuristics over RAM size, GPU memory, vendor
 * and name text, and runtime flags. GetHardwareClass checks the AMD shared-memory case first, then
 * the weak or low-memory test, then any acceleration flag, and returns the first match. The
 * private helpers compare strings case-insensitively and treat a null name or vendor as empty. A
 * null HardwareInfo yields "unknown" or false rather than an exception.
 */
using Lorsabex.Core.Hardware;

namespace Lorsabex.Core.Asr;

/// <summary>
/// Keeps hardware interpretation centralized.
/// </summary>
public static class HardwareModelPolicy
{
    /// <summary>
    /// 12 GiB; systems with less known RAM count as weak.
    /// </summary>
    private const long WeakRamThresholdBytes = 12L * 1024 * 1024 * 1024;
    /// <summary>
    /// 2 GiB; dedicated VRAM at or below this counts as low.
    /// </summary>
    private const long LowDedicatedVramThresholdBytes = 2L * 1024 * 1024 * 1024;

    public static bool IsWeakIntegratedOrLowMemorySystem(HardwareInfo hardware)
    {
        if (hardware is null)
        {
            return false;
        }

        // A RAM total of 0 or less is treated as unknown and does not make the system weak.
        var lowRam = hardware.TotalRamBytes > 0 && hardware.TotalRamBytes < WeakRamThresholdBytes;
        // Unknown VRAM (0 or less) counts as low here, unlike the stricter AMD shared-memory
        // check.
        var dedicatedVramIsLow = hardware.GpuVramBytes <= 0 ||
            hardware.GpuVramBytes <= LowDedicatedVramThresholdBytes;
        var integratedGpu = IsIntegratedGpu(hardware, dedicatedVramIsLow);
        // Vulkan with low VRAM counts as low-end, e.g. Vulkan with 1 GiB VRAM and 32 GiB RAM still
        // returns true.
        var lowEndGpuRuntime = hardware.HasVulkan && dedicatedVramIsLow;

        return lowRam || integratedGpu || lowEndGpuRuntime;
    }

    public static string GetHardwareClass(HardwareInfo hardware)
    {
        if (hardware is null)
        {
            return "unknown";
        }

        // Must run before the weak check, which would also match these GPUs; e.g. AMD "Radeon
        // 780M" with 512 MiB VRAM gets this label.
        if (IsAmdIntegratedSharedMemoryGpu(hardware))
        {
            return "amd-integrated-shared-memory-1gb";
        }

        if (IsWeakIntegratedOrLowMemorySystem(hardware))
        {
            return "weak-integrated-or-low-memory";
        }

        // Reached only by systems that passed the weak checks, e.g. CUDA with 8 GiB VRAM and 32
        // GiB RAM.
        if (hardware.HasCuda || hardware.HasDirectMl || hardware.HasVulkan)
        {
            return "acceleration-capable";
        }

        return "cpu-only";
    }

    private static bool IsIntegratedGpu(HardwareInfo hardware, bool lowVram)
    {
        // An explicit true wins; false or null falls through to name and vendor matching.
        if (hardware.IsIntegratedGpu == true)
        {
            return true;
        }

        var gpuName = hardware.GpuName ?? string.Empty;
        var gpuVendor = hardware.GpuVendor ?? string.Empty;
        var intelGpu = Contains(gpuVendor, "Intel") || Contains(gpuName, "Intel");
        // An AMD Radeon counts as integrated when its name has one of the listed model numbers or
        // its VRAM is low.
        var amdIntegratedRadeon = Contains(gpuVendor, "AMD") &&
                                  Contains(gpuName, "Radeon") &&
                                  (Contains(gpuName, "780M") ||
                                   Contains(gpuName, "760M") ||
                                   Contains(gpuName, "740M") ||
                                   Contains(gpuName, "680M") ||
                                   Contains(gpuName, "660M") ||
                                   lowVram);

        return intelGpu || amdIntegratedRadeon;
    }

    private static bool IsAmdIntegratedSharedMemoryGpu(HardwareInfo hardware)
    {
        var gpuName = hardware.GpuName ?? string.Empty;
        var gpuVendor = hardware.GpuVendor ?? string.Empty;
        // Unlike the weak test, unknown VRAM (0 or less) fails this check.
        var dedicatedMemoryIsAtOrBelowOneGiB = hardware.GpuVramBytes > 0 &&
                                               hardware.GpuVramBytes <= LowDedicatedVramThresholdBytes;

        return (hardware.IsIntegratedGpu == true ||
                Contains(gpuName, "780M") ||
                Contains(gpuName, "760M") ||
                Contains(gpuName, "740M")) &&
               Contains(gpuVendor, "AMD") &&
               Contains(gpuName, "Radeon") &&
               dedicatedMemoryIsAtOrBelowOneGiB;
    }

    private static bool Contains(string value, string fragment)
    {
        return value.Contains(fragment, StringComparison.OrdinalIgnoreCase);
    }
}
