/*
 * Decides whether a measured speed ratio lets a non-CPU provider family be used for other models,
 * and whether one model then passes on that provider. TryCreate compares a passed CPU ranking
 * entry with a passed candidate entry for the same engine, fixture and model artifact, and stores
 * the candidate's average real-time factor divided by the CPU one. FromModelKey builds a scope
 * from a model's cache key with the model identity cleared. Matches checks stored evidence against
 * that scope. The refinement result's Passed then needs that qualification, a clean model
 * validation and a load probe that all name the same provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Result of validating one model on a provider selected from a qualified
/// provider family.
/// </summary>
public sealed record ProviderFamilyModelRefinementResult
{
    public required string EngineId { get; init; }
    public required string ModelId { get; init; }
    public required string ModelArtifactVersion { get; init; }
    public string? SelectedProviderId { get; init; }
    public ProviderFamilyQualification? SourceQualification { get; init; }
    public ProviderValidationResult? ModelValidation { get; init; }
    public required IReadOnlyList<string> Reasons { get; init; }

    /// <summary>
    /// Model passage alone is deliberately insufficient. A provider family
    /// qualification for the selected provider is also required, and the
    /// model load probe must match this engine, model, version and provider.
    /// </summary>
    public bool Passed =>
        SelectedProviderId is not null &&
        SourceQualification is not null &&
        string.Equals(
            SourceQualification.ProviderId,
            SelectedProviderId,
            StringComparison.OrdinalIgnoreCase) &&
        ModelValidation is
        {
            // The fit state may be anything except Blocked. The requested and actual provider must
            // both equal the selected one, so a run that silently switched providers fails.
            Passed: true,
            CpuFallbackOccurred: false,
            FailureCategory: BackendValidationFailureCategory.None,
            ModelFit.State: not ModelProviderFitState.Blocked
        } validation &&
        string.Equals(
            validation.RequestedProviderId,
            SelectedProviderId,
            StringComparison.OrdinalIgnoreCase) &&
        string.Equals(
            validation.ActualProviderId,
            SelectedProviderId,
            StringComparison.OrdinalIgnoreCase) &&
        validation.ModelLoadProbe is
        {
            // The probe must have initialized and run inference with no fallback, timeout,
            // cancellation or failure category. Its engine, model, artifact version and actual
            // provider are then compared with this result's own fields, ignoring case.
            InitializationSucceeded: true,
            InferenceSucceeded: true,
            CpuFallbackOccurred: false,
            TimedOut: false,
            Cancelled: false,
            FailureCategory: BackendValidationFailureCategory.None
        } probe &&
        string.Equals(probe.EngineId, EngineId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(probe.ModelId, ModelId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(
            probe.ModelArtifactVersion,
            ModelArtifactVersion,
            StringComparison.OrdinalIgnoreCase) &&
        string.Equals(
            probe.ActualProviderId,
            SelectedProviderId,
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Model-independent provider fit evidence: the ratio of a non-CPU provider's
/// average measured real-time factor to the CPU one for the same model
/// artifact and reference corpus. The evidence applies only to the recorded
/// engine, provider, and reference corpus.
/// </summary>
public sealed record ProviderFamilyQualification
{
    public const int CurrentEvidenceVersion = 1;

    /// <summary>
    /// Matches rejects any other version, so raising CurrentEvidenceVersion makes all stored
    /// evidence unusable.
    /// </summary>
    public int EvidenceVersion { get; init; } = CurrentEvidenceVersion;
    public required string EngineId { get; init; }
    public required string ProviderId { get; init; }
    public required string SourceModelId { get; init; }
    public required string SourceModelArtifactVersion { get; init; }
    public required string SourceModelArtifactSha256 { get; init; }
    public required string ReferenceCorpusId { get; init; }
    public required string ReferenceCorpusSha256 { get; init; }
    public required DateTimeOffset QualifiedAt { get; init; }
    public required double RelativeRealTimeFactorToCpu { get; init; }

    /// <summary>
    /// Returns null instead of throwing when the pair cannot support a comparison. Only a null
    /// argument throws.
    /// </summary>
    public static ProviderFamilyQualification? TryCreate(
        ProviderRankingEntry cpu,
        ProviderRankingEntry candidate)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        ArgumentNullException.ThrowIfNull(candidate);
        var candidateBenchmark = candidate.Benchmark;
        var cpuBenchmark = cpu.Benchmark;
        // The baseline must have requested "cpu" and the candidate must not have. Both must share
        // engine and fixture identity. The candidate's cache key must agree with its own model id
        // and version. Both averages must be positive, and the artifact digest must be well-formed
        // hex and equal on both sides.
        if (!cpu.Passed ||
            !candidate.Passed ||
            !string.Equals(cpuBenchmark.RequestedProviderId, "cpu", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidateBenchmark.RequestedProviderId, "cpu", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(candidateBenchmark.EngineId, cpuBenchmark.EngineId, StringComparison.OrdinalIgnoreCase) ||
            !ProviderBenchmarkRanker.HasMatchedFixtureIdentity(candidateBenchmark, cpuBenchmark) ||
            !string.Equals(
                candidateBenchmark.CacheKey.ModelId,
                candidateBenchmark.ModelId,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                candidateBenchmark.CacheKey.ModelArtifactVersion,
                candidateBenchmark.ModelArtifactVersion,
                StringComparison.OrdinalIgnoreCase) ||
            cpu.AverageMeasuredRealTimeFactor is not > 0 ||
            candidate.AverageMeasuredRealTimeFactor is not > 0 ||
            !IsSha256(candidateBenchmark.CacheKey.ModelArtifactSha256) ||
            !string.Equals(
                candidateBenchmark.CacheKey.ModelArtifactSha256,
                cpuBenchmark.CacheKey.ModelArtifactSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A candidate average of 0.2 against a CPU average of 0.8 gives 0.25.
        var relativeRealTimeFactor =
            candidate.AverageMeasuredRealTimeFactor.Value /
            cpu.AverageMeasuredRealTimeFactor.Value;
        // Both inputs are positive, but the quotient can still overflow to infinity or underflow
        // to zero. An example is a very large factor divided by a very small one.
        if (!double.IsFinite(relativeRealTimeFactor) || relativeRealTimeFactor <= 0)
        {
            return null;
        }

        // Every field comes from the candidate's benchmark, and QualifiedAt is the time it was
        // measured.
        return new()
        {
            EngineId = candidateBenchmark.EngineId,
            ProviderId = candidateBenchmark.RequestedProviderId,
            SourceModelId = candidateBenchmark.ModelId,
            SourceModelArtifactVersion = candidateBenchmark.ModelArtifactVersion,
            SourceModelArtifactSha256 = candidateBenchmark.CacheKey.ModelArtifactSha256,
            ReferenceCorpusId = candidateBenchmark.ReferenceCorpusId,
            ReferenceCorpusSha256 = candidateBenchmark.ReferenceCorpusSha256,
            QualifiedAt = candidateBenchmark.MeasuredAt,
            RelativeRealTimeFactorToCpu = relativeRealTimeFactor
        };
    }

    /// <summary>
    /// Only version, engine, provider and corpus digest are compared with the scope, since the
    /// scope holds no model identity. The source model fields and corpus id only need to be present
    /// and well-formed, so evidence from one model can cover another.
    /// </summary>
    public bool Matches(ProviderFamilyEvidenceScope scope) =>
        EvidenceVersion == CurrentEvidenceVersion &&
        string.Equals(EngineId, scope.EngineId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(ProviderId, scope.ProviderId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(
            ReferenceCorpusSha256,
            scope.ReferenceCorpusSha256,
            StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(ReferenceCorpusId) &&
        !string.IsNullOrWhiteSpace(SourceModelId) &&
        !string.IsNullOrWhiteSpace(SourceModelArtifactVersion) &&
        IsSha256(SourceModelArtifactSha256) &&
        double.IsFinite(RelativeRealTimeFactorToCpu) &&
        RelativeRealTimeFactorToCpu > 0;

    /// <summary>
    /// Accepts exactly 64 hex characters in either case. Null or any other length fails.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or
            >= 'a' and <= 'f' or
            >= 'A' and <= 'F');
}

/// <summary>
/// The model-independent environment scope within which a provider family
/// qualification may apply. Per-model identity, version, and digest are
/// cleared from the model's <see cref="ValidationCacheKey"/>.
/// </summary>
public sealed record ProviderFamilyEvidenceScope
{
    public required string EngineId { get; init; }
    public required string ProviderId { get; init; }
    public required string ReferenceCorpusSha256 { get; init; }
    public required ValidationCacheKey EnvironmentKey { get; init; }

    /// <summary>
    /// The with-expression copies the model's key and nulls only the three per-model fields, so
    /// every other environment field stays in EnvironmentKey.
    /// </summary>
    public static ProviderFamilyEvidenceScope FromModelKey(
        string engineId,
        string providerId,
        string corpusSha256,
        ValidationCacheKey modelKey) =>
        new()
        {
            EngineId = engineId,
            ProviderId = providerId,
            ReferenceCorpusSha256 = corpusSha256,
            EnvironmentKey = modelKey with
            {
                ModelId = null,
                ModelArtifactVersion = null,
                ModelArtifactSha256 = null
            }
        };
}
