/*
 * Records that group per-user usage figures: how many sessions had missing or estimated data, and
 * summed totals of sessions, words, speaking time and time saved.
 */
namespace Lorsabex.Core.Usage;

public sealed record PersonalUsageCompleteness(
    int EligibleSessions,
    int LegacyReconstructedSessions,
    int MissingDurationSessions,
    int MissingWordCountSessions,
    int MissingTimeSavedSessions,
    int EstimatedTimeDistributionSessions,
    int UnavailableTimeDistributionSessions);

public sealed record PersonalUsageTotals(
    int SessionCount,
    long WordCount,
    double SpeakingDurationSeconds,
    double TimeSavedSeconds);
