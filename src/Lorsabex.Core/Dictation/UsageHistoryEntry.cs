/*
 * Keeps one dictation's timing and word-count statistics without its transcript or app details.
 */
namespace Lorsabex.Core.Dictation;

public sealed record UsageHistoryEntry(
    string Id,
    DateTimeOffset Timestamp,
    double? SpeechDurationSeconds,
    double? TimeSavedSeconds,
    int? WordCount
);
