/*
 * Holds immutable evidence for a single hardware-matrix scenario: an identifier, state, evidence
 * kind and observation time that must always be set, plus optional backend, cache-key, timing,
 * accuracy and hash fields.
 */
namespace Lorsabex.Core.Acceleration.FieldEvidence;

public sealed record HardwareMatrixScenarioEvidence
{
    public required string ScenarioId { get; init; }
    public required string State { get; init; }
    public required string EvidenceKind { get; init; }
    public required DateTimeOffset ObservedAtUtc { get; init; }
    /// <summary>
    /// The nullable properties below may be left unset when the evidence does not cover them.
    /// </summary>
    public string? Reason { get; init; }
    public string? RequestedBackendId { get; init; }
    public string? ActualBackendId { get; init; }
    public string? CacheKeyBefore { get; init; }
    public string? CacheKeyAfter { get; init; }
    public long? DurationMs { get; init; }
    public double? RealTimeFactor { get; init; }
    public string? CorrectnessCorpusId { get; init; }
    public string? CorrectnessCorpusSha256 { get; init; }
    public double? WordErrorRate { get; init; }
    public double? TranscriptParityScore { get; init; }
    public double? TranscriptStabilityScore { get; init; }
    public string? ModelArtifactSha256 { get; init; }
    public string? QaReportSha256 { get; init; }
    public string? QaReportRunId { get; init; }
    public string? AdapterBindingProofState { get; init; }
}
