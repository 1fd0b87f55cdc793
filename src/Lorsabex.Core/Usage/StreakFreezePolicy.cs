/*
 * Replays each day from start through today to work out which days without usage are covered by
 * streak freezes and how many freeze credits remain. Qualifying days earn credits, and a past
 * non-qualifying day during an active streak spends one to become protected. Recorded protections
 * are kept only for days that still lack usage and are neither unknown nor unavailable.
 */
namespace Lorsabex.Core.Usage;

public sealed record StreakFreezeSnapshot(
    IReadOnlySet<DateOnly> ProtectedDates,
    int AvailableFreezes)
{
    public static StreakFreezeSnapshot Empty => new(
        new HashSet<DateOnly>(),
        0);
}

public static class StreakFreezePolicy
{
    public const int QualifyingDaysPerCredit = 7;
    public const int MaximumCredits = 2;

    public static StreakFreezeSnapshot Evaluate(
        DateOnly start,
        DateOnly today,
        DailyStreakSummary activity,
        IReadOnlySet<DateOnly> unavailableDates,
        IReadOnlySet<DateOnly> recordedProtection)
    {
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(unavailableDates);
        ArgumentNullException.ThrowIfNull(recordedProtection);
        if (start > today)
        {
            return StreakFreezeSnapshot.Empty;
        }

        var protectedDates = new HashSet<DateOnly>(
            recordedProtection.Where(day => day >= start && day < today));
        var previous = start.AddDays(-1);
        // The streak is seeded from the day before start, so a miss on start itself can be frozen
        // only if that earlier day qualified.
        var active = DailyStreakProjection
            .DayOrNoRecordedUsage(activity, previous)
            .Qualification == DailyStreakQualification.Qualified;
        var qualifyingCredit = 0;
        var credits = 0;
        for (var day = start; day <= today; day = day.AddDays(1))
        {
            var qualification = DailyStreakProjection
                .DayOrNoRecordedUsage(activity, day)
                .Qualification;
            if (qualification == DailyStreakQualification.Qualified)
            {
                active = true;
                qualifyingCredit++;
                // The counter is not reset by misses, so qualifying days 1–4 and 6–8 together
                // still earn one credit.
                if (qualifyingCredit == QualifyingDaysPerCredit)
                {
                    credits = Math.Min(MaximumCredits, credits + 1);
                    qualifyingCredit = 0;
                }
                protectedDates.Remove(day);
                continue;
            }
            // Unknown or unavailable days end the streak and drop any recorded protection without
            // spending a credit.
            if (
                qualification == DailyStreakQualification.Unknown ||
                unavailableDates.Contains(day))
            {
                active = false;
                protectedDates.Remove(day);
                continue;
            }
            // A kept recorded protection charges a credit, floored at zero, and keeps the streak
            // going.
            if (protectedDates.Contains(day))
            {
                credits = Math.Max(0, credits - 1);
                active = true;
            }
            else if (day < today && active && credits > 0)
            {
                protectedDates.Add(day);
                credits--;
            }
            else if (day < today)
            {
                active = false;
            }
        }
        return new StreakFreezeSnapshot(protectedDates, credits);
    }
}
