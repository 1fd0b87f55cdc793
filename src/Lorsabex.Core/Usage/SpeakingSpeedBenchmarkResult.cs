namespace Lorsabex.Core.Usage;

/// <summary>
/// Opt-in criteria for placing a speaking speed against a benchmark.
/// </summary>
/// <param name="MinimumWordsPerRecording">
/// The minimum displayed-word count for an individual recording.
/// </param>
/// <param name="MinimumActiveSpeechSecondsPerRecording">
/// The minimum active-speech duration, in seconds, for an individual
/// recording.
/// </param>
/// <param name="MinimumEligibleRecordings">
/// The minimum number of eligible recordings required before an estimate is
/// shown.
/// </param>
/// <param name="MinimumTotalWords">
/// The minimum aggregate displayed-word count across eligible recordings.
/// </param>
/// <param name="MinimumTotalActiveSpeechSeconds">
/// The minimum aggregate active-speech duration, in seconds, across eligible
/// recordings.
/// </param>
public sealed record SpeakingSpeedEligibilityPolicy(
    int MinimumWordsPerRecording,
    double MinimumActiveSpeechSecondsPerRecording,
    int MinimumEligibleRecordings,
    int MinimumTotalWords,
    double MinimumTotalActiveSpeechSeconds)
{
    /// <summary>
    /// The default eligibility policy for speaking-speed estimates.
    /// </summary>
    public static SpeakingSpeedEligibilityPolicy Default { get; } = new(
        MinimumWordsPerRecording: 10,
        MinimumActiveSpeechSecondsPerRecording: 5,
        MinimumEligibleRecordings: 1,
        MinimumTotalWords: 300,
        MinimumTotalActiveSpeechSeconds: 120);
}

/// <summary>
/// The result of placing local speaking speed against a versioned benchmark.
/// </summary>
/// <param name="HasEnoughData">
/// Whether the opt-in criteria were satisfied and an estimate is available.
/// </param>
/// <param name="WordsPerMinute">
/// The eligible speaking speed in words per minute, or <see langword="null"/>
/// when no estimate is available.
/// </param>
/// <param name="EstimatedPercentile">
/// The estimated benchmark percentile, or <see langword="null"/> when no
/// estimate is available.
/// </param>
/// <param name="PaceLabel">
/// The descriptive pace label, or <see langword="null"/> when no estimate is
/// available.
/// </param>
/// <param name="EligibleRecordingCount">
/// The number of recordings that matched the opt-in criteria.
/// </param>
/// <param name="EligibleWordCount">
/// The aggregate displayed-word count across eligible recordings.
/// </param>
/// <param name="EligibleActiveSpeechSeconds">
/// The aggregate active-speech duration, in seconds, across eligible
/// recordings.
/// </param>
/// <param name="ModelVersion">
/// The benchmark model version used to derive this result.
/// </param>
public sealed record SpeakingSpeedBenchmarkResult(
    bool HasEnoughData,
    int? WordsPerMinute,
    int? EstimatedPercentile,
    string? PaceLabel,
    int EligibleRecordingCount,
    long EligibleWordCount,
    double EligibleActiveSpeechSeconds,
    string ModelVersion);
