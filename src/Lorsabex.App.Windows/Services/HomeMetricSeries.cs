using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

/// <summary>One history row as the home trend series reads it.</summary>
public sealed record HistoryAnalytics(
    int WordCount,
    double SpeechDurationSeconds,
    int? CharacterCount,
    DateTime TimestampUtc);

/// <summary>Per-entry values behind the home seven-day trend lines.</summary>
public static class HomeMetricSeries
{
    private const double AverageCharactersPerWord = 5;

    /// <summary>Typing time at the app's typing baseline less the speaking time, never negative.</summary>
    public static double TimeSavedMinutes(HistoryAnalytics entry)
    {
        if (entry.SpeechDurationSeconds <= 0)
            return 0;
        var characters = entry.CharacterCount ?? entry.WordCount * AverageCharactersPerWord;
        var typingMinutes = characters / TimeSavedCalculator.AverageTypingCharactersPerMinute;
        return Math.Max(0, typingMinutes - entry.SpeechDurationSeconds / 60);
    }

    public static string FormatTimeSaved(TimeSpan saved) => TimeSavedFormatter.FormatSummary(saved.TotalSeconds);
}
