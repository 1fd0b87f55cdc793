using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Result of a reviewed speech benchmark run together with its normalized transcripts.
/// </summary>
public sealed record ReviewedSpeechBenchmarkObservation(
    ProviderBenchmarkResult Result,
    IReadOnlyDictionary<string, string> NormalizedTranscripts);
