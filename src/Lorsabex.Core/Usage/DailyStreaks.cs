namespace Lorsabex.Core.Usage;

/// <param name="ContributingSessions">
/// Source-visible sessions supporting the aggregate. Legacy partial totals can raise this above
/// <see cref="RecordedWords" />; display code must keep the total and coverage provenances apart.
/// </param>
/// <param name="EstimatedReclaimedSeconds">
/// A supplied reference-rate estimate. Never derive it by subtracting playback duration from
/// wall-clock duration.
/// </param>
public sealed record DailyStreakDay(
    DateOnly LocalDate,
    long RecordedWords,
    int ContributingSessions,
    DailyStreakQualification Qualification,
    double? EstimatedReclaimedSeconds,
    DailyStreakEvidence Evidence);

/// <summary>
/// Natural-day coverage separate from the dated records. A failed or absent indexer does not prove
/// that the day had no activity, and undated/legacy rows must not become invented calendar days.
/// </summary>
/// <param name="CollectionUnavailableDates">
/// Days whose indexing was affected by a system, security, storage, unsupported-source, or read failure.
/// A missing indexer also marks the entire summary unavailable.
/// </param>
public sealed record DailyStreakObservation(
    DateOnly StartedOn,
    IReadOnlySet<DateOnly> CollectionUnavailableDates);

/// <summary>Completion-time data used to derive a current and conservative best-known day streak.</summary>
/// <param name="RecordedDays">
/// Job days exactly ordered from oldest to newest. Missing days are a gap; do not synthesise rows.
/// Glance sessions may contribute to display/archive totals without appearing here.
/// </param>
/// <param name="ProtectedDates">
/// Days already protected by an explicit locally visible freeze or by an active collection grace.
/// <see cref="DailyStreakObservation.CollectionUnavailableDates"/> supplies transient failed-indexer days.
/// </param>
/// <param name="AvailableFreezes">
/// Protections that can still be applied. An OS (de)activation failure can restore this; crossing a
/// calibrated tier restores at most one freeze the streak used.
/// </param>
/// <param name="IsLongestRetainedStreakExact">
/// Derived stored bests are migrated from completion `[best - 2, best]` intervals and must be false
/// even when intervals touch or overlap. Only a value verified for every persisted best is exact.
/// </param>
/// <param name="HasUndatedOrLegacySessions">
/// Affected to-date display ranges are reported unavailable instead of reported as zero.
/// </param>
/// <param name="UncertainCompletions">Completion instants, empty, or null when established only as an older upper bound.</param>
/// <param name="Observation">
/// Required whenever marking observation-degraded. A `false` claim must name the completed natural
/// days that were affected by concurrent activity; a `true` claim must include current completions.
/// </param>
/// A non-empty activity-uncertainty list must not contain null; callers must resolve or omit missing timestamps first.
public sealed record DailyStreakSummary(
    IReadOnlyList<DailyStreakDay> RecordedDays,
    int? CurrentCalendarDayStreak,
    int LongestVerifiedRetainedStreak,
    bool IsLongestRetainedStreakExact,
    bool HasUndatedOrLegacySessions,
    DateOnly Today,
    IReadOnlyList<DateTimeOffset?> UncertainCompletions,
    IReadOnlySet<DateOnly> ProtectedDates,
    int AvailableFreezes)
{
    public const int RuleVersion = 1;
    public const int QualifyingWords = 50;

    /// <summary>
    /// Order must stay ascending by Days, since the tier lookups below take the last or first
    /// match. Every Days value must be positive, because 0 marks the default entry returned when no
    /// tier matches.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, int Days)> Tiers =
    [
        ("spark",   1),
        ("flame",   7),
        ("blaze",   14),
        ("inferno", 30),
        ("phoenix", 90),
        ("eternal", 365),
    ];

    /// <summary>Omitted by default for older deserialisers; present-tense consumers must check it explicitly.</summary>
    public DailyStreakObservation Observation { get; init; }

    /// <summary>
    /// A null streak compares false against every tier, so no tier matches and the default entry's
    /// null Id is returned. A streak of 0 also gives null; 20 gives "blaze".
    /// </summary>
    public string? CurrentTierId =>
        Tiers.LastOrDefault(tier => tier.Days <= CurrentCalendarDayStreak).Id;
    /// <summary>
    /// Unlike the current tier, a null streak counts as 0 here, so the next tier is "spark". From
    /// 365 upward no tier is higher, and the result is null.
    /// </summary>
    public string? NextTierId =>
        Tiers.FirstOrDefault(tier => tier.Days > CurrentCalendarDayStreak.GetValueOrDefault()).Id;
    /// <summary>
    /// The Days &gt; 0 check catches the default entry from a streak of 365 or more and returns
    /// null instead of a negative count. A null streak also gives null. For example, 20 gives 30 -
    /// 20 = 10.
    /// </summary>
    public int? DaysToNextTier =>
        CurrentCalendarDayStreak is { } current
        && Tiers.FirstOrDefault(tier => tier.Days > current) is var next
        && next.Days > 0 ? next.Days - current : null;
}
