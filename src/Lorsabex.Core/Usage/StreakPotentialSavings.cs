/*
 * Estimates how many seconds might have been reclaimed on recent days with no qualifying usage. It
 * averages the exact reclaimed seconds of qualified days in a 28-day window ending yesterday, then
 * multiplies that average by the number of unprotected days without qualifying usage. Every unmet
 * precondition returns null instead of a partial estimate.
 */
namespace Lorsabex.Core.Usage;

public sealed record StreakPotentialSavingsEstimate(
    int ReferenceDays,
    int DaysWithoutCompletedUsage,
    double AverageReferenceDaySeconds,
    double HypotheticalSeconds);

public static class StreakPotentialSavings
{
    public const int LookbackDays = 28;
    public const int MinimumReferenceDays = 3;
    public const int MinimumKnownCoverageDays = 7;

    public static StreakPotentialSavingsEstimate? Calculate(
        DailyStreakSummary summary,
        bool collectionAvailable)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // A Today of DateOnly.MinValue is rejected because AddDays(-1) below would leave the
        // supported range and throw.
        if (!collectionAvailable || summary.Observation is null || summary.Today == DateOnly.MinValue)
        {
            return null;
        }

        var latestCompletedDay = summary.Today.AddDays(-1);
        // The day number is clamped at zero so a window near the calendar's start stays
        // representable. Otherwise the window runs from 27 days before latestCompletedDay through
        // latestCompletedDay.
        var oldestAllowedDay = DateOnly.FromDayNumber(
            Math.Max(0, latestCompletedDay.DayNumber - LookbackDays + 1));
        var startDay = summary.Observation.StartedOn > oldestAllowedDay
            ? summary.Observation.StartedOn
            : oldestAllowedDay;
        if (startDay > latestCompletedDay)
        {
            return null;
        }

        // Reference days need exact evidence and a finite, non-negative reclaimed-seconds value,
        // and they must fall on dates when collection was available.
        var referenceDays = summary.RecordedDays.Where(day =>
            day.LocalDate >= startDay &&
            day.LocalDate <= latestCompletedDay &&
            day.Qualification == DailyStreakQualification.Qualified &&
            day.Evidence == DailyStreakEvidence.Exact &&
            day.EstimatedReclaimedSeconds is >= 0 and var seconds &&
            double.IsFinite(seconds) &&
            !summary.Observation.CollectionUnavailableDates.Contains(day.LocalDate))
            .ToArray();
        if (referenceDays.Length < MinimumReferenceDays)
        {
            return null;
        }

        var firstReferenceDay = referenceDays.Min(day => day.LocalDate);
        var knownCoverage = 0;
        var nonQualifying = 0;
        // The walk starts at the earliest reference day, not startDay, so earlier days neither add
        // coverage nor count as missed. Unknown days and collection-unavailable dates are skipped,
        // and protected dates add coverage without counting as missed.
        for (
            var day = firstReferenceDay;
            day <= latestCompletedDay;
            day = day.AddDays(1))
        {
            if (summary.Observation.CollectionUnavailableDates.Contains(day))
            {
                continue;
            }
            var qualification = DailyStreakProjection
                .DayOrNoRecordedUsage(summary, day)
                .Qualification;
            if (qualification == DailyStreakQualification.Unknown)
            {
                continue;
            }
            knownCoverage++;
            if (
                !summary.ProtectedDates.Contains(day) &&
                qualification == DailyStreakQualification.NoQualifyingUsageRecorded)
            {
                nonQualifying++;
            }
        }
        if (knownCoverage < MinimumKnownCoverageDays || nonQualifying == 0)
        {
            return null;
        }

        var average = referenceDays.Average(day => day.EstimatedReclaimedSeconds!.Value);
        // For example, an average of 120 s over four missed days gives 480 s. A result under 3 s,
        // or one that is not finite, returns null.
        var hypothetical = average * nonQualifying;
        if (!double.IsFinite(hypothetical) || hypothetical < 3)
        {
            return null;
        }

        return new StreakPotentialSavingsEstimate(
            referenceDays.Length,
            nonQualifying,
            average,
            hypothetical);
    }
}
