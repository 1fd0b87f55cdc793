using System;
using System.Collections.Generic;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Immutable snapshot of hardware present on the machine at detection time.
/// All fields are value types or read-only collections so the inventory can be
/// shared across threads.
/// </summary>
public sealed class HardwareInventory
{
    // ── CPU ──
    public required string CpuName { get; init; }
    /// <summary>Runtime logical processor count exposed to Lorsabex (not necessarily machine-wide).</summary>
    public required int CpuLogicalCores { get; init; }
    /// <summary>Windows CPU-set size when available; otherwise machine active logical processors.</summary>
    public int? CpuProcessVisibleLogicalCores { get; init; }
    /// <summary>Machine-visible physical core count.</summary>
    public int? CpuPhysicalCores { get; init; }
    /// <summary>Machine-wide active logical processors from OS data (not process-constrained).</summary>
    public int? CpuSystemActiveLogicalCores { get; init; }
    /// <summary>Windows process CPU-set logical processors when available.</summary>
    public int? CpuProcessAffinityLogicalCores { get; init; }
    /// <summary>Whether the process is constrained by a Windows Job Object.</summary>
    public bool? CpuProcessInJob { get; init; }
    /// <summary>Advisory when OS/runtime logical counts disagree.</summary>
    public string? CpuTopologyWarning { get; init; }

    // ── RAM ──
    public required long TotalRamBytes { get; init; }
    /// <summary>
    /// Nullable, unlike TotalRamBytes, so an unmeasured value stays distinct from zero.
    /// </summary>
    public long? AvailableRamBytes { get; init; }
    public string ProcessArchitecture { get; init; }
    public string OsArchitecture { get; init; }

    // ── OS ──
    public required string OsVersion { get; init; }
    public required string OsBuild { get; init; }

    // ── Power ──
    public required bool OnAcPower { get; init; }
    /// <summary>
    /// Both power flags are required, so every snapshot states its power state explicitly instead
    /// of falling back to false.
    /// </summary>
    public required bool BatterySaverEnabled { get; init; }

    // ── GPU adapters ──
    public required IReadOnlyList<HardwareAdapter> GpuAdapters { get; init; }

    /// <summary>Exposure class of the machine-wide logical processor count.</summary>
    public string CpuLogicalCoresSource { get; init; } = "unknown";

    /// <summary>Exposure class of the machine-wide physical core count.</summary>
    public string CpuPhysicalCoresSource { get; init; } = "unknown";

    /// <summary>Exposure class of process-visible CPU topology.</summary>
    public string CpuProcessVisibleLogicalCoresSource { get; init; }
        = "environment-processor-count";

    /// <summary>Primary GPU (the first adapter in the list).</summary>
    public HardwareAdapter? PrimaryGpu => GpuAdapters.Count > 0 ? GpuAdapters[0] : null;

    // ── NPU ──
    public IReadOnlyList<NpuAdapter> NpuAdapters { get; init; } = Array.Empty<NpuAdapter>();

    /// <summary>
    /// Availability state of NPU hardware.
    /// </summary>
    public string NpuInventoryState { get; init; } = "Available";
}
