/*
 * Declares the immutable record types for a workday streak: a versioned policy with one preset,
 * the per-day input, a streak event, a per-day result and a seed of starting counters. Records
 * compare by value, and every one of these exposes only init-only positional properties.
 */
namespace Lorsabex.Core.Usage;

public sealed record WorkdayStreakPolicy(
    int Version,
    int QualifyingWords,
    int MaximumFreezeCredits,
    int StarterFreezeCredits,
    int QualifyingDaysPerEarnedFreeze,
    TimeSpan SynchronizationGrace,
    TimeSpan AtRiskLeadTime)
{
    /// <summary>
    /// The single preset policy is version 1 with a 50-word threshold, a two-credit cap, one
    /// starter credit, one credit per five qualifying days, 10 minutes of grace and 4 hours of lead
    /// time.
    /// </summary>
    public static WorkdayStreakPolicy Mvp { get; } = new(
        Version: 1,
        QualifyingWords: 50,
        MaximumFreezeCredits: 2,
        StarterFreezeCredits: 1,
        QualifyingDaysPerEarnedFreeze: 5,
        SynchronizationGrace: TimeSpan.FromMinutes(10),
        AtRiskLeadTime: TimeSpan.FromHours(4));
}

public sealed record WorkdayStreakInput(
    DateOnly LocalDate,
    string EffectiveTimeZoneId,
    bool IsEligible,
    long RecordedWords,
    bool EvidenceComplete,
    DateTimeOffset EndUtc,
    bool CollectionAvailable = true);

public sealed record WorkdayStreakEvent(
    string Id,
    DateOnly LocalDate,
    WorkdayStreakEventType Type,
    int CreditDelta,
    int PolicyVersion);

public sealed record WorkdayStreakDayResult(
    DateOnly LocalDate,
    WorkdayStreakDayStatus Status,
    int ActiveRunLength,
    int CreditsAfterDay);

public sealed record WorkdayStreakSeed(
    int CurrentActiveDays,
    int LongestActiveDays,
    int FreezeCredits,
    int ActiveDaysTowardNextFreeze,
    bool StarterGranted)
{
    /// <summary>
    /// A seed with all counters at zero and StarterGranted false.
    /// </summary>
    public static WorkdayStreakSeed Empty { get; } = new(
        CurrentActiveDays: 0,
        LongestActiveDays: 0,
        FreezeCredits: 0,
        ActiveDaysTowardNextFreeze: 0,
        StarterGranted: false);
}
