/*
 * Holds the visible label and the accessible label for one month slot in a year heat-map row as an
 * immutable record; construction and deconstruction use the same two-value order.
 */
namespace Lorsabex.App.Windows.ViewModels;

/// <summary>One real/padded month in a chronological heat-map row.</summary>
public sealed record YearHeatmapMonth
{
    public YearHeatmapMonth(string Label, string AccessibleLabel)
    {
        this.Label = Label;
        this.AccessibleLabel = AccessibleLabel;
    }

    public string Label { get; init; }

    public string AccessibleLabel { get; init; }

    public void Deconstruct(out string Label, out string AccessibleLabel)
    {
        Label = this.Label;
        AccessibleLabel = this.AccessibleLabel;
    }
}
