/*
 * Immutable records carry display data for usage views: weekday activity flags, archetype shares,
 * trend badges and a momentum series. Only the momentum series computes anything, comparing actual
 * slice values with a typical per-slice baseline.
 */
using System.Windows;
using Lorsabex.App.Windows.Controls;
using Lorsabex.Core.Usage;
using Microsoft.Extensions.DependencyInjection;

namespace Lorsabex.App.Windows.ViewModels;

public sealed record KpiWeekdayActivity(
    string Label,
    bool IsActive,
    string AccessibleLabel);

internal sealed record ActivityMomentumSeries(
    IReadOnlyList<double> Deviations,
    IReadOnlyList<double> ActualValues,
    double TypicalValuePerSlice,
    bool UsesHistoricalBaseline)
{
    public double ActualTotal => ActualValues.Sum();
    /// <summary>
    /// The baseline total scales the per-slice value by the slice count. For example, three slices
    /// at 2.0 give 6.0.
    /// </summary>
    public double TypicalTotal => TypicalValuePerSlice * ActualValues.Count;

    /// <summary>
    /// This is the fraction above or below the baseline: an actual 9 against a typical 6 gives 0.5.
    /// A zero or negative baseline yields 0 instead of dividing.
    /// </summary>
    public double RelativeDeviation => TypicalTotal > 0
        ? (ActualTotal - TypicalTotal) / TypicalTotal
        : 0;

    public string BaselineDescription => UsesHistoricalBaseline
        ? "typical activity"
        : "selected-period average";
}

public sealed record ApplicationArchetypeUsage(
    ApplicationArchetype Archetype,
    string Name,
    HeroIconKind Icon,
    int Count,
    double Percentage,
    string PercentageDisplay,
    string CountDisplay,
    string AccessibleLabel);

public sealed record KpiTrendBadge(
    string Text,
    string AccessibleText,
    string Explanation,
    KpiTrendTone Tone,
    HeroIconKind Icon,
    KpiTrendDirection Direction);
