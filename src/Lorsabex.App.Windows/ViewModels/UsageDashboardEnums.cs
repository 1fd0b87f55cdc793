using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Selectors for the usage dashboard: tab, sheet view, time period, metric, and chart granularity
/// from day to year.
/// </summary>
public enum UsageDashboardTab
{
    Overview,
    Trends,
    Patterns,
    Reliability
}

public enum UsageSheetView
{
    Usage,
    Recaps,
    Streaks
}

public enum UsagePeriod
{
    Last7Days,
    Last30Days,
    Last12Months,
    AllTime
}

public enum UsageMetric
{
    Duration,
    Words,
    Sessions,
    TimeSaved
}

internal enum UsageChartGranularity
{
    Day,
    Month,
    Quarter,
    Year
}
