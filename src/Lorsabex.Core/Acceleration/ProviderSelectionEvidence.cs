/*
 * Immutable record pairing a provider's validation result with an optional benchmark. It also
 * records whether automatic selection may pick the provider, along with the reasons listed.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record ProviderSelectionEvidence
{
    public required string EngineId { get; init; }

    public required string ModelId { get; init; }

    public required string ProviderId { get; init; }

    public required ProviderValidationResult Validation { get; init; }

    public ProviderBenchmarkResult? Benchmark { get; init; }

    public required bool AutomaticSelectionEligible { get; init; }

    public required IReadOnlyList<string> Reasons { get; init; }
}
