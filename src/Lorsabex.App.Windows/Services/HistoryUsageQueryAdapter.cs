/*
 * Adapts a history service's flat usage entries to the personal usage query interface.
 * GetSnapshotAsync loads every entry, turns each into a completed, terminal session record marked
 * as legacy-reconstructed, then sums totals and counts missing fields. The streak methods build on
 * that snapshot: the daily streak projects its sessions, the workday streak resolves today in the
 * local time zone from the daily summary, and advancing the workday streak returns only its
 * workday part. No state is kept besides the history service, so each call reloads all entries.
 */
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

internal sealed class HistoryUsageQueryAdapter : IPersonalUsageQueryService
{
    private readonly IUsageHistoryService _historyService;

    public HistoryUsageQueryAdapter(IUsageHistoryService historyService)
    {
        _historyService = historyService
            ?? throw new ArgumentNullException(nameof(historyService));
    }

    /// <summary>
    /// Both accessors discard the handler, so subscribers through the interface receive no
    /// notifications from this adapter.
    /// </summary>
    event EventHandler? IPersonalUsageQueryService.UsageChanged
    {
        add { }
        remove { }
    }

    public async Task<DailyStreakSummary> GetDailyStreakAsync(
        DateOnly today,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default)
    {
        // No detail window is passed, so every history entry feeds the projection.
        var snapshot = await GetSnapshotAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return DailyStreakProjection.Calculate(
            snapshot.Sessions
                .Select(row => new DailyStreakSourceSession(
                    row.SessionId,
                    row.CompletedAtUtc,
                    row.TimeZoneIdAtStart,
                    row.WordCount,
                    row.TimeSavedSeconds,
                    row.Precision)),
            today);
    }

    public async Task<WorkdayStreakSnapshot> GetWorkdayStreakAsync(
        DateTimeOffset nowUtc,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default)
    {
        var zone = TimeZoneInfo.Local;
        // Converting to the local zone makes "today" the local calendar date; for example, Friday
        // 23:30 UTC in a UTC+2 zone becomes Saturday 01:30, so today is Saturday and counts as no
        // workday.
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, zone);
        var today = DateOnly.FromDateTime(localNow.DateTime);
        var summary = await GetDailyStreakAsync(today, collectionAvailable, cancellationToken)
            .ConfigureAwait(false);
        // Only Monday through Friday are passed as workdays; Saturday and Sunday pass false.
        var input = WorkdayStreakDayResolver.Resolve(
            today,
            zone.Id,
            today.DayOfWeek is >= DayOfWeek.Monday
                and <= DayOfWeek.Friday,
            summary,
            collectionAvailable);
        // The engine gets a single resolved day, so the workday result rests on today plus the
        // daily summary.
        return new WorkdayStreakSnapshot(
            summary,
            WorkdayStreakEngine.Calculate([input], nowUtc));
    }

    public async Task<WorkdayStreakResult> AdvanceWorkdayStreakAsync(
        DateTimeOffset nowUtc,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await GetWorkdayStreakAsync(
            nowUtc,
            collectionAvailable,
            cancellationToken)
            .ConfigureAwait(false);
        return snapshot.Workday;
    }

    public async Task<PersonalUsageSnapshot> GetSnapshotAsync(
        DateTimeOffset? detailStartUtc = null,
        DateTimeOffset? detailEndUtc = null,
        CancellationToken cancellationToken = default)
    {
        var entries = await _historyService.GetUsageEntriesAsync()
            .ConfigureAwait(false);
        var rows = entries
            .Select(entry => new UsageSessionRecord(
                entry.Id,
                entry.Timestamp.AddSeconds(-entry.SpeechDurationSeconds ?? 0),
                "legacy-unknown",
                UsageLifecycleState.Terminal,
                UsageSessionOutcome.Completed,
                entry.Timestamp,
                null,
                entry.Timestamp,
                ActiveSpeechDurationSeconds: entry.SpeechDurationSeconds,
                WordCount: entry.WordCount,
                TimeSavedSeconds: entry.TimeSavedSeconds,
                Precision: UsageRecordPrecision.LegacyReconstructed))
            .ToArray();
        // Word counts are summed as long so a large history cannot overflow int; missing values
        // add 0.
        var totals = new PersonalUsageTotals(
            rows.Length,
            rows.Sum(row => (long)(row.WordCount ?? 0)),
            rows.Sum(row => row.ActiveSpeechDurationSeconds ?? 0),
            rows.Sum(row => row.TimeSavedSeconds ?? 0));
        // Each row is built as completed, so all rows fill the first two counts and the last two
        // stay zero.
        var quality = new PersonalUsageReliability(
            rows.Length,
            rows.Length,
            0,
            0);
        return new PersonalUsageSnapshot(
            rows,
            totals,
            quality,
            new PersonalUsageCompleteness(
                rows.Length,
                rows.Length,
                rows.Count(row => !row.ActiveSpeechDurationSeconds.HasValue),
                rows.Count(row => !row.WordCount.HasValue),
                rows.Count(row => !row.TimeSavedSeconds.HasValue),
                rows.Length,
                0),
            DateTimeOffset.UtcNow);
    }
}
