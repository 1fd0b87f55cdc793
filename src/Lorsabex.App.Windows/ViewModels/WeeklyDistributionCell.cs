/*
 * Carries a single weekday/hour cell of the weekly distribution grid. It bundles the measured
 * value, its session count and its share of the total with display flags and labels. It is an
 * immutable record built and deconstructed in the same ten-value order, and a row holds a list of
 * them.
 */
using System;


namespace Lorsabex.App.Windows.ViewModels
{
    /// <summary>An actual weekday / hour observation.  No observation supplies no fabricated zero.</summary>
    public sealed record WeeklyDistributionCell
    {
        /// <summary>
        /// Stores all ten arguments unchecked, and PercentageOfTotal, ActivityLevel and IsPeak are
        /// taken as supplied rather than computed from Value or SessionCount here.
        /// </summary>
        public WeeklyDistributionCell(
            DayOfWeek Weekday,
            int Hour,
            double Value,
            int SessionCount,
            double PercentageOfTotal,
            int ActivityLevel,
            bool IsUnavailable,
            bool IsPeak,
            string ToolTipLabel,
            string AccessibleLabel)
        {
            this.Weekday = Weekday;
            this.Hour = Hour;
            this.Value = Value;
            this.SessionCount = SessionCount;
            this.PercentageOfTotal = PercentageOfTotal;
            this.ActivityLevel = ActivityLevel;
            this.IsUnavailable = IsUnavailable;
            this.IsPeak = IsPeak;
            this.ToolTipLabel = ToolTipLabel;
            this.AccessibleLabel = AccessibleLabel;
        }

        public DayOfWeek Weekday { get; init; }

        public int Hour { get; init; }

        public double Value { get; init; }

        public int SessionCount { get; init; }

        public double PercentageOfTotal { get; init; }

        public int ActivityLevel { get; init; }

        public bool IsUnavailable { get; init; }

        public bool IsPeak { get; init; }

        /// <summary>
        /// Both label strings take part in record equality, so two cells with the same numbers but
        /// different label text compare unequal.
        /// </summary>
        public string ToolTipLabel { get; init; }

        public string AccessibleLabel { get; init; }

        /// <summary>
        /// Returns all ten values in constructor order, so a positional pattern on a cell must list
        /// all ten in this order.
        /// </summary>
        public void Deconstruct(
            out DayOfWeek Weekday,
            out int Hour,
            out double Value,
            out int SessionCount,
            out double PercentageOfTotal,
            out int ActivityLevel,
            out bool IsUnavailable,
            out bool IsPeak,
            out string ToolTipLabel,
            out string AccessibleLabel)
        {
            Weekday = this.Weekday;
            Hour = this.Hour;
            Value = this.Value;
            SessionCount = this.SessionCount;
            PercentageOfTotal = this.PercentageOfTotal;
            ActivityLevel = this.ActivityLevel;
            IsUnavailable = this.IsUnavailable;
            IsPeak = this.IsPeak;
            ToolTipLabel = this.ToolTipLabel;
            AccessibleLabel = this.AccessibleLabel;
        }
    }
}
