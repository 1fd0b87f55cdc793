/*
 * Holds CPU and memory facts as an init-only record: only the name, logical core count and total
 * RAM must be set, and the other counts stay null when unknown.
 */
namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Display-ready CPU facts. Unknown topology stays <c>null</c> instead of being inferred from
/// process thread scheduling decisions.
/// </summary>
public sealed record CpuDiagnosticsSummary
{
    public required string Name { get; init; }

    public required int LogicalCores { get; init; }

    public int? ProcessVisibleLogicalCores { get; init; }

    public int? PhysicalCores { get; init; }

    public string LogicalCoresSource { get; init; } = "unknown";

    public string PhysicalCoresSource { get; init; } = "unknown";

    /// <summary>
    /// Defaults to naming the environment processor count as its source, unlike the other source
    /// labels, which default to unknown.
    /// </summary>
    public string ProcessVisibleLogicalCoresSource { get; init; } = "environment-processor-count";

    public int? SystemActiveLogicalCores { get; init; }

    public int? ProcessAffinityLogicalCores { get; init; }

    public bool? ProcessInJob { get; init; }

    /// <summary>
    /// Stays false unless a caller sets it, even when the affinity and job fields are null.
    /// </summary>
    public bool RestrictionLikely { get; init; }

    public string? RestrictionReason { get; init; }

    public string WindowsCpuSetRestrictionState { get; init; } = "unknown";

    public string? TopologyWarning { get; init; }

    public required long TotalRamBytes { get; init; }

    public long? AvailableRamBytes { get; init; }

    public long? ProcessWorkingSetBytes { get; init; }

    public string? ProcessArchitecture { get; init; }

    public string? OsArchitecture { get; init; }
}
