/*
 * Immutable record of one validation run for a capability: whether it passed, when it ran and how
 * long it took, which adapter and backend were requested versus actually used, and, on failure,
 * the stage, category and error message.
 */
using System;

namespace Lorsabex.Core.Acceleration;

public sealed record ValidationDiagnosticsSummary
{
    public required string CapabilityId { get; init; }
    public required bool Passed { get; init; }
    public required DateTimeOffset ValidatedAt { get; init; }
    public required long DurationMs { get; init; }
    public string AdapterName { get; init; }
    public string CandidateAdapterName { get; init; }
    public RuntimeAdapterConfirmationState RuntimeAdapterConfirmationState { get; init; }
    /// <summary>
    /// This is a string that reads "unknown" when unset, while the enum-typed members fall back to
    /// their default values.
    /// </summary>
    public string AdapterBindingProofState { get; init; } = "unknown";
    public string AdapterBindingProofReason { get; init; }
    public WhisperRuntimeAdapterDiagnostic? RuntimeAdapterDiagnostic { get; init; }
    public bool ActualBackendConfirmed { get; init; }
    public string RequestedBackendId { get; init; }
    public string ActualBackendId { get; init; }
    public string ProviderName { get; init; }
    public string CachePartition { get; init; }
    public string ModelArtifactVersion { get; init; }
    public string ErrorMessage { get; init; }
    public BackendValidationStage ValidationStage { get; init; }
    /// <summary>
    /// Unless set, this holds the enum's default value.
    /// </summary>
    public BackendValidationFailureCategory FailureCategory { get; init; }
}
