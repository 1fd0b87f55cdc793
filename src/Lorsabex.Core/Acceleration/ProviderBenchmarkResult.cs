/*
 * Immutable record of one provider benchmark run for an engine and model. It holds the requested
 * and actual provider, device and runtime, fixture and reference corpus hashes, the timing
 * samples, the correctness and stability gate outcomes, power and thermal state, and any failure,
 * all tied to a validation cache key.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record ProviderBenchmarkResult
{
    public const int CurrentEvidenceVersion = 5;

    /// <summary>
    /// Unless an initializer sets it, EvidenceVersion takes CurrentEvidenceVersion, which is 5, so
    /// raising the constant changes the version stamped on new results.
    /// </summary>
    public int EvidenceVersion { get; init; } = CurrentEvidenceVersion;

    public required string EngineId { get; init; }

    public required string ModelId { get; init; }

    public required string ModelArtifactVersion { get; init; }

    public required string RequestedProviderId { get; init; }

    /// <summary>
    /// Unlike the required RequestedProviderId, ActualProviderId may be left unset and then stays
    /// empty.
    /// </summary>
    public string ActualProviderId { get; init; } = string.Empty;

    public string DeviceId { get; init; } = string.Empty;

    public string RuntimeVersion { get; init; } = string.Empty;

    /// <summary>
    /// An unset fixture set id takes the placeholder "legacy-unknown" rather than an empty string.
    /// </summary>
    public string FixtureSetId { get; init; } = "legacy-unknown";

    public string FixtureSetSha256 { get; init; } = string.Empty;

    public required DateTimeOffset MeasuredAt { get; init; }

    public required IReadOnlyList<ProviderBenchmarkSample> Samples { get; init; }

    public string CorrectnessEvidenceKind { get; init; } = "non-speech-smoke";

    public string ReferenceCorpusId { get; init; } = string.Empty;

    public string ReferenceCorpusSha256 { get; init; } = string.Empty;

    /// <summary>
    /// The four scores are nullable, so a result can carry any subset of them.
    /// </summary>
    public double? ReferenceWordErrorRate { get; init; }

    public double? NonSpeechSilenceScore { get; init; }

    public double? TranscriptParityScore { get; init; }

    public double? TranscriptStabilityScore { get; init; }

    public bool CpuFallbackOccurred { get; init; }

    public required bool PassedCorrectnessGate { get; init; }

    public required bool PassedStabilityGate { get; init; }

    public required bool OnAcPower { get; init; }

    public required bool BatterySaverEnabled { get; init; }

    public string ThermalProxy { get; init; } = string.Empty;

    public BackendValidationFailureCategory FailureCategory { get; init; }

    public string FailureReason { get; init; } = string.Empty;

    public required ValidationCacheKey CacheKey { get; init; }
}
