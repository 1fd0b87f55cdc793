/*
 * Holds, as an immutable record with value equality, the facts captured for one acceleration
 * activation decision; every property is either a string or a timestamp, and each can be set only
 * at construction.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorsabex.Core.Acceleration.FieldEvidence;

public sealed record AccelerationActivationDecisionRecord
{
    public required DateTimeOffset RecordedAtUtc { get; init; }
    public required string DecisionCode { get; init; }
    public required string ActiveModelEngineId { get; init; }
    public required string ActiveModelId { get; init; }
    public required string ActiveModelArtifactVersion { get; init; }
    /// <summary>
    /// The five required members above must be given in every object initializer, while these
    /// optional strings stay null unless set.
    /// </summary>
    public string? GenericValidationState { get; init; }
    public string? GenericValidationCachePartition { get; init; }
    public string? ModelProbeState { get; init; }
    public string? ModelProbeCachePartition { get; init; }
    public string? RequestedProviderId { get; init; }
    public string? SelectedProviderId { get; init; }
    public string? ActualProviderId { get; init; }
    public string? AdapterBindingProofState { get; init; }
    public string? SwapOutcome { get; init; }
    public string? Reason { get; init; }
}
