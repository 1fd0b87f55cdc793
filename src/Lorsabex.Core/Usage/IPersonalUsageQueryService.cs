/*
 * Query contract for dashboard personal usage, covering daily and workday streaks, a usage
 * snapshot over an optional detail range, and a change event.
 */
namespace Lorsabex.Core.Usage;

/// <summary>Single local/test query owner for Dashboard personal usage.</summary>
public interface IPersonalUsageQueryService
{
    event EventHandler? UsageChanged;
    /// <summary>
    /// collectionAvailable defaults to true, so callers must pass false explicitly when usage
    /// collection is unavailable.
    /// </summary>
    Task<DailyStreakSummary> GetDailyStreakAsync(
        DateOnly today,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default);
    Task<WorkdayStreakSnapshot> GetWorkdayStreakAsync(
        DateTimeOffset nowUtc,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default);
    Task<WorkdayStreakResult> AdvanceWorkdayStreakAsync(
        DateTimeOffset nowUtc,
        bool collectionAvailable = true,
        CancellationToken cancellationToken = default);
    Task<PersonalUsageSnapshot> GetSnapshotAsync(
        DateTimeOffset? detailStartUtc = null,
        DateTimeOffset? detailEndUtc = null,
        CancellationToken cancellationToken = default);
}
