/*
 * Immutable record for one benchmark run: required members must be set in the object initializer,
 * while nullable members may stay null.
 */
using System.Collections.Frozen;

namespace Lorsabex.Core.Acceleration;

public sealed record ProviderBenchmarkSample
{
    public required string SampleClass { get; init; }
    public required bool IsWarmup { get; init; }
    public required int RunNumber { get; init; }
    public required double AudioDurationSeconds { get; init; }
    public required long InitializationMs { get; init; }
    public long? FirstResultMs { get; init; }
    public long? FirstPartialMs { get; init; }
    /// <summary>
    /// Neither required nor nullable, so it is zero unless set.
    /// </summary>
    public int PartialResultCount { get; init; }
    public long? PartialCadenceMs { get; init; }
    public long? FinalizationMs { get; init; }
    public long? StopToPasteMs { get; init; }
    public required long ProcessingMs { get; init; }
    public required long TotalMs { get; init; }
    /// <summary>
    /// Stored exactly as given; the record does not derive it from ProcessingMs or
    /// AudioDurationSeconds.
    /// </summary>
    public required double RealTimeFactor { get; init; }
    public long? PeakProcessWorkingSetBytes { get; init; }
    public long? AvailableMemoryDeltaBytes { get; init; }
}
