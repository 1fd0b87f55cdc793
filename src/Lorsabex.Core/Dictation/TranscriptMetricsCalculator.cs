/*
 * Computes the word count and the rounded words-per-minute rate for a transcript.
 */
namespace Lorsabex.Core.Dictation;

public static class TranscriptMetricsCalculator
{
    /// <summary>
    /// A null separator array makes Split break on any whitespace.
    /// </summary>
    public static int CountWords(string? transcript) =>
        string.IsNullOrWhiteSpace(transcript)
            ? 0
            : transcript.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Returns null for non-positive counts and for missing or sub-second durations. Example: 50
    /// words in 40 seconds gives 75.
    /// </summary>
    public static int? CalculateWordsPerMinute(int wordCount, double? speechDurationSeconds) =>
        wordCount <= 0 || speechDurationSeconds is null or < 1.0
            ? null
            : (int)Math.Round(wordCount / speechDurationSeconds.Value * 60.0);
}
