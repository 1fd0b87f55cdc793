/*
 * Immutable record of a capability and backend pair and whether a rule matched; those three
 * members are required, while rule, rollout and adapter-selection details default to null when an
 * initializer omits them.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record AccelerationPolicyDiagnosticsSummary
{
    public required string CapabilityId { get; init; }
    public required string BackendId { get; init; }
    public required bool Matched { get; init; }
    public string? RuleId { get; init; }
    public string? Action { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// The record applies no range check to either rollout value, and each may be null
    /// independently of the other.
    /// </summary>
    public int? RolloutBucket { get; init; }
    public int? RolloutPercentage { get; init; }
    public string? WhisperAdapterSelectionBackendId { get; init; }
    public string? WhisperAdapterSelectionAdapterName { get; init; }
    public string? WhisperAdapterSelectionVendor { get; init; }
    public string? WhisperAdapterSelectionVendorId { get; init; }
    public string? WhisperAdapterSelectionDeviceId { get; init; }
    public string? WhisperAdapterSelectionSource { get; init; }
    public string? WhisperAdapterSelectionOutcome { get; init; }
}
