/*
 * Replays a contiguous run of local-day snapshots, oldest first, on top of a seed state to compute
 * a workday streak, freeze credits and an overall status. Calculate first checks the policy, the
 * seed, the evaluation instant and the input. It then walks the days with running counters for the
 * active streak, the longest streak, freeze credits and progress toward the next freeze. Each day
 * yields one day result, and credit changes or a streak ending also yield events built by Event.
 * The walk stops at the first unresolved day, which marks that day and every later day as pending
 * or rest without changing any counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorsabex.Core.Usage;

public sealed record WorkdayStreakResult(
    IReadOnlyList<WorkdayStreakDayResult> Days,
    IReadOnlyList<WorkdayStreakEvent> Events,
    int CurrentActiveDays,
    int LongestActiveDays,
    int FreezeCredits,
    int ActiveDaysTowardNextFreeze,
    WorkdayStreakStatus Status);

public static class WorkdayStreakEngine
{
    public static WorkdayStreakResult Calculate(
        IEnumerable<WorkdayStreakInput> input,
        DateTimeOffset nowUtc,
        WorkdayStreakPolicy? policy = null,
        WorkdayStreakSeed? seed = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        policy ??= WorkdayStreakPolicy.Mvp;
        ValidatePolicy(policy);
        seed ??= WorkdayStreakSeed.Empty;
        ValidateSeed(seed, policy);
        if (nowUtc.Offset != TimeSpan.Zero) throw new ArgumentException("The evaluation instant must be UTC.", nameof(nowUtc));

        var days = input.OrderBy(day => day.LocalDate).ToArray();
        for (var index = 0; index < days.Length; index++)
        {
            var day = days[index];
            // Sorting and then requiring each DayNumber to be the previous one plus one rejects
            // both gaps and duplicate dates. For example, the dates 3, 4, 4 fail on the second 4.
            if (index > 0 && day.LocalDate.DayNumber != days[index - 1].LocalDate.DayNumber + 1)
            {
                throw new ArgumentException("Streak input must contain every local date once.", nameof(input));
            }
            if (day.RecordedWords < 0 || string.IsNullOrWhiteSpace(day.EffectiveTimeZoneId) || day.EndUtc.Offset != TimeSpan.Zero)
            {
                throw new ArgumentException("Streak input contains an invalid local-day snapshot.", nameof(input));
            }
        }

        var results = new List<WorkdayStreakDayResult>(days.Length);
        var events = new List<WorkdayStreakEvent>();
        var active = seed.CurrentActiveDays;
        var longest = seed.LongestActiveDays;
        var freezes = seed.FreezeCredits;
        var toward = seed.ActiveDaysTowardNextFreeze;
        var starterGranted = seed.StarterGranted;
        // The counters continue from the seed. A seed with 5 current active days therefore reports
        // Active status even if every input day is a rest day.
        var status = active > 0 ? WorkdayStreakStatus.Active : WorkdayStreakStatus.NotStarted;

        for (var index = 0; index < days.Length; index++)
        {
            var day = days[index];
            if (!day.IsEligible)
            {
                results.Add(new(day.LocalDate, WorkdayStreakDayStatus.Rest, active, freezes));
                continue;
            }
            // An eligible day without collection leaves the streak and freezes unchanged. It still
            // sets the overall status, which stays until a later day overrides it.
            if (!day.CollectionAvailable)
            {
                results.Add(new(day.LocalDate, WorkdayStreakDayStatus.Unavailable, active, freezes));
                status = WorkdayStreakStatus.CollectionUnavailable;
                continue;
            }

            if (day.RecordedWords >= policy.QualifyingWords)
            {
                active++;
                longest = Math.Max(longest, active);
                // The first qualifying day ever adds the starter credits, capped at the maximum,
                // and does not count toward an earned freeze. Later qualifying days increment
                // toward. Reaching the threshold resets it to zero even when the cap blocks the
                // new credit.
                if (!starterGranted)
                {
                    starterGranted = true;
                    freezes = Math.Min(policy.MaximumFreezeCredits, freezes + policy.StarterFreezeCredits);
                    events.Add(Event(day, WorkdayStreakEventType.StarterGranted, policy.StarterFreezeCredits, policy));
                }
                else if (++toward == policy.QualifyingDaysPerEarnedFreeze)
                {
                    toward = 0;
                    if (freezes < policy.MaximumFreezeCredits)
                    {
                        freezes++;
                        events.Add(Event(day, WorkdayStreakEventType.Earned, 1, policy));
                    }
                }
                results.Add(new(day.LocalDate, WorkdayStreakDayStatus.Active, active, freezes));
                status = WorkdayStreakStatus.Active;
                continue;
            }

            // A short day is unresolved while its evidence is incomplete or its end plus the grace
            // period has not passed. The status becomes PendingEvidence once the grace has passed
            // with evidence still incomplete. It becomes an at-risk value when a live streak is
            // inside the lead time before the day ends. Otherwise it keeps its previous value.
            if (!day.EvidenceComplete || nowUtc < day.EndUtc + policy.SynchronizationGrace)
            {
                results.Add(new(day.LocalDate, WorkdayStreakDayStatus.Pending, active, freezes));
                status = !day.EvidenceComplete && nowUtc >= day.EndUtc + policy.SynchronizationGrace ? WorkdayStreakStatus.PendingEvidence :
                    active > 0 && nowUtc >= day.EndUtc - policy.AtRiskLeadTime && nowUtc < day.EndUtc ?
                    (freezes > 0 ? WorkdayStreakStatus.AtRiskCovered : WorkdayStreakStatus.AtRiskUncovered) : status;
                for (var next = index + 1; next < days.Length; next++)
                    results.Add(new(days[next].LocalDate, days[next].IsEligible ? WorkdayStreakDayStatus.Pending : WorkdayStreakDayStatus.Rest, active, freezes));
                break;
            }

            // A resolved short day spends one freeze and keeps the streak count unchanged. Without
            // a live streak or a credit it counts as a miss, and StreakEnded is emitted only if a
            // streak was running.
            if (active > 0 && freezes > 0)
            {
                freezes--;
                events.Add(Event(day, WorkdayStreakEventType.Consumed, -1, policy));
                results.Add(new(day.LocalDate, WorkdayStreakDayStatus.Protected, active, freezes));
                status = WorkdayStreakStatus.Protected;
            }
            else
            {
                if (active > 0) { events.Add(Event(day, WorkdayStreakEventType.StreakEnded, 0, policy)); status = WorkdayStreakStatus.Ended; }
                active = 0;
                results.Add(new(day.LocalDate, WorkdayStreakDayStatus.Missed, active, freezes));
            }
        }

        return new(results, events, active, longest, freezes, toward, status);
    }

    /// <summary>
    /// Event ids combine the policy version, the date and the event type. The same day and type
    /// therefore give the same id on every run under one policy version.
    /// </summary>
    private static WorkdayStreakEvent Event(WorkdayStreakInput day, WorkdayStreakEventType type, int delta, WorkdayStreakPolicy policy) =>
        new($"workday-streak:v{policy.Version}:{day.LocalDate:yyyy-MM-dd}:{type}", day.LocalDate, type, delta, policy.Version);

    private static void ValidatePolicy(WorkdayStreakPolicy policy)
    {
        // The per-freeze threshold must be positive because toward is compared for equality after
        // it increments from zero.
        if (policy.Version <= 0
            || policy.QualifyingWords <= 0
            || policy.MaximumFreezeCredits <= 0
            || policy.StarterFreezeCredits < 0
            || policy.StarterFreezeCredits > policy.MaximumFreezeCredits
            || policy.QualifyingDaysPerEarnedFreeze <= 0
            || policy.SynchronizationGrace < TimeSpan.Zero
            || policy.AtRiskLeadTime < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(policy));
        }
    }

    private static void ValidateSeed(WorkdayStreakSeed seed, WorkdayStreakPolicy policy)
    {
        // A seed without the starter grant must have zero streak, credits and progress, though its
        // longest count is free. Progress must stay below the earned-freeze threshold.
        if (seed.CurrentActiveDays < 0
            || seed.LongestActiveDays < seed.CurrentActiveDays
            || seed.FreezeCredits < 0
            || seed.FreezeCredits > policy.MaximumFreezeCredits
            || seed.ActiveDaysTowardNextFreeze < 0
            || seed.ActiveDaysTowardNextFreeze >= policy.QualifyingDaysPerEarnedFreeze
            || (!seed.StarterGranted && (seed.CurrentActiveDays > 0 || seed.FreezeCredits > 0 || seed.ActiveDaysTowardNextFreeze > 0)))
        {
            throw new ArgumentOutOfRangeException(nameof(seed));
        }
    }
}
