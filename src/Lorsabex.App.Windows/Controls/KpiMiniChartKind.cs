/*
 * Selects how a KPI mini chart is drawn: as a line or as bars.
 */
namespace Lorsabex.App.Windows.Controls;

public enum KpiMiniChartKind
{
    Line,
    Bars
}
