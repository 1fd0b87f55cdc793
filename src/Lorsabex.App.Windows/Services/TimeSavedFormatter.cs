/*
 * Turns seconds into display text: a total as hours and minutes, or one entry as minutes and
 * seconds, each after Clamp rounds to whole seconds and raises negatives to zero.
 */
namespace Lorsabex.App.Windows.Services;

public static class TimeSavedFormatter
{
    public static string FormatSummary(double totalSeconds)
    {
        var seconds = Clamp(totalSeconds);
        // Rounding happens first, so 59.4 gives "0 min" but 59.5 becomes 60 and gives "1 min".
        if (seconds < 60)
        {
            return "0 min";
        }

        var duration = TimeSpan.FromSeconds(seconds);
        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours} hr {duration.Minutes} min";
        }

        return $"{duration.Minutes} min";
    }

    public static string FormatPerEntry(double? savedSeconds)
    {
        var seconds = Clamp(savedSeconds ?? 0);
        if (seconds <= 0)
        {
            return "No time saved";
        }

        var duration = TimeSpan.FromSeconds(seconds);
        if (duration.TotalMinutes >= 1)
        {
            // Minutes are truncated and not split into hours, so 3725 gives "Saved 62 min 05 sec".
            return $"Saved {(int)duration.TotalMinutes} min {duration.Seconds:00} sec";
        }

        return $"Saved {duration.Seconds} sec";
    }

    private static int Clamp(double seconds)
        => Math.Max(0, (int)Math.Round(seconds, MidpointRounding.AwayFromZero));
}
