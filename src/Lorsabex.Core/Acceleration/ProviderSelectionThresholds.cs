namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Gates a non-CPU provider must pass before automatic selection; per-model rules may replace these
/// defaults only within <see cref="ProviderSelectionThresholdResolver.IsSafe"/>.
/// </summary>
public sealed record ProviderSelectionThresholds
{
    /// <summary>Required relative real-time-factor improvement over the CPU baseline (0.2 = 20% faster).</summary>
    public double MinimumSpeedupOverCpu { get; init; } = 0.2;

    /// <summary>Required relative improvement over a provider that is already supported.</summary>
    public double MinimumSpeedupOverSupportedProvider { get; init; } = 0.1;

    public double MinimumTranscriptParityScore { get; init; } = 0.98;

    public double MinimumTranscriptStabilityScore { get; init; } = 1;

    public double MaximumReferenceWordErrorRate { get; init; } = 0.1;

    public int MinimumMeasuredRuns { get; init; } = 3;

    public bool RequireWarmupSample { get; init; } = true;
}

/// <summary>One evaluated benchmark with the reasons it failed the selection gates.</summary>
public sealed record ProviderRankingEntry
{
    public required ProviderBenchmarkResult Benchmark { get; init; }

    public required bool Passed { get; init; }

    public double? AverageMeasuredRealTimeFactor { get; init; }

    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
}
