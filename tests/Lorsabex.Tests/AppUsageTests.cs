using System.Globalization;
using Lorsabex.App.Windows;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;
using Microsoft.Data.Sqlite;

namespace Lorsabex.Tests;

public sealed class AppUsageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorsabex-usage-").FullName;
    private readonly UsageSessionRepository _repository;

    public AppUsageTests() => _repository = new UsageSessionRepository(Path.Combine(_dir, "usage.db"));

    public void Dispose()
    {
        _repository.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    private static async Task RecordAsync(UsageSessionRecorder recorder, string id, DateTimeOffset start, int words, double? activeSpeech = 25)
    {
        recorder.BeginSession(new UsageSessionStart(id, start, "UTC", "whisper", "base", "cpu", "en", "1.0", false));
        recorder.RecordStop(new UsageSessionStop(id, start.AddSeconds(30), 30, activeSpeech));
        recorder.CompleteSession(new UsageSessionCompletion(id, start.AddSeconds(31), UsageSessionOutcome.Completed, null, true,
            30, words, words * 5, 200, 40, 500, 600, 400, 0.1));
        await recorder.DrainAsync();
    }

    [Fact]
    public async Task RecordedSessionsReadBackAsTotalsAndDayDetail()
    {
        await using var recorder = new UsageSessionRecorder(_repository);
        var query = new PersonalUsageQueryService(_repository, recorder);
        var day = new DateTimeOffset(2026, 12, 7, 9, 0, 0, TimeSpan.Zero);
        await RecordAsync(recorder, "a", day, 60);
        await RecordAsync(recorder, "b", day.AddHours(2), 40);
        await RecordAsync(recorder, "c", day.AddDays(1), 10);

        var all = await query.GetSnapshotAsync();
        var oneDay = await query.GetSnapshotAsync(day.AddHours(-9), day.AddHours(15));

        Assert.Equal(new PersonalUsageTotals(3, 110, 75, 120), all.Totals);
        Assert.Equal(["a", "b"], oneDay.Sessions.Select(s => s.SessionId));
        Assert.Equal(100, oneDay.Sessions.Sum(s => s.WordCount));
        Assert.Equal(3, all.Reliability.InsertionSuccessCount);
    }

    [Fact]
    public async Task DictationsWithoutActiveSpeechFigureGiveASpeakingSpeed()
    {
        await using var recorder = new UsageSessionRecorder(_repository);
        var day = new DateTimeOffset(2026, 12, 7, 9, 0, 0, TimeSpan.Zero);
        for (var i = 0; i < 4; i++)
            await RecordAsync(recorder, $"s{i}", day.AddHours(i), 80, activeSpeech: null); // as DictationSession records a stop

        var totals = (await new PersonalUsageQueryService(_repository, recorder).GetSnapshotAsync()).Totals;

        Assert.Equal(120, totals.SpeakingDurationSeconds);
        Assert.Equal(160, SpeakingSpeedBenchmarkCalculator.CalculateAggregate(totals.SessionCount, totals.WordCount, totals.SpeakingDurationSeconds).WordsPerMinute);
    }

    [Fact]
    public async Task WorkdayStreakRestsOnWeekendAndSpendsFreezeOnMissedWorkday()
    {
        WorkdayStreakInput Day(int dayOfMonth, bool eligible, long words) => new(new DateOnly(2026, 12, dayOfMonth), "UTC", eligible, words, true,
            new DateTimeOffset(2026, 12, dayOfMonth + 1, 0, 0, 0, TimeSpan.Zero));
        var now = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

        await _repository.AdvanceWorkdayStreakAsync([Day(4, true, 80)], now);
        var result = await _repository.AdvanceWorkdayStreakAsync(
            [Day(5, false, 0), Day(6, false, 0), Day(7, true, 0), Day(8, true, 90), Day(9, true, 0)], now);

        Assert.Equal(
            [WorkdayStreakDayStatus.Active, WorkdayStreakDayStatus.Rest, WorkdayStreakDayStatus.Rest, WorkdayStreakDayStatus.Protected,
             WorkdayStreakDayStatus.Active, WorkdayStreakDayStatus.Missed],
            result.Days.Select(d => d.Status));
        Assert.Equal(WorkdayStreakStatus.Ended, result.Status);
        Assert.Equal(2, result.LongestActiveDays);
    }

    [Fact]
    public async Task LegacyHistoryRowsMigrateOnceWithCarryForward()
    {
        var history = Path.Combine(_dir, "history.db");
        await using (var connection = new SqliteConnection($"Data Source={history};Pooling=False"))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE History (Id TEXT, Timestamp TEXT, EngineId TEXT, ModelName TEXT,
                    SpeechDurationSeconds REAL, TimeSavedSeconds REAL, WordCount INTEGER);
                INSERT INTO History VALUES ('h1', '2026-11-02T10:00:00Z', 'whisper', 'base', 20, 30, 50),
                                           ('h2', 'not a date', 'whisper', 'base', 5, 5, 5);
                """;
            await command.ExecuteNonQueryAsync();
        }

        var request = new LegacyUsageMigrationRequest(history, 80, 20, 30);
        var first = await _repository.MigrateLegacyHistoryAsync(request, default);
        var again = await _repository.MigrateLegacyHistoryAsync(request, default);
        var totals = await _repository.GetCurrentUsageTotalsAsync();

        Assert.Equal((false, 1, 1), (first.AlreadyCompleted, first.ImportedCount, first.SkippedCount));
        Assert.True(again.AlreadyCompleted);
        Assert.Equal(80, totals.WordCount);
        Assert.Equal(UsageRecordPrecision.LegacyReconstructed, (await _repository.GetByIdAsync("h1"))!.Precision);
    }

    [Fact]
    public async Task WeeklyRecapSumsTheWeekAndComparesWithTheOneBefore()
    {
        await using var recorder = new UsageSessionRecorder(_repository);
        var query = new PersonalUsageQueryService(_repository, recorder);
        await RecordAsync(recorder, "earlier", new DateTimeOffset(2026, 11, 25, 12, 0, 0, TimeSpan.Zero), 20);
        await RecordAsync(recorder, "mon", new DateTimeOffset(2026, 11, 30, 12, 0, 0, TimeSpan.Zero), 30);
        await RecordAsync(recorder, "tue", new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero), 50);
        var entries = (await query.GetSnapshotAsync()).Sessions
            .Select(s => new UsageHistoryEntry(s.SessionId, s.CompletedAtUtc!.Value, s.ActiveSpeechDurationSeconds, s.TimeSavedSeconds, s.WordCount))
            .ToArray();
        var service = new UsageRecapService();
        var culture = CultureInfo.GetCultureInfo("en-GB");

        var period = service.GetMostRecentCompletedPeriod(UsageRecapType.Weekly, new DateTime(2026, 12, 10), culture);
        var recap = service.Build(period, entries, culture);

        Assert.Equal(new DateTime(2026, 11, 30), period.Start);
        Assert.Equal(80, recap.Metrics[0].NumericValue);
        Assert.Equal(60, recap.Metrics[0].AbsoluteDelta);
        Assert.Equal(2, recap.Metrics[1].NumericValue);
    }

    [Fact]
    public async Task ResetRemovesSessionsStreaksAndCarryForwards()
    {
        await using var recorder = new UsageSessionRecorder(_repository);
        await RecordAsync(recorder, "a", DateTimeOffset.UtcNow.AddHours(-1), 60);
        await _repository.AdvanceWorkdayStreakAsync(
            [new WorkdayStreakInput(new DateOnly(2026, 12, 9), "UTC", true, 60, true, new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero))],
            new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero));

        await recorder.ResetAllAsync();

        Assert.Empty(await _repository.GetAllAsync());
        Assert.Equal(new PersonalUsageTotals(0, 0, 0, 0), await _repository.GetCurrentUsageTotalsAsync());
        Assert.Empty(await _repository.GetLifetimeCarryForwardsAsync());
        Assert.Equal(0, (await _repository.AdvanceWorkdayStreakAsync(
            [new WorkdayStreakInput(new DateOnly(2026, 12, 10), "UTC", true, 0, false, new DateTimeOffset(2026, 12, 11, 0, 0, 0, TimeSpan.Zero))],
            new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero))).LongestActiveDays);
    }

    [Fact]
    public async Task PrivateModeSessionsAreNotRecorded()
    {
        await using var recorder = new UsageSessionRecorder(_repository);
        recorder.BeginSession(new UsageSessionStart("p", DateTimeOffset.UtcNow, "UTC", "whisper", "base", "cpu", "en", "1.0", true));
        recorder.CompleteSession(new UsageSessionCompletion("p", DateTimeOffset.UtcNow, UsageSessionOutcome.Completed, null, true,
            1, 10, 50, 200, 1, null, null, null, null));
        await recorder.DrainAsync();

        Assert.Empty(await _repository.GetAllAsync());
    }

    [Fact]
    public async Task ReusedSessionIdWithOtherValuesIsRejected()
    {
        var start = new DateTimeOffset(2026, 12, 9, 8, 0, 0, TimeSpan.Zero);
        await _repository.InsertAsync(new UsageSessionRecord("x", start, "UTC", UsageLifecycleState.Open, null, start));

        var error = await Assert.ThrowsAsync<UsageStoreException>(() =>
            _repository.InsertAsync(new UsageSessionRecord("x", start.AddMinutes(1), "UTC", UsageLifecycleState.Open, null, start)));
        Assert.Equal(UsageStoreFailureKind.InvalidRecord, error.FailureKind);
    }
}
