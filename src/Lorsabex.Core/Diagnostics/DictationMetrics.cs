using Lorsabex.Core.Destinations;
using Lorsabex.Core.Output;

namespace Lorsabex.Core.Diagnostics;

/// <summary>
/// Local diagnostics snapshot for one dictation operation.
/// Populated locally; used for performance metrics and troubleshooting without
/// uploading audio or transcript text.
/// </summary>
public sealed class DictationMetrics
{
    // Timing
    public DateTimeOffset SessionStartTs { get; set; }
    /// <summary>
    /// TtftMs and FirstPartialLatencyMs are measured from SessionStartTs to this value and stay
    /// null until it is set.
    /// </summary>
    public DateTimeOffset? FirstPartialTs { get; set; }
    public DateTimeOffset? FirstInRecordingPartialTs { get; set; }
    // Includes the initial single-space streaming context prompt; not a count of user-perceived words.
    public int PartialCount { get; set; }
    public int PartialsBeforeStopCount { get; set; }
    public DateTimeOffset? StopPressedTs { get; set; }
    public DateTimeOffset? PreWarmStartTs { get; set; }
    public DateTimeOffset? PreWarmEndTs { get; set; }
    public DateTimeOffset? FinalizeStartTs { get; set; }
    public DateTimeOffset? FinalizeTs { get; set; }
    public DateTimeOffset? InsertStartTs { get; set; }
    public DateTimeOffset? InsertEndTs { get; set; }
    public bool? InsertSucceeded { get; set; }
    public OutputTransport? DeliveryTransport { get; set; }
    public OutputDeliveryOutcome? DeliveryOutcome { get; set; }
    public OutputDeliveryReason? DeliveryReason { get; set; }
    public bool? DeliveryAttempted { get; set; }
    public bool? ClipboardWriteSucceeded { get; set; }
    public bool? InputMayHaveBeenDispatched { get; set; }
    public double? DestinationInitialObservationDurationMs { get; set; }
    public double? DestinationFinalObservationDurationMs { get; set; }
    public DestinationObservationAttemptOutcome? DestinationInitialObservationOutcome { get; set; }
    public DestinationObservationAttemptOutcome? DestinationFinalObservationOutcome { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessageSanitized { get; set; }

    // Engine
    /// <summary>True only when the recognizer qualifies for true streaming dictation.</summary>
    public bool? SupportsStreaming { get; set; }

    /// <summary>
    /// A null SupportsStreaming means engine capability was never recorded, so the mode reads
    /// "unknown" rather than defaulting to either mode.
    /// </summary>
    public string EngineMode => SupportsStreaming switch
    {
        true => "streaming",
        false => "full-pass",
        _ => "unknown"
    };
    public string EngineName { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;

    // Runtime acceleration evidence (no hardware serials or persistent device IDs)
    public string? BackendId { get; set; }
    public string? AccelerationPreference { get; set; }
    public bool? AccelerationAnalysisPending { get; set; }

    // Result
    public string Outcome { get; set; } = "unknown"; // "success" | "no-speech" | "error" | "cancelled"
    public int TranscriptCharacterCount { get; set; }
    public int TranscriptWordCount { get; set; }
    /// <summary>
    /// Starts at 1 so a single decode counts without any increment.
    /// </summary>
    public int DecodeAttemptCount { get; set; } = 1;

    // Correlation and savings
    public string DictationSessionId { get; set; } = string.Empty;
    public double TimeSavedSeconds { get; set; }

    // Derived properties
    public double? TtftMs =>
        FirstPartialTs.HasValue
            ? (FirstPartialTs.Value - SessionStartTs).TotalMilliseconds
            : null;

    /// <summary>
    /// Backward-compatible diagnostics alias. In streaming DOUBLE-FIRST-COMMIT mode this is
    /// rapid-timeout partial speed, not speech-onset-to-text. Prefer
    /// <see cref="FirstInRecordingPartialLatencyMs"/> for first trustworthy speech-onset result.
    /// </summary>
    public double? FirstPartialLatencyMs => TtftMs;

    /// <summary>
    /// Measured from SessionStartTs, the same origin as TtftMs, so the two latencies can be
    /// compared directly.
    /// </summary>
    public double? FirstInRecordingPartialLatencyMs =>
        FirstInRecordingPartialTs.HasValue
            ? (FirstInRecordingPartialTs.Value - SessionStartTs).TotalMilliseconds
            : null;

    /// <summary>
    /// Null unless both timestamps are set. For example, a finalize start at 1.200 s and final text
    /// at 1.450 s gives 250 ms.
    /// </summary>
    public double? FinalizeStartToFinalTextMs =>
        FinalizeStartTs.HasValue && FinalizeTs.HasValue
            ? (FinalizeTs.Value - FinalizeStartTs.Value).TotalMilliseconds
            : null;

    /// <summary>Backward-compatible alias for finalization duration.</summary>
    public double? TimeToFinalTextMs => FinalizeStartToFinalTextMs;

    /// <summary>
    /// This spans both finalization and delivery, from the stop press to the end of the insert
    /// attempt. It is recorded whether or not the insert succeeded.
    /// </summary>
    public double? StopToPasteMs =>
        StopPressedTs.HasValue && InsertEndTs.HasValue
            ? (InsertEndTs.Value - StopPressedTs.Value).TotalMilliseconds
            : null;

    /// <summary>Time spent attempting final text delivery after finalization, including blocking clipboard/input work.</summary>
    public double? DeliveryAttemptDurationMs =>
        InsertStartTs.HasValue && InsertEndTs.HasValue
            ? (InsertEndTs.Value - InsertStartTs.Value).TotalMilliseconds
            : null;

    /// <summary>
    /// None of the derived durations are clamped, so timestamps set out of order yield negative
    /// values instead of null.
    /// </summary>
    public double? PreWarmDurationMs =>
        PreWarmStartTs.HasValue && PreWarmEndTs.HasValue
            ? (PreWarmEndTs.Value - PreWarmStartTs.Value).TotalMilliseconds
            : null;

    /// <summary>
    /// Time from the end of pre-warm to final text. It is not clamped, so it goes negative when
    /// pre-warm finishes after finalization. For example, pre-warm ending at 2.0 s and final text
    /// at 2.3 s gives 300.
    /// </summary>
    public double? PreWarmOverlapMs =>
        PreWarmEndTs.HasValue && FinalizeTs.HasValue
            ? (FinalizeTs.Value - PreWarmEndTs.Value).TotalMilliseconds
            : null;

    // Partial cadence (ms between consecutive partial arrivals)
    public double? PartialCadenceMsP50 { get; set; }
    public double? PartialCadenceMsP95 { get; set; }

    // Audio performance. AudioDurationSeconds is retained for compatibility and means processed-audio duration.
    public double AudioDurationSeconds { get; set; }
    public double? OriginalAudioDurationSeconds { get; set; }
    public double? ProcessedAudioDurationSeconds { get; set; }
    public double? TrimmedAudioDurationSeconds { get; set; }

    // ASR timing (ms) — decode-time fields are populated at commit/safety boundaries;
    // processor setup and cumulative decode totals are populated when providers supply them.
    public double? AsrProcessingDurationMs { get; set; }
    public double? AsrProcessorSetupDurationMs { get; set; }
    public double? AsrPreprocessDurationMs { get; set; }
    public double? AsrInferenceDurationMs { get; set; }
    public double? AsrPostprocessDurationMs { get; set; }
    public double? ProcessedAudioRealTimeFactor { get; set; }
    public string? PerformanceNote { get; set; }
    public bool RepetitionRecoveryAttempted { get; set; }
    public bool RepetitionRecoveryApplied { get; set; }

    // System performance samples (bounded local diagnostics snapshot)
    public int? ConfiguredInferenceThreads { get; set; }
    public double? ProcessCpuMs { get; set; }
    public double? NormalizedProcessCpuPercent { get; set; }
    public long? WorkingSetDeltaBytes { get; set; }
}
/// <summary>
/// Aggregate health counts over retained diagnostics, built alongside the per-dictation metrics
/// above.
/// </summary>
public sealed record DiagnosticsHealthSnapshot(
    int RetainedEventCount,
    int IncidentCount,
    int CorrelatedIncidentCount,
    int IncompleteIncidentCount,
    int RedactionFailureCount,
    int ScrubbedEventCount,
    IReadOnlyDictionary<string, int> CorrelationGaps,
    IReadOnlyDictionary<string, int> RedactionFailureCategories,
    IReadOnlyList<DiagnosticsOutcomeRate> OutcomeRates
)
{
    /// <summary>
    /// Null when there are no incidents, which avoids a divide by zero. For example, 3 correlated
    /// out of 4 incidents gives 0.75.
    /// </summary>
    public double? IncidentCorrelationRate =>
        IncidentCount == 0 ? null : (double)CorrelatedIncidentCount / IncidentCount;
}
