/*
 * Holds three immutable diagnostic records: one for an adapter backend candidate, one for
 * performance evidence on the active backend, and one for a backend failure with an optional
 * cooldown. Required members must be set in an object initializer, and the rest keep their
 * defaults.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record BackendCandidateDiagnosticsSummary
{
    /// <summary>
    /// Object initializers run after this constructor, so a caller can still override these three
    /// init-only values. If one is left out, it keeps the default set here, for example
    /// ValidationState stays "not-run-per-adapter".
    /// </summary>
    public BackendCandidateDiagnosticsSummary()
    {
        ValidationState = "not-run-per-adapter";
        CandidateOnly = true;
        ValidationScope = "inventory-only";
    }

    public required string CapabilityId { get; init; }

    public required string BackendId { get; init; }

    public required string AdapterName { get; init; }

    public required string Vendor { get; init; }

    /// <summary>
    /// VendorId and DeviceId become "unknown" when the initializer leaves them out.
    /// </summary>
    public string VendorId { get; init; } = "unknown";

    public string DeviceId { get; init; } = "unknown";

    public required bool Candidate { get; init; }

    public required string Reason { get; init; }

    public string ValidationState { get; init; }

    public bool CandidateOnly { get; init; }

    public string ValidationScope { get; init; }
}

public sealed record ActiveBackendPerformanceEvidence
{
    public required string BackendId { get; init; }

    public string? ModelId { get; init; }

    public required string BenchmarkEvidenceState { get; init; }

    public required string CpuBaselineState { get; init; }

    /// <summary>
    /// Null means no figure was supplied.
    /// </summary>
    public double? ActiveBackendRealTimeFactor { get; init; }

    public double? SpeedupVsCpu { get; init; }

    public bool ProductionProofClaimed { get; init; }

    public bool QaBenchmarkRequired { get; init; }

    public string? Reason { get; init; }
}

public sealed record BackendFailureDiagnosticsSummary
{
    public required string CapabilityId { get; init; }

    public required string BackendId { get; init; }

    public required DateTimeOffset FailedAt { get; init; }

    public required string ErrorMessage { get; init; }

    public DateTimeOffset? CooldownUntilUtc { get; init; }

    /// <summary>
    /// This flag is set on its own. Nothing here derives it from CooldownUntilUtc, so the two
    /// values can disagree.
    /// </summary>
    public bool CooldownActive { get; init; }
}
