/*
 * Serves personal usage figures to the Windows app from a usage session repository. Streak queries
 * first await the recorder's DrainAsync when one is present, convert a UTC instant to the
 * machine's local date, and advance the workday streak through the repository. The workday
 * snapshot merges that advance result into the daily activity. The usage snapshot orders sessions,
 * distributes each one's time and counts which fields are missing.
 */
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

public sealed class PersonalUsageQueryService : IPersonalUsageQueryService
{
    private readonly IUsageSessionRepository _repository;
    private readonly UsageSessionRecorder _recorder;

    public PersonalUsageQueryService(
        IUsageSessionRepository repository,
        UsageSessionRecorder recorder)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        // Re-raises with this service as sender and empty arguments, so subscribers never see the
        // recorder itself.
        recorder.UsageChanged += (_, _) => UsageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Leaves the recorder null, so draining is skipped and UsageChanged is never raised by this
    /// instance.
    /// </summary>
    internal PersonalUsageQueryService(IUsageSessionRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public event EventHandler? UsageChanged;

    public async Task<DailyStreakSummary> GetDailyStreakAsync(
        DateOnly today,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default)
    {
        if (_recorder is not null)
            await _recorder.DrainAsync();
        return await _repository.GetDailyStreakSummaryAsync(today, collectionAvailable, cancellationToken);
    }

    public async Task<WorkdayStreakSnapshot> GetWorkdayStreakAsync(
        DateTimeOffset nowUtc,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default)
    {
        var zone = TimeZoneInfo.Local;
        // Local date of the instant: 23:30 UTC on a machine at UTC+2 is 01:30 local, so today is
        // the following calendar day.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, zone).DateTime);
        var workday = await AdvanceWorkdayStreakAsync(
            nowUtc, zone, today, collectionAvailable, cancellationToken);
        // The repository's activity is copied with protected dates and freeze count taken from the
        // workday result just advanced, so both halves of the snapshot agree on them.
        var activity = await _repository.GetDailyStreakActivityAsync(today, cancellationToken) with
        {
            ProtectedDates = workday.Days
                .Where(day => day.Status == WorkdayStreakDayStatus.Protected)
                .Select(day => day.LocalDate)
                .ToHashSet(),
            AvailableFreezes = workday.FreezeCredits
        };
        return new WorkdayStreakSnapshot(activity, workday);
    }

    public async Task<WorkdayStreakResult> AdvanceWorkdayStreakAsync(
        DateTimeOffset nowUtc,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default)
    {
        var zone = TimeZoneInfo.Local;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, zone).DateTime);
        return await AdvanceWorkdayStreakAsync(
            nowUtc, zone, today, collectionAvailable, cancellationToken);
    }

    private async Task<WorkdayStreakResult> AdvanceWorkdayStreakAsync(
        DateTimeOffset nowUtc,
        TimeZoneInfo zone,
        DateOnly today,
        bool collectionAvailable,
        CancellationToken cancellationToken)
    {
        // Only a zero offset is accepted; an instant such as 10:00+02:00, though equal to 08:00
        // UTC, throws here.
        if (nowUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("The streak evaluation instant must be UTC.", nameof(nowUtc));
        if (_recorder is not null)
            await _recorder.DrainAsync();
        // Holds Monday through Friday and is passed with the local time zone id; migrationSeed is
        // always null from this service.
        var sundayFamily = new HashSet<DayOfWeek>
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday
        };
        return await _repository.AdvanceWorkdayStreakFromUsageAsync(
            today,
            nowUtc,
            zone.Id,
            sundayFamily,
            collectionAvailable,
            migrationSeed: null,
            cancellationToken);
    }

    public async Task<PersonalUsageSnapshot> GetSnapshotAsync(
        DateTimeOffset? detailStartUtc = null,
        DateTimeOffset? detailEndUtc = null,
        CancellationToken cancellationToken = default)
    {
        var repositorySnapshot = await _repository.GetCurrentUsageSnapshotAsync(
            detailStartUtc, detailEndUtc, cancellationToken);
        // The sort key falls back from completion to recording stop to recording start, so rows
        // missing later timestamps still sort by the latest one they have.
        var sessions = repositorySnapshot.Sessions
            .OrderBy(row => row.CompletedAtUtc ?? row.RecordingStoppedAtUtc
                ?? row.RecordingStartedAtUtc)
            .ToArray();
        var distributions = sessions
            .Select(UsageTimeDistribution.Distribute)
            .ToArray();
        // The duration count takes only rows missing both active speech and captured audio
        // duration, and the last two counts come from distributions marked Estimated and
        // Unavailable.
        var completeness = new PersonalUsageCompleteness(
            sessions.Length,
            sessions.Count(row => row.Precision == UsageRecordPrecision.LegacyReconstructed),
            sessions.Count(row => row.ActiveSpeechDurationSeconds is null
                && row.CapturedAudioDurationSeconds is null),
            sessions.Count(row => row.WordCount is null),
            sessions.Count(row => row.TimeSavedSeconds is null),
            distributions.Count(result =>
                result.Availability == UsageDistributionAvailability.Estimated),
            distributions.Count(result =>
                result.Availability == UsageDistributionAvailability.Unavailable));
        // The snapshot time is taken here, after the read and the counts, not from the repository.
        return new PersonalUsageSnapshot(
            sessions,
            repositorySnapshot.Totals,
            repositorySnapshot.Reliability,
            completeness,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// True only for terminal rows whose outcome is Completed or Empty; the or-pattern binds to
    /// Outcome, so Terminal is required in both cases.
    /// </summary>
    internal static bool IsCurrentUsageEligible(UsageSessionRecord row)
        => row.LifecycleState == UsageLifecycleState.Terminal
           && row.Outcome is UsageSessionOutcome.Completed
               or UsageSessionOutcome.Empty;
}
