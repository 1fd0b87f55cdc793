/*
 * Enumerations for daily and workday streak evidence, qualification, overall and per-day status,
 * and streak event types.
 */
namespace Lorsabex.Core.Usage;

/// <summary>
/// Exact comes first, so it is the zero default for this enum.
/// </summary>
public enum DailyStreakEvidence
{
    Exact,
    Partial,
    Unavailable
}

public enum DailyStreakQualification
{
    Qualified,
    Protected,
    BelowThreshold,
    NoQualifyingUsageRecorded,
    Unknown
}

public enum WorkdayStreakStatus
{
    NotStarted,
    Active,
    AtRiskCovered,
    AtRiskUncovered,
    Protected,
    Ended,
    PendingEvidence,
    CollectionUnavailable
}

public enum WorkdayStreakDayStatus
{
    Active,
    Protected,
    Missed,
    Rest,
    Pending,
    Unavailable
}

public enum WorkdayStreakEventType
{
    StarterGranted,
    Earned,
    Consumed,
    StreakEnded
}
