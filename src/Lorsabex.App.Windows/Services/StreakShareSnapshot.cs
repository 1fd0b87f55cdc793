/*
 * Builds an immutable share card for a streak from either a daily streak summary or a workday
 * streak snapshot. Both factories return null when no streak of at least one day exists, pick the
 * current streak if it is running and otherwise the longest one, then map that length to a tier
 * and name. They also compute this month's active-day count, total reclaimed minutes and a
 * seven-day strip ending today.
 */
using System.Globalization;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

internal sealed record StreakShareSnapshot(
    string TierId,
    string TierName,
    int StreakDays,
    bool IsCurrentStreak,
    int QualifiedDaysThisMonth,
    string MonthLabel,
    double? ReclaimedMinutesThisMonth,
    IReadOnlyList<bool> RecentQualifiedDays,
    DateOnly AsOf,
    bool IsWorkday = false)
{
    /// <summary>
    /// Singular only for exactly one: "1 active day", "3 active days".
    /// </summary>
    public string QualifiedDaysTitle =>
        $"{QualifiedDaysThisMonth} active {(QualifiedDaysThisMonth == 1 ? "day" : "days")}";

    public static StreakShareSnapshot? FromSummary(DailyStreakSummary? summary)
    {
        if (summary is null || summary.LongestVerifiedRetainedStreak < 1)
        {
            return null;
        }

        var daysStreak = summary.CurrentCalendarDayStreak ?? 0;
        var isCurrent = daysStreak > 0;
        var days = isCurrent ? daysStreak : summary.LongestVerifiedRetainedStreak;
        // Last takes the highest tier whose threshold is at or below the streak length and throws
        // if no tier qualifies.
        var tier = DailyStreakSummary.Tiers.Last(item => item.Days <= days);
        // Any id outside the five listed names falls through to "Eternal Flame".
        var tierName = tier.Id switch
        {
            "spark" => "Spark",
            "flame" => "Flame",
            "blaze" => "Blaze",
            "inferno" => "Inferno",
            "phoenix" => "Phoenix",
            _ => "Eternal Flame"
        };
        // Keeps only recorded days in Today's month and year up to Today itself.
        var month = summary.RecordedDays
            .Where(day => day.LocalDate.Year == summary.Today.Year && day.LocalDate.Month == summary.Today.Month &&
                          day.LocalDate <= summary.Today)
            .ToArray();
        // Days with no estimate are skipped; if none in the month have one, the minutes stay null
        // instead of 0.
        var reclaimedDays = month
            .Where(day => day.EstimatedReclaimedSeconds.HasValue)
            .ToArray();
        var qualified = month.Count(day => day.Qualification == DailyStreakQualification.Qualified);
        // ToDictionary throws if two recorded days share a LocalDate.
        var byDate = summary.RecordedDays.ToDictionary(day => day.LocalDate);
        // Index 0 is six days before Today and index 6 is Today; a date with no record counts as
        // not qualified.
        var recent = Enumerable.Range(0, 7)
            .Select(index => summary.Today.AddDays(index - 6))
            .Select(date => byDate.TryGetValue(date, out var day) && day.Qualification == DailyStreakQualification.Qualified)
            .ToArray();
        return new StreakShareSnapshot(
            tier.Id,
            tierName,
            days,
            isCurrent,
            qualified,
            summary.Today.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
            reclaimedDays.Length == 0
                ? null
                : reclaimedDays.Sum(day => day.EstimatedReclaimedSeconds!.Value) / 60d,
            recent,
            summary.Today);
    }

    public static StreakShareSnapshot? FromWorkday(WorkdayStreakSnapshot snapshot)
    {
        if (snapshot is null || snapshot.Workday.LongestActiveDays < 1)
        {
            return null;
        }
        var activity = snapshot.Activity;
        var workday = snapshot.Workday;
        var isCurrent = workday.CurrentActiveDays > 0;
        var days = isCurrent ? workday.CurrentActiveDays : workday.LongestActiveDays;
        var tier = DailyStreakSummary.Tiers.Last(item => item.Days <= days);
        var tierName = tier.Id switch
        {
            "spark" => "Spark",
            "flame" => "Flame",
            "blaze" => "Blaze",
            "inferno" => "Inferno",
            "phoenix" => "Phoenix",
            _ => "Eternal Flame"
        };
        var month = activity.RecordedDays
            .Where(day => day.LocalDate.Year == activity.Today.Year &&
                          day.LocalDate.Month == activity.Today.Month &&
                          day.LocalDate <= activity.Today)
            .ToArray();
        var reclaimedDays = month.Where(day => day.EstimatedReclaimedSeconds.HasValue).ToArray();
        // With no tracked workday days, Today becomes the cutoff, so all earlier qualified
        // weekdays are used.
        var firstTracked = workday.Days.Count == 0 ? activity.Today : workday.Days.Min(day => day.LocalDate);
        // Tracked Active days plus qualified Monday–Friday records from before tracking began; the
        // set removes duplicates.
        var active = workday.Days.Where(day => day.Status == WorkdayStreakDayStatus.Active)
            .Select(day => day.LocalDate)
            .Concat(activity.RecordedDays
                .Where(day => day.LocalDate < firstTracked &&
                              day.LocalDate.DayOfWeek >= DayOfWeek.Monday &&
                              day.LocalDate.DayOfWeek <= DayOfWeek.Friday &&
                              day.Qualification == DailyStreakQualification.Qualified)
                .Select(day => day.LocalDate))
            .ToHashSet();
        var recent = Enumerable.Range(0, 7)
            .Select(index => activity.Today.AddDays(index - 6))
            .Select(active.Contains)
            .ToArray();
        return new StreakShareSnapshot(
            tier.Id,
            tierName,
            days,
            isCurrent,
            active.Count(date => date.Year == activity.Today.Year && date.Month == activity.Today.Month),
            activity.Today.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
            reclaimedDays.Length == 0
                ? null
                : reclaimedDays.Sum(day => day.EstimatedReclaimedSeconds!.Value) / 60d,
            recent,
            activity.Today,
            true);
    }
}
