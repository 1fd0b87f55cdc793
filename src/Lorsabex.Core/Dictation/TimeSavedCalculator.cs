/*
 * Estimates time saved by dictation as the time needed to type the transcript at 190 characters
 * per minute, minus the speaking time, floored at zero. Example: 380 characters take 120 seconds
 * to type, so 45 seconds of speech gives 75 seconds saved.
 */
namespace Lorsabex.Core.Dictation;

public static class TimeSavedCalculator
{
    public const double AverageTypingCharactersPerMinute = 190;

    public static bool IsEligible(string? transcript, double speechDurationSeconds) =>
        !string.IsNullOrWhiteSpace(transcript) && speechDurationSeconds > 0;

    /// <summary>
    /// Counts UTF-16 code units, spaces and punctuation included; null counts as 0.
    /// </summary>
    public static int CountCharacters(string? transcript) => transcript?.Length ?? 0;

    public static double CalculateDisplayedTimeSavedSeconds(string? transcript, double speechDurationSeconds)
    {
        if (!IsEligible(transcript, speechDurationSeconds))
            return 0;

        var typingSeconds = CountCharacters(transcript) / AverageTypingCharactersPerMinute * 60;
        return Math.Max(0, typingSeconds - speechDurationSeconds);
    }
}
