/*
 * Pairs a grid Column index with a visible Label and an AccessibleLabel to mark one chosen time
 * position on the weekly distribution axis; all three are stored as given, with no range check on
 * Column.
 */
namespace Lorsabex.App.Windows.ViewModels;

/// <summary>Explicit time anchors, not a label over every hour.</summary>
public sealed record WeeklyDistributionTimeAnchor
{
    public WeeklyDistributionTimeAnchor(int Column, string Label, string AccessibleLabel)
    {
        this.Column = Column;
        this.Label = Label;
        this.AccessibleLabel = AccessibleLabel;
    }

    public int Column { get; init; }

    public string Label { get; init; }

    public string AccessibleLabel { get; init; }

    public void Deconstruct(out int Column, out string Label, out string AccessibleLabel)
    {
        Column = this.Column;
        Label = this.Label;
        AccessibleLabel = this.AccessibleLabel;
    }
}
