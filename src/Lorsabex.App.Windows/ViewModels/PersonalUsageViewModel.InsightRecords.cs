/*
 * Holds the fixed KPI labels and trend rules, the insight record with its zero-usage defaults,
 * small records for per-entry and per-day totals, weekly distribution buckets with a mutable
 * accumulator of the same shape, and the week-start date calculation.
 */
using System;
using System.Windows.Threading;
using Microsoft.Win32;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;
using Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class PersonalUsageViewModel : ViewModelBase, IViewActivationAware
{
    private static class KpiDefinitions
    {
        internal static readonly KpiDefinition Words = new("Words dictated", KpiTrendSemantic.HigherIsPositive, KpiTrendChangeKind.RelativePercent);

        internal static readonly KpiDefinition Duration = new("Dictation time", KpiTrendSemantic.HigherIsPositive, KpiTrendChangeKind.RelativePercent);

        internal static readonly KpiDefinition Sessions = new("Completed sessions", KpiTrendSemantic.HigherIsPositive, KpiTrendChangeKind.RelativePercent);

        internal static readonly KpiDefinition TimeSaved = new("Estimated time saved", KpiTrendSemantic.HigherIsPositive, KpiTrendChangeKind.RelativePercent);

        /// <summary>
        /// Unlike the other four KPIs, active days report their trend as an absolute change with a
        /// "days" unit rather than a relative percentage.
        /// </summary>
        internal static readonly KpiDefinition ActiveDays = new(
            "Active days",
            KpiTrendSemantic.HigherIsPositive,
            KpiTrendChangeKind.Absolute,
            "days");
    }

    internal sealed record UsageInsights(
        int CurrentWeekWords,
        int EffectiveGoal,
        int NextWeekGoal,
        double GoalProgress,
        string GoalStatus,
        int AutomaticGoal,
        int BaselineWeekCount,
        double CurrentWeekTimeSavedSeconds,
        int CurrentWeekActiveDays,
        int CurrentWeekSessions,
        int CurrentWeekAverageWordsPerSession,
        string MomentumSummary,
        string BestDaySummary,
        string StrongestWeekdaySummary,
        bool HasPersonalPatterns,
        bool HasLimitedWordData)
    {
        /// <summary>
        /// Defaults for no usage: the effective, next-week and automatic goals are all 500, and the
        /// status is formatted with N0, so it uses the current culture's digit grouping.
        /// </summary>
        public static UsageInsights Empty { get; } = new(
            0,
            500,
            500,
            0,
            $"{500:N0} words to your goal",
            500,
            0,
            0,
            0,
            0,
            0,
            "Keep dictating to unlock a comparison with last week.",
            "More usage will reveal your personal best day.",
            "Use Lorsabex on the same weekday twice to reveal a pattern.",
            HasPersonalPatterns: false,
            HasLimitedWordData: false);
    }

    /// <summary>
    /// Keeps a history entry together with a timestamp in local time.
    /// </summary>
    private sealed record LocalUsageEntry(UsageHistoryEntry Entry, DateTime LocalTimestamp);

    private sealed record DailyTotals(
        double DurationSeconds,
        int Words,
        int Sessions,
        double TimeSavedSeconds);

    /// <summary>
    /// IsUnavailable marks a bucket as having no data, which a zero Value alone could not express.
    /// </summary>
    internal readonly record struct WeeklyDistributionBucket(
        double Value,
        int SessionCount,
        bool IsUnavailable);

    private sealed class WeeklyDistributionAccumulator
    {
        public double Value { get; set; }

        public int SessionCount { get; set; }

        public bool IsUnavailable { get; set; }
    }

    /// <summary>
    /// Steps back to the most recent firstDay, keeping the date's own day if it matches; +7 keeps
    /// the remainder non-negative. Example: Sunday (0) with firstDay Monday (1) gives (0-1+7)%7 =
    /// 6, so six days back.
    /// </summary>
    internal static DateTime WeekStart(DateTime date, DayOfWeek firstDay)
        => date.Date.AddDays(-(((int)date.DayOfWeek - (int)firstDay + 7) % 7));

    internal static DateTime GetWeekStart(DateTime date, DayOfWeek firstDay)
        => date.Date.AddDays(-(((int)date.DayOfWeek - (int)firstDay + 7) % 7));
}
