namespace Lorsabex.Core.Usage;

/// <summary>
/// Keeps raw daily-use continuity separate from the weekday-aware workday calculation.
/// </summary>
public sealed record WorkdayStreakSnapshot(DailyStreakSummary Activity, WorkdayStreakResult Workday);
