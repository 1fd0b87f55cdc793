namespace Lorsabex.Core.Usage;

/// <summary>
/// Terminal local metrics available when a session is persisted.
/// Identifier, timestamp and outcome are mandatory.
/// Every measurement is independently optional because the safety table
/// permits unknown/unavailable values and terminal persistence must not be
/// blocked by a lower-priority metric.
/// </summary>
public sealed record UsageSessionCompletion(
    string SessionId,
    DateTimeOffset CompletedAtUtc,
    UsageSessionOutcome Outcome,
    UsageFailureCategory? FailureCategory,
    bool? InsertSucceeded,
    double? ProcessedAudioDurationSeconds,
    int? WordCount,
    int? CharacterCount,
    double? TypingBaselineCharactersPerMinute,
    double? TimeSavedSeconds,
    double? StopToFinalTextMs,
    double? StopToInsertMs,
    double? AsrProcessingDurationMs,
    double? ProcessedAudioRealTimeFactor,
    string? TargetApplicationId = null);
