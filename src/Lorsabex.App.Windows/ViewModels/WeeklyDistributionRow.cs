/*
 * Groups one weekday's cells under the day's display label and accessible label, together with a
 * Maximum value, forming one row of the weekly distribution grid.
 */
using System.Collections.Generic;


namespace Lorsabex.App.Windows.ViewModels
{
    public sealed record WeeklyDistributionRow
    {
        /// <summary>
        /// Cells is stored by reference, not copied, so later changes to a mutable list passed in
        /// show through, and record equality compares that list reference rather than the cells
        /// inside it.
        /// </summary>
        public WeeklyDistributionRow(
            string WeekdayLabel,
            string AccessibleWeekday,
            double Maximum,
            IReadOnlyList<WeeklyDistributionCell> Cells)
        {
            this.WeekdayLabel = WeekdayLabel;
            this.AccessibleWeekday = AccessibleWeekday;
            this.Maximum = Maximum;
            this.Cells = Cells;
        }

        public string WeekdayLabel { get; init; }

        public string AccessibleWeekday { get; init; }

        public double Maximum { get; init; }

        public IReadOnlyList<WeeklyDistributionCell> Cells { get; init; }

        public void Deconstruct(
            out string WeekdayLabel,
            out string AccessibleWeekday,
            out double Maximum,
            out IReadOnlyList<WeeklyDistributionCell> Cells)
        {
            WeekdayLabel = this.WeekdayLabel;
            AccessibleWeekday = this.AccessibleWeekday;
            Maximum = this.Maximum;
            Cells = this.Cells;
        }
    }
}
