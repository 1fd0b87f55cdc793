/*
 * Builds a streak seed by replaying qualified days before today, counting eligible weekdays only.
 * Ineligible days neither extend nor break a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorsabex.Core.Usage;

public static class WorkdayStreakMigration
{
    public static WorkdayStreakSeed CreateSeed(DailyStreakSummary activity, DateOnly today, IReadOnlySet<DayOfWeek> eligibleWeekdays)
    {
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(eligibleWeekdays);
        var activeDays = activity.RecordedDays
            .Where(day => day.LocalDate < today && eligibleWeekdays.Contains(day.LocalDate.DayOfWeek) && day.Qualification == DailyStreakQualification.Qualified)
            .Select(day => day.LocalDate)
            .ToHashSet();
        // With no qualifying days, starting at today makes the loop run zero times, which yields
        // an all-zero seed.
        var firstEvidence = activeDays.Count == 0 ? today : activeDays.Min();
        var current = 0;
        var longest = 0;
        for (var date = firstEvidence; date < today; date = date.AddDays(1))
        {
            if (!eligibleWeekdays.Contains(date.DayOfWeek)) continue;
            // Example: with Monday to Friday eligible, qualified Thursday, Friday and Monday, and
            // today Tuesday, the weekend is skipped and current reaches 3. Any missed eligible day
            // resets it to 0.
            current = activeDays.Contains(date) ? current + 1 : 0;
            longest = Math.Max(longest, current);
        }
        // A run already broken on the last eligible day before today keeps only the longest count.
        if (current == 0) return new(0, longest, 0, 0, false);
        return new(current, longest, 1, (current - 1) % WorkdayStreakPolicy.Mvp.QualifyingDaysPerEarnedFreeze, true);
    }
}
