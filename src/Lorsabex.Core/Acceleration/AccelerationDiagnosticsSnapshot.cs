/*
 * An immutable snapshot that gathers acceleration diagnostics in one record: app and OS details,
 * backend request and selection, power, CPU, GPU and NPU inventories, policy decisions, validation
 * results and recent failures. It has no behaviour of its own. Callers fill it through an object
 * initializer, where four members must be set, and every other member falls back to a default.
 */
namespace Lorsabex.Core.Acceleration;

using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;

/// <summary>
/// As a record it compares by value member by member, but the list members compare by reference, so
/// two snapshots holding equal but separate lists are not equal; a `with` expression copies those
/// list references into the new snapshot rather than the lists.
/// </summary>
public sealed record AccelerationDiagnosticsSnapshot
{
    /// <summary>
    /// This member and AppVersion, FeatureFlags and Preference are required, so an initializer that
    /// leaves any of them out fails to compile.
    /// </summary>
    public required DateTimeOffset GeneratedAt { get; init; }
    public required string AppVersion { get; init; }
    public string OsVersion { get; init; }
    public string OsBuild { get; init; }
    public ModelRuntimeSourceContext? ModelSourceContext { get; init; }
    /// <summary>
    /// The requested, selected and active ids all default to "cpu", so a snapshot built without
    /// selection data reports CPU for all three; RuntimeActualBackendId has no such default.
    /// </summary>
    public string RequestedBackendId { get; init; } = "cpu";
    public string SelectedBackendId { get; init; } = "cpu";
    public string RuntimeActualBackendId { get; init; }
    public string ActiveBackendId { get; init; } = "cpu";
    public BackendRuntimeDetails? RuntimeDetails { get; init; }
    public string RequestSource { get; init; } = "automatic";
    public BackendSelectionEvidence? SelectionEvidence { get; init; }
    public AutomaticSelectionDiagnostics? AutomaticSelection { get; init; }
    public ActiveBackendPerformanceEvidence? PerformanceEvidence { get; init; }
    public bool UsedFallback { get; init; }
    public string? InactiveReason { get; init; }
    /// <summary>
    /// Each list defaults to a shared empty array, so consumers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> SelectionReasons { get; init; } = Array.Empty<string>();
    public CpuBaselineBenchmarkDiagnostics? CpuBaselineBenchmark { get; init; }
    public WhisperSpeedProofDiagnostics? WhisperSpeedProof { get; init; }
    public bool BatterySaverEnabled { get; init; }
    public bool OnAcPower { get; init; }
    public PowerThermalDiagnosticsSummary? PowerThermal { get; init; }
    public CpuDiagnosticsSummary? Cpu { get; init; }
    public required AccelerationFeatureFlags FeatureFlags { get; init; }
    public required AccelerationPreference Preference { get; init; }
    /// <summary>
    /// This defaults to "Available" independently of Npus, which starts empty.
    /// </summary>
    public string NpuInventoryState { get; init; } = "Available";
    public IReadOnlyList<GpuDiagnosticsSummary> Gpus { get; init; } = Array.Empty<GpuDiagnosticsSummary>();
    public IReadOnlyList<NpuDiagnosticsSummary> Npus { get; init; } = Array.Empty<NpuDiagnosticsSummary>();
    public IReadOnlyList<AccelerationPolicyDiagnosticsSummary> PolicyDecisions { get; init; } =
        Array.Empty<AccelerationPolicyDiagnosticsSummary>();
    public AccelerationPolicyProvenance? PolicyProvenance { get; init; }
    /// <summary>
    /// RuntimeComponents is not nullable and gets a fresh instance for each snapshot that does not
    /// set it.
    /// </summary>
    public RuntimeComponentDiagnostics RuntimeComponents { get; init; } = new();
    public IReadOnlyList<CapabilityDiagnosticsSummary> Capabilities { get; init; } =
        Array.Empty<CapabilityDiagnosticsSummary>();
    public IReadOnlyList<BackendCandidateDiagnosticsSummary> BackendCandidates { get; init; } =
        Array.Empty<BackendCandidateDiagnosticsSummary>();
    public IReadOnlyList<ValidationDiagnosticsSummary> ValidationResults { get; init; } =
        Array.Empty<ValidationDiagnosticsSummary>();
    public IReadOnlyList<BackendFailureDiagnosticsSummary> RecentFailures { get; init; } =
        Array.Empty<BackendFailureDiagnosticsSummary>();
}
