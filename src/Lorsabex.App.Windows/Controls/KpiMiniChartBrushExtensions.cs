/*
 * Makes a frozen copy of a brush with a given opacity, leaving the source brush unchanged.
 */
using System.Windows.Media;

namespace Lorsabex.App.Windows.Controls;

internal static class KpiMiniChartBrushExtensions
{
    internal static Brush CloneWithOpacity(this Brush brush, double opacity)
    {
        var clone = brush.Clone();
        clone.Opacity = opacity;
        clone.Freeze();
        return clone;
    }
}
