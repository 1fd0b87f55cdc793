/*
 * Immutable records that hold a usage recap: a typed date period, metrics with optional comparison
 * to an earlier value, activity highlights, and word counts per day.
 */
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows;

public sealed record UsageRecapPeriod(UsageRecapType Type, DateTime Start, DateTime End)
{
    /// <summary>
    /// The Id is the lowercased type name, a colon, then only the start date, so the time of day is
    /// dropped and two periods of the same type starting on the same day share an Id.
    /// </summary>
    public string Id => $"{Type.ToString().ToLowerInvariant()}:{Start:yyyy-MM-dd}";
}

public sealed record UsageRecapMetric(
    string Name,
    string Value,
    string Unit,
    double NumericValue,
    double? PreviousValue,
    double? AbsoluteDelta,
    string DeltaText,
    bool IsImprovement = false);

public sealed record UsageRecap(
    UsageRecapPeriod Period,
    string Title,
    string PeriodLabel,
    bool HasActivity,
    bool IsFirstRecap,
    IReadOnlyList<UsageRecapMetric> Metrics,
    string MostActiveWeekday,
    string MostActiveTime,
    DateTime? BestDay,
    int BestDayWords,
    IReadOnlyList<UsageRecapDay> DailyActivity);

public sealed record UsageRecapDay(DateTime Date, int Words);
