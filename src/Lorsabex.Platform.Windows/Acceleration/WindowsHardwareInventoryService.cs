using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Reads CPU, memory, power, GPU and NPU adapters of this machine from WMI and the Win32 power API.
/// A query that fails leaves its part empty rather than failing the inventory.
/// </summary>
public sealed partial class WindowsHardwareInventoryService : IHardwareInventoryService
{
    public HardwareInventory GetInventory()
    {
        var processors = Query("SELECT Name, NumberOfCores FROM Win32_Processor");
        var os = Query("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem").FirstOrDefault();
        var power = TryGetPowerStatus();
        return new HardwareInventory
        {
            CpuName = processors.Select(p => Text(p, "Name")).FirstOrDefault(n => n.Length > 0)
                ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown CPU",
            CpuLogicalCores = Environment.ProcessorCount,
            CpuPhysicalCores = processors.Count > 0 ? processors.Sum(p => (int)Number(p, "NumberOfCores")) : null,
            CpuPhysicalCoresSource = processors.Count > 0 ? "wmi-win32-processor" : "unknown",
            TotalRamBytes = os is not null ? Number(os, "TotalVisibleMemorySize") * 1024 : GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            AvailableRamBytes = os is not null ? Number(os, "FreePhysicalMemory") * 1024 : null,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            OsVersion = Environment.OSVersion.VersionString,
            OsBuild = Environment.OSVersion.Version.Build.ToString(System.Globalization.CultureInfo.InvariantCulture),
            OnAcPower = power is null || power.Value.ACLineStatus != 0,
            BatterySaverEnabled = power is not null && power.Value.SystemStatusFlag == 1,
            GpuAdapters = ReadGpuAdapters(),
            NpuAdapters = ReadNpuAdapters()
        };
    }

    private static IReadOnlyList<HardwareAdapter> ReadGpuAdapters()
        => Query("SELECT Name, AdapterCompatibility, PNPDeviceID, DriverVersion, AdapterRAM FROM Win32_VideoController")
            .Where(gpu => !Text(gpu, "PNPDeviceID").StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase))
            .Select(gpu => new HardwareAdapter
            {
                Name = Text(gpu, "Name"),
                Vendor = Text(gpu, "AdapterCompatibility"),
                VendorId = PciId(Text(gpu, "PNPDeviceID"), "VEN"),
                DeviceId = PciId(Text(gpu, "PNPDeviceID"), "DEV"),
                DriverVersion = Text(gpu, "DriverVersion"),
                LocalInstanceKey = Text(gpu, "PNPDeviceID"),
                DedicatedVramBytes = Number(gpu, "AdapterRAM"),
                // WDDM adapters with a PCI identity run Direct3D 12 on the Windows versions Lorsabex supports.
                SupportsDx12 = PciId(Text(gpu, "PNPDeviceID"), "VEN") is not null
            })
            .OrderByDescending(gpu => gpu.DedicatedVramBytes)
            .ToArray();

    private static IReadOnlyList<NpuAdapter> ReadNpuAdapters()
        => Query("SELECT Name, Manufacturer, DeviceID FROM Win32_PnPEntity WHERE PNPClass = 'ComputeAccelerator'")
            .Select(npu => new NpuAdapter
            {
                Name = Text(npu, "Name"),
                Vendor = Text(npu, "Manufacturer"),
                DeviceId = PciId(Text(npu, "DeviceID"), "DEV")
            })
            .ToArray();

    private static List<ManagementBaseObject> Query(string wql)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception ex) when (ex is ManagementException or PlatformNotSupportedException or COMException or UnauthorizedAccessException or TypeInitializationException)
        {
            return [];
        }
    }

    private static string Text(ManagementBaseObject item, string name)
        => item[name]?.ToString()?.Trim() ?? string.Empty;

    private static long Number(ManagementBaseObject item, string name)
        => item[name] is { } value ? Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture) : 0;

    private static string? PciId(string pnpDeviceId, string key)
    {
        var match = Regex.Match(pnpDeviceId, key + "_([0-9A-Fa-f]{4})");
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
    }

    private static SystemPowerStatus? TryGetPowerStatus()
    {
        try
        {
            return GetSystemPowerStatus(out var status) ? status : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [LibraryImport("kernel32.dll", EntryPoint = "GetSystemPowerStatus")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemPowerStatus(out SystemPowerStatus status);
}
