namespace Lorsabex.Core.Acceleration;

/// <summary>Identity a model load probe must carry to count as evidence for the model being evaluated.</summary>
public sealed record ModelLoadProbeExpectation
{
    public required string EngineId { get; init; }

    public required string ModelId { get; init; }

    public required string ModelArtifactVersion { get; init; }

    public string? ModelArtifactSha256 { get; init; }

    public required string RequestedProviderId { get; init; }
}

public sealed record ModelProviderFitResult
{
    public required ModelProviderFitState State { get; init; }

    public required string Reason { get; init; }

    public long RecommendedMemoryBytes { get; init; }

    public long ConservativeBudgetBytes { get; init; }

    public bool RequiresMeasuredProbe { get; init; }
}

/// <summary>
/// Decides whether a model fits a provider: a matching bounded load/inference probe decides first;
/// otherwise the model's recommended memory is compared with the conservative memory budget.
/// </summary>
public static class ModelProviderFitEvaluator
{
    public static ModelProviderFitResult Evaluate(
        long recommendedMemoryBytes,
        GpuMemoryBudget budget,
        ModelLoadProbeResult? probe,
        ModelLoadProbeExpectation? expectation = null)
    {
        ArgumentNullException.ThrowIfNull(budget);
        var recommended = Math.Max(0, recommendedMemoryBytes);
        var conservative = budget.ConservativeReservableBytes;
        ModelProviderFitResult Result(ModelProviderFitState state, string reason, bool requiresProbe = false) => new()
        {
            State = state,
            Reason = reason,
            RecommendedMemoryBytes = recommended,
            ConservativeBudgetBytes = conservative,
            RequiresMeasuredProbe = requiresProbe
        };

        if (probe is not null && Matches(probe, expectation))
        {
            return probe.InitializationSucceeded && probe.InferenceSucceeded
                && !probe.CpuFallbackOccurred && !probe.TimedOut && !probe.Cancelled
                ? Result(ModelProviderFitState.Supported, "The bounded model load and inference probe succeeded.")
                : Result(ModelProviderFitState.Blocked, "The bounded model load and inference probe failed.");
        }

        if (recommended == 0)
            return Result(ModelProviderFitState.Supported, "The model declares no provider memory requirement.");

        if (recommended > conservative)
            return Result(ModelProviderFitState.Blocked, "The model's recommended memory exceeds the conservative budget.");

        return budget.RequiresMeasuredProbe
            ? Result(ModelProviderFitState.SupportedWithWarning, "The memory budget is uncertain; a measured probe is required.", requiresProbe: true)
            : Result(ModelProviderFitState.Supported, "The model fits within the conservative budget.");
    }

    private static bool Matches(ModelLoadProbeResult probe, ModelLoadProbeExpectation? expectation) =>
        expectation is null
        || (string.Equals(probe.EngineId, expectation.EngineId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(probe.ModelId, expectation.ModelId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(probe.ModelArtifactVersion, expectation.ModelArtifactVersion, StringComparison.OrdinalIgnoreCase)
            && string.Equals(probe.RequestedProviderId, expectation.RequestedProviderId, StringComparison.OrdinalIgnoreCase)
            && (expectation.ModelArtifactSha256 is null
                || probe.CacheKey?.ModelArtifactSha256 is null
                || string.Equals(probe.CacheKey.ModelArtifactSha256, expectation.ModelArtifactSha256, StringComparison.OrdinalIgnoreCase)));
}
