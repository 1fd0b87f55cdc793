namespace Lorsabex.Core.Usage;

/// <summary>
/// Represents a single dictation session with its metrics and lifecycle state.
/// </summary>
public sealed record UsageSessionRecord(
    string SessionId,
    DateTimeOffset RecordingStartedAtUtc,
    string TimeZoneIdAtStart,
    UsageLifecycleState LifecycleState,
    UsageSessionOutcome? Outcome,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? RecordingStoppedAtUtc = null,
    DateTimeOffset? CompletedAtUtc = null,
    UsageFailureCategory? FailureCategory = null,
    bool? InsertSucceeded = null,
    double? CapturedAudioDurationSeconds = null,
    double? ActiveSpeechDurationSeconds = null,
    double? ProcessedAudioDurationSeconds = null,
    int? WordCount = null,
    int? CharacterCount = null,
    double? TypingBaselineCharactersPerMinute = null,
    double? TimeSavedSeconds = null,
    double? StopToFinalTextMs = null,
    double? StopToInsertMs = null,
    double? AsrProcessingDurationMs = null,
    double? ProcessedAudioRealTimeFactor = null,
    string? EngineId = null,
    string? ModelId = null,
    string? BackendId = null,
    string? EffectiveLanguageCode = null,
    string? AppVersion = null,
    UsageRecordPrecision Precision = UsageRecordPrecision.Exact,
    string? TargetApplicationId = null);
