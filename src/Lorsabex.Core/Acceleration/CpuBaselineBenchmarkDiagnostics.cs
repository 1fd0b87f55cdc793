/*
 * Holds an immutable snapshot of a CPU baseline benchmark: a required state, reliability fields,
 * an overall measurement, and short, medium and continuous groups that repeat the same duration,
 * timing and real-time-factor fields. Values are set only through init accessors, so a record is
 * built once with an object initializer and changed by copying with "with". Nullable members stay
 * null when nothing was recorded.
 */
using System.Text.Json;

namespace Lorsabex.Core.Acceleration;

public sealed record CpuBaselineBenchmarkDiagnostics
{
    /// <summary>
    /// Required, so an object initializer that omits State fails to compile.
    /// </summary>
    public required string State { get; init; }
    /// <summary>
    /// Defaults to "unknown" rather than null when no reliability assessment is given.
    /// </summary>
    public string ReliabilityState { get; init; } = "unknown";
    public string? ReliabilityReason { get; init; }
    public string? SupportSummary { get; init; }
    /// <summary>
    /// Stays false unless an initializer sets it.
    /// </summary>
    public bool ProductionThresholdEligible { get; init; }
    public string? ModelId { get; init; }
    public DateTimeOffset? MeasuredAt { get; init; }
    public double? ProbeDurationSeconds { get; init; }
    public long? TotalMs { get; init; }
    public long? InitializationMs { get; init; }
    public long? ProcessingMs { get; init; }
    public double? RealTimeFactor { get; init; }
    /// <summary>
    /// Each prefixed group repeats the five overall measurement fields, and each group can be left
    /// null on its own.
    /// </summary>
    public double? ShortBenchmarkDurationSeconds { get; init; }
    public long? ShortBenchmarkTotalMs { get; init; }
    public long? ShortBenchmarkInitializationMs { get; init; }
    public long? ShortBenchmarkProcessingMs { get; init; }
    public double? ShortBenchmarkRealTimeFactor { get; init; }
    public double? MediumBenchmarkDurationSeconds { get; init; }
    public long? MediumBenchmarkTotalMs { get; init; }
    public long? MediumBenchmarkInitializationMs { get; init; }
    public long? MediumBenchmarkProcessingMs { get; init; }
    public double? MediumBenchmarkRealTimeFactor { get; init; }
    public double? ContinuousBenchmarkDurationSeconds { get; init; }
    public long? ContinuousBenchmarkTotalMs { get; init; }
    public long? ContinuousBenchmarkInitializationMs { get; init; }
    public long? ContinuousBenchmarkProcessingMs { get; init; }
    public double? ContinuousBenchmarkRealTimeFactor { get; init; }
    public string? ErrorMessage { get; init; }
}
