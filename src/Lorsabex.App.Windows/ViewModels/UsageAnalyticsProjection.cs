using Lorsabex.App.Windows.Controls;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Heatmap row with either a single hourly value or a disclosure header for a collapsed
/// contiguous quiet period.
/// </summary>
/// <param name="RangeLabel">Trimmed hour span represented by a collapsed group.</param>
/// <param name="ToggleAutomationName">Localized narrator-friendly action for disclosing a group.</param>
/// <param name="ToggleIcon">Semantic disclosure symbol for an unexpanded group.</param>
public sealed record UsageHeatmapRow(
    string TimeLabel,
    IReadOnlyList<UsageDay> Cells,
    bool IsGroupHeader = false,
    bool IsExpanded = false,
    string GroupKey = "",
    string RangeLabel = "",
    string ToggleAutomationName = "",
    HeroIconKind ToggleIcon = HeroIconKind.Plus);

/// <summary>Local-time range represented by one compact hourly heatmap band.</summary>
internal sealed record HeatmapBand(
    string Key,
    string TimeLabel,
    string RangeLabel,
    IReadOnlyList<int> Hours);

/// <summary>Accessible bar-chart row for the dashboard's selected range.</summary>
/// <param name="BarHeight">Drawing height retained for narrator/automation consumers.</param>
public sealed record UsageChartPoint(
    string Label,
    double Value,
    double BarHeight,
    string AccessibleLabel);

/// <summary>Share of one play length within the selected history range.</summary>
/// <param name="Percentage">Short/Medium/Long percentage used for the bar width.</param>
/// <param name="StartPercentage">Cumulative starting offset on the stacked bar's 0–100% axis.</param>
/// <param name="DisplayPercentage">
/// Independently rounded number shown inside a sufficiently wide segment. Kept separate from
/// <paramref name="Percentage"/> so a tiny but nonzero category is never labeled as zero by
/// simply truncating its geometry percentage.
/// </param>
public sealed record SessionCompositionBarSegment(
    string Label,
    int SessionCount,
    double Percentage,
    double StartPercentage,
    int DisplayPercentage,
    bool ShowInternalLabel,
    string ToolTip,
    string AccessibleLabel)
{
    /// <summary>
    /// Built from DisplayPercentage rather than Percentage, so the label shows the independently
    /// rounded number, never the truncated geometry value. The percent sign is appended literally
    /// instead of using the "P" format, which multiplies by 100; for example, 7 yields "7%", while
    /// 7.ToString("P0") would give "700 %" or similar, depending on culture.
    /// </summary>
    public string DisplayPercentageText => $"{DisplayPercentage}%";
}

/// <summary>Accessible three-segment distribution of history by play length.</summary>
public sealed record SessionCompositionBar(
    string Label,
    string TotalLabel,
    SessionCompositionBarSegment Short,
    SessionCompositionBarSegment Medium,
    SessionCompositionBarSegment Long,
    string AutomationText);
