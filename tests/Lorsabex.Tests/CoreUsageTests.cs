using Lorsabex.Core.Usage;

namespace Lorsabex.Tests;

public class CoreUsageTests
{
    private static readonly DateOnly Start = new(2026, 3, 2);

    private static WorkdayStreakInput Day(int offset, long words) =>
        new(Start.AddDays(offset), "UTC", true, words, true,
            new DateTimeOffset(Start.AddDays(offset + 1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero));

    private static DateTimeOffset EndOf(int offset) =>
        new(Start.AddDays(offset + 1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

    [Fact]
    public void WorkdayStreakUsesStarterFreezeToProtectAMissedDay()
    {
        var result = WorkdayStreakEngine.Calculate([Day(0, 60), Day(1, 60), Day(2, 0), Day(3, 80)], EndOf(3).AddHours(1));

        Assert.Equal(3, result.CurrentActiveDays);
        Assert.Equal(0, result.FreezeCredits);
        Assert.Equal(WorkdayStreakDayStatus.Protected, result.Days[2].Status);
        Assert.Equal([WorkdayStreakEventType.StarterGranted, WorkdayStreakEventType.Consumed], result.Events.Select(e => e.Type));
        Assert.Equal(WorkdayStreakStatus.Active, result.Status);
    }

    [Fact]
    public void WorkdayStreakIsAtRiskLateInAnUnfinishedDay()
    {
        var result = WorkdayStreakEngine.Calculate([Day(0, 60), Day(1, 10), Day(2, 0)], EndOf(1).AddHours(-1));

        Assert.Equal(WorkdayStreakStatus.AtRiskCovered, result.Status);
        Assert.Equal([WorkdayStreakDayStatus.Active, WorkdayStreakDayStatus.Pending, WorkdayStreakDayStatus.Pending], result.Days.Select(d => d.Status));
    }

    [Fact]
    public void WorkdayStreakRejectsMissingDates() =>
        Assert.Throws<ArgumentException>(() => WorkdayStreakEngine.Calculate([Day(0, 60), Day(2, 60)], EndOf(2)));

    [Fact]
    public void DailyStreakCountsConsecutiveQualifiedDays()
    {
        var sessions = Enumerable.Range(0, 3).Select(i => new DailyStreakSourceSession(
            $"s{i}", EndOf(i).AddHours(-12), "UTC", 60, 30, UsageRecordPrecision.Exact));

        var summary = DailyStreakProjection.Calculate(sessions, Start.AddDays(2));

        Assert.Equal(3, summary.CurrentCalendarDayStreak);
        Assert.Equal(3, summary.LongestVerifiedRetainedStreak);
        Assert.Equal("spark", summary.CurrentTierId);
        Assert.All(summary.RecordedDays, day => Assert.Equal(DailyStreakEvidence.Exact, day.Evidence));
    }

    [Fact]
    public void DailyStreakIsUnknownWhenLegacyCompletionMayBelongToToday()
    {
        var sessions = new[]
        {
            new DailyStreakSourceSession("a", EndOf(0).AddHours(-12), "UTC", 60, null, UsageRecordPrecision.Exact),
            new DailyStreakSourceSession("b", EndOf(1).AddHours(-12), "UTC", 60, null, UsageRecordPrecision.LegacyReconstructed)
        };

        var summary = DailyStreakProjection.Calculate(sessions, Start.AddDays(1));

        Assert.Null(summary.CurrentCalendarDayStreak);
        Assert.True(summary.HasUndatedOrLegacySessions);
        Assert.Equal(DailyStreakEvidence.Unavailable, summary.RecordedDays[0].Evidence);
    }

    [Fact]
    public void KpiTrendReportsRelativeChangeAndSuppressesMissingValues()
    {
        var definition = new KpiDefinition("Words", KpiTrendSemantic.HigherIsPositive, KpiTrendChangeKind.RelativePercent);

        var trend = KpiTrendCalculator.Calculate(definition, 150, 100);
        Assert.Equal(new KpiTrend(KpiTrendState.Available, KpiTrendDirection.Up, KpiTrendTone.Positive, 50), trend);
        Assert.Equal(KpiTrendState.NewActivity, KpiTrendCalculator.Calculate(definition, 5, 0).State);
        Assert.Equal(KpiTrendState.InsufficientData, KpiTrendCalculator.Calculate(definition, double.NaN, 3).State);
    }
}
