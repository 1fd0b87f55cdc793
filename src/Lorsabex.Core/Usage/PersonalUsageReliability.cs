/*
 * Derives completion and insertion rates from raw counts, returning null for each rate until its
 * own attempt count reaches the minimum sample, and sums four init-only outcome counts separately.
 */
namespace Lorsabex.Core.Usage;

/// <summary>
/// Exposes completion and insertion reliability without weakening failure or sample-size visibility.
/// </summary>
public sealed record PersonalUsageReliability(int AttemptCount, int CompletionCount, int InsertionAttemptCount, int InsertionSuccessCount)
{
    /// <summary>
    /// Both rates use this threshold, so 4 attempts with 4 completions give a null rate rather than
    /// 1.0.
    /// </summary>
    public const int MinimumSampleSize = 5;
    public bool IsCompletionRateAvailable => AttemptCount >= MinimumSampleSize;

    public bool IsInsertionSuccessRateAvailable => InsertionAttemptCount >= MinimumSampleSize;

    /// <summary>
    /// A zero attempt count is below the minimum, so the division never runs with a zero divisor.
    /// </summary>
    public double? CompletionRate => IsCompletionRateAvailable ? (double)CompletionCount / AttemptCount : null;

    public double? InsertionSuccessRate => IsInsertionSuccessRateAvailable ? (double)InsertionSuccessCount / InsertionAttemptCount : null;

    public int FailedCount { get; init; }

    public int CancelledCount { get; init; }

    public int BlockedCount { get; init; }

    public int InterruptedCount { get; init; }

    public int UnsuccessfulAttemptCount => FailedCount + CancelledCount + BlockedCount + InterruptedCount;
}
