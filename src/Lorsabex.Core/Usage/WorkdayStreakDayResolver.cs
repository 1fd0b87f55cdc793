/*
 * Builds the streak input for one local date: the day's recorded words, whether its qualification
 * is known, and the UTC instant when the next local day starts in the effective zone. The sessions
 * overload first projects the sessions into a daily summary, then passes that summary to the
 * summary overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorsabex.Core.Usage;

public static class WorkdayStreakDayResolver
{
    public static WorkdayStreakInput Resolve(
        DateOnly date,
        string effectiveTimeZoneId,
        bool isEligible,
        IEnumerable<DailyStreakSourceSession> sessions,
        bool collectionAvailable = true)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        var activity = DailyStreakProjection.Calculate(sessions, date, null, null);
        return Resolve(date, effectiveTimeZoneId, isEligible, activity, collectionAvailable);
    }

    public static WorkdayStreakInput Resolve(
        DateOnly date,
        string effectiveTimeZoneId,
        bool isEligible,
        DailyStreakSummary activity,
        bool collectionAvailable = true)
    {
        ArgumentNullException.ThrowIfNull(activity);
        // An id the system does not know throws here; there is no fallback zone.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(effectiveTimeZoneId);
        var day = DailyStreakProjection.DayOrNoRecordedUsage(activity, date);
        return new WorkdayStreakInput(
            date,
            effectiveTimeZoneId,
            isEligible,
            day.RecordedWords,
            day.Qualification != DailyStreakQualification.Unknown,
            StartOfLocalDateUtc(date.AddDays(1), zone),
            collectionAvailable);
    }

    public static DateTimeOffset StartOfLocalDateUtc(DateOnly date, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var local = DateTime.SpecifyKind(date.ToDateTime(TimeOnly.MinValue), DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(local)) local = local.AddMinutes(1);
        // For an ambiguous midnight, the larger offset picks the first occurrence; offsets of -3 h
        // and -4 h give 03:00 UTC rather than 04:00.
        var offset = zone.IsAmbiguousTime(local)
            ? zone.GetAmbiguousTimeOffsets(local).Max()
            : zone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset).ToUniversalTime();
    }
}
