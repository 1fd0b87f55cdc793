/*
 * Holds one dictation result as an immutable record: the transcript, source app, engine and model,
 * plus optional speech statistics.
 */
namespace Lorsabex.Core.Dictation;

public record HistoryEntry(
    string Id,
    DateTimeOffset Timestamp,
    string Transcript,
    string AppContext,
    string EngineId,
    string ModelName,
    double? SpeechDurationSeconds = null,
    double? TimeSavedSeconds = null,
    int? WordCount = null,
    IReadOnlyList<TranscriptTextRange>? DictionaryAppliedRanges = null
);
