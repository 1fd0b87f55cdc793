/*
 * Holds one weekday-and-hour reading for the view layer as an immutable record. The constructor
 * takes all seven values by position, the init-only properties expose them, and Deconstruct
 * returns them in the same order.
 */
using System;


namespace Lorsabex.App.Windows.ViewModels
{
    /// <summary>A designated weekday/time observation.  Unknown is not render-space zero.</summary>
    public sealed record UsageDay
    {
        /// <summary>
        /// Assigns each argument straight to its property without checks, so Hour, ActivityLevel
        /// and the two strings are stored exactly as given, null strings included.
        /// </summary>
        public UsageDay(
            DayOfWeek DayOfWeek,
            int Hour,
            double Value,
            string DisplayValue,
            int ActivityLevel,
            bool IsMissing,
            string AccessibleLabel)
        {
            this.DayOfWeek = DayOfWeek;
            this.Hour = Hour;
            this.Value = Value;
            this.DisplayValue = DisplayValue;
            this.ActivityLevel = ActivityLevel;
            this.IsMissing = IsMissing;
            this.AccessibleLabel = AccessibleLabel;
        }

        public DayOfWeek DayOfWeek { get; init; }

        public int Hour { get; init; }

        public double Value { get; init; }

        public string DisplayValue { get; init; }

        public int ActivityLevel { get; init; }

        public bool IsMissing { get; init; }

        public string AccessibleLabel { get; init; }

        /// <summary>
        /// Uses the constructor's parameter order, so code such as var (day, hour, ...) = usage
        /// receives values in the order they were passed in; changing one order without the other
        /// binds values to the wrong names.
        /// </summary>
        public void Deconstruct(
            out DayOfWeek DayOfWeek,
            out int Hour,
            out double Value,
            out string DisplayValue,
            out int ActivityLevel,
            out bool IsMissing,
            out string AccessibleLabel)
        {
            DayOfWeek = this.DayOfWeek;
            Hour = this.Hour;
            Value = this.Value;
            DisplayValue = this.DisplayValue;
            ActivityLevel = this.ActivityLevel;
            IsMissing = this.IsMissing;
            AccessibleLabel = this.AccessibleLabel;
        }
    }
}
