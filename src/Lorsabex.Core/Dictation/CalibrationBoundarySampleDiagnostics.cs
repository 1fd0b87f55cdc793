namespace Lorsabex.Core.Dictation;

/// <summary>Result diagnostics for one corpus sample's baseline-plus-profile observation set.</summary>
/// <param name="AdditionalDistinctTranscriptCount">The number of non-empty unique transcripts beyond
/// the baseline. A value of zero is the conservative "no discovery" signal for this sample.</param>
/// <param name="DiscoveryLiftFactor">
/// <c>distinct_transcript_count / distinct_transcript_count_on_plain_audio</c>. When the plain
/// audio set is empty (for example, a complete baseline cancellation or ASR failure), this is
/// <c>null</c> rather than infinity or NaN; <c>AdditionalDistinctTranscriptCount</c> carries the
/// useful non-divide-by-zero discovery signal in that empty-baseline case.
/// </param>
public sealed record CalibrationBoundarySampleDiagnostics(
    int ConfiguredProfileCount,
    int AttemptedProfileCount,
    int SuccessfulProfileCount,
    int FailedProfileCount,
    int CancelledProfileCount,
    int NonBlankTranscriptCount,
    int DistinctTranscriptCount,
    bool BaselineProducedTranscript,
    int? AdditionalDistinctTranscriptCount,
    double? DiscoveryLiftFactor,
    TimeSpan TotalAsrDuration,
    TimeSpan TotalProcessingDuration);

/// <summary>Per-profile throughput and failure evidence for one corpus sample.</summary>
public sealed record CalibrationBoundaryProfileDiagnostics(
    string ProfileId,
    int AttemptedCount,
    int SuccessfulCount,
    int FailedCount,
    int CancelledCount,
    int NonBlankTranscriptCount,
    TimeSpan TotalAsrDuration);
