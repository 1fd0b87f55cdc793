/*
 * Persistence contract for usage sessions and the streak and totals projections read from them. A
 * session is inserted, can have its stop boundary recorded, and is completed with one terminal
 * record. Reads cover single sessions, lists, streak sources, totals and snapshots. Workday
 * streaks advance from either caller-supplied days or stored usage. Every member returns a Task
 * and takes an optional cancellation token.
 */
namespace Lorsabex.Core.Usage;

/// <summary>Persistence boundary for the single current usage read model.</summary>
public interface IUsageSessionRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task InsertAsync(UsageSessionRecord session, CancellationToken cancellationToken = default);

    /// <summary>Durably records the observation boundary while the attempt may still be finalizing.</summary>
    Task RecordStopAsync(
        string sessionId,
        DateTimeOffset stoppedAtUtc,
        double? capturedAudioDurationSeconds,
        double? activeSpeechDurationSeconds,
        CancellationToken cancellationToken = default);

    /// <summary>Atomically projects and completes the current mutable session with one terminal state.</summary>
    Task CompleteAsync(UsageSessionRecord terminalSession, CancellationToken cancellationToken = default);
    /// <summary>
    /// The recovery time is passed in by the caller, and an int count is returned.
    /// </summary>
    Task<int> RecoverInterruptedAsync(DateTimeOffset recoveredAtUtc, CancellationToken cancellationToken = default);

    /// <summary>Seeds current usage once from legacy/imported transcript evidence when current data is empty.</summary>
    Task<LegacyUsageMigrationResult> MigrateLegacyHistoryAsync(
        LegacyUsageMigrationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a session that is not returned.
    /// </summary>
    Task<UsageSessionRecord?> GetByIdAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UsageSessionRecord>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UsageSessionRecord>> GetCurrentUsageSessionsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DailyStreakSourceSession>> GetDailyStreakSourceAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the calendar day and an availability flag, separately from the summary query, which
    /// also receives collectionAvailable.
    /// </summary>
    Task ObserveStreakCollectionAvailabilityAsync(
        DateOnly today,
        bool available,
        CancellationToken cancellationToken = default);
    Task<DailyStreakSummary> GetDailyStreakSummaryAsync(
        DateOnly today,
        bool collectionAvailable,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike GetDailyStreakSummaryAsync, this takes no collectionAvailable flag.
    /// </summary>
    Task<DailyStreakSummary> GetDailyStreakActivityAsync(
        DateOnly today,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Advances the streak from caller-supplied observed days; the migration seed is optional and
    /// defaults to null.
    /// </summary>
    Task<WorkdayStreakResult> AdvanceWorkdayStreakAsync(
        IReadOnlyList<WorkdayStreakInput> observedDays,
        DateTimeOffset nowUtc,
        WorkdayStreakSeed? migrationSeed = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Advances the streak from stored usage instead, so the caller supplies the day, the time zone
    /// id, the eligible weekdays and the collection flag.
    /// </summary>
    Task<WorkdayStreakResult> AdvanceWorkdayStreakFromUsageAsync(
        DateOnly today,
        DateTimeOffset nowUtc,
        string effectiveTimeZoneId,
        IReadOnlySet<DayOfWeek> eligibleWeekdays,
        bool collectionAvailable,
        WorkdayStreakSeed? migrationSeed = null,
        CancellationToken cancellationToken = default);
    Task<PersonalUsageTotals> GetCurrentUsageTotalsAsync(
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Both detail bounds default to null, as in IPersonalUsageQueryService.GetSnapshotAsync, but
    /// this returns the repository snapshot type.
    /// </summary>
    Task<PersonalUsageRepositorySnapshot> GetCurrentUsageSnapshotAsync(
        DateTimeOffset? detailStartUtc = null,
        DateTimeOffset? detailEndUtc = null,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, double>> GetLifetimeCarryForwardsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a UTC cutoff and returns an int count.
    /// </summary>
    Task<int> DeleteBeforeAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default);
    Task ResetAllAsync(DateTimeOffset resetAtUtc, CancellationToken cancellationToken = default);
}
