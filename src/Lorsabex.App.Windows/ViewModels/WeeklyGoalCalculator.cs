/*
 * Recommends a weekly word goal by averaging word totals of up to three past weeks, adding ten
 * percent, rounding up to a hundred and bounding the result. Weeks before the first counted entry,
 * or holding an entry without a count, are skipped. If no usable weeks remain, the starter goal is
 * returned. The projection reruns this calculation one week later.
 */
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.ViewModels;

internal sealed record WeeklyGoalRecommendation(int Words, int BaselineWeekCount);

internal static class WeeklyGoalCalculator
{
    internal const int StarterGoal = 500;
    internal const int MaximumAutomaticGoal = 25_000;

    private const int BaselineWeekLimit = 3;
    private const double StretchFactor = 1.10d;
    private const int RoundingIncrement = 100;

    internal static WeeklyGoalRecommendation Calculate(
        IReadOnlyList<UsageHistoryEntry> entries,
        DateTimeOffset now,
        DayOfWeek firstDayOfWeek)
    {
        var localNow = now.ToLocalTime();
        var currentWeekStart = StartOfWeek(localNow.Date, firstDayOfWeek);
        // Entries later than now are dropped, so future-dated entries never count.
        var localEntries = entries
            .Select(entry => new LocalUsageEntry(entry, entry.Timestamp.ToLocalTime().DateTime))
            .Where(item => item.LocalTimestamp <= localNow.DateTime)
            .ToArray();
        var earliestKnownWord = localEntries
            .Where(item => item.Entry.WordCount is not null)
            .OrderBy(item => item.LocalTimestamp)
            .FirstOrDefault();

        if (earliestKnownWord is null)
        {
            return new WeeklyGoalRecommendation(StarterGoal, 0);
        }

        var firstUsageWeekStart = StartOfWeek(earliestKnownWord.LocalTimestamp.Date, firstDayOfWeek);
        var eligibleWeeks = new List<int>(BaselineWeekLimit);
        // Offsets 3 to 1 are the three weeks before the current one, so the partial current week
        // is never used.
        for (var weekOffset = BaselineWeekLimit; weekOffset >= 1; weekOffset--)
        {
            var weekStart = currentWeekStart.AddDays(-7 * weekOffset);
            if (weekStart < firstUsageWeekStart)
            {
                continue;
            }

            var week = localEntries
                .Where(item => item.LocalTimestamp >= weekStart && item.LocalTimestamp < weekStart.AddDays(7))
                .ToArray();
            // One entry with an unknown count excludes the whole week, so its total is not
            // understated.
            if (week.Any(item => item.Entry.WordCount is null))
            {
                continue;
            }

            eligibleWeeks.Add(week.Sum(item => item.Entry.WordCount ?? 0));
        }

        if (eligibleWeeks.Count == 0 || eligibleWeeks.Average() <= 0)
        {
            return new WeeklyGoalRecommendation(StarterGoal, eligibleWeeks.Count);
        }

        var rawGoal = eligibleWeeks.Average() * StretchFactor;
        // Example: weekly totals of 1,000, 1,200 and 1,400 average 1,200; multiplied by 1.10 this
        // gives 1,320, which rounds up to 1,400.
        var roundedGoal = Math.Ceiling(rawGoal / RoundingIncrement) * RoundingIncrement;
        var boundedGoal = Math.Clamp((int)roundedGoal, StarterGoal, MaximumAutomaticGoal);
        return new WeeklyGoalRecommendation(boundedGoal, eligibleWeeks.Count);
    }

    internal static WeeklyGoalRecommendation CalculateNextWeekProjection(
        IReadOnlyList<UsageHistoryEntry> entries,
        DateTimeOffset now,
        DayOfWeek firstDayOfWeek)
    {
        return Calculate(entries, now.AddDays(7), firstDayOfWeek);
    }

    private static DateTime StartOfWeek(DateTime date, DayOfWeek firstDayOfWeek)
    {
        // Example: Wednesday (3) with Monday (1) as the first day gives (3 - 1 + 7) % 7 = 2.
        // Adding 7 keeps the result non-negative.
        var distanceFromStart = ((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
        return date.AddDays(-distanceFromStart);
    }

    private sealed record LocalUsageEntry(UsageHistoryEntry Entry, DateTime LocalTimestamp);
}
