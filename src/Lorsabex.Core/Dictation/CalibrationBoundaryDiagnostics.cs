/*
 * Reconciles the profile outcomes of calibration samples into diagnostic counts and durations.
 * AnalyzeSample checks that one sample's outcome counts and durations are consistent, normalizes
 * and de-duplicates its transcripts, and counts how many differ from the baseline profile's
 * transcript. The accumulator adds those per-sample results and per-profile figures into running
 * session totals, merging profiles by ID case-insensitively. Snapshot copies the totals into an
 * immutable record with profiles ordered by ID. The accumulator holds no locks, and Snapshot reads
 * the same fields that AddSample writes.
 */
namespace Lorsabex.Core.Dictation;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Deterministic rule-set evaluation for candidate discovery in replayed human calibration captures.
/// </summary>
public sealed record CalibrationBoundaryDiscoveryBenchmarkResult(
    int HumanCaptureCount,
    int BaselineCandidateCount,
    int AugmentedCandidateCount,
    int AdditionalCandidateCount,
    int BaselinePreselectedCandidateCount,
    int AugmentedPreselectedCandidateCount,
    int AdditionalPreselectedCandidateCount);

/// <summary>
/// Pure preparation and reconciliation diagnostics for controlled calibration-capture parallelism.
/// These values do not affect dictation latency, queues, model threads, or candidate approval.
/// </summary>
public static class CalibrationBoundaryDiagnostics
{
    /// <summary>
    /// Profile whose normalized transcript is the baseline; matching transcripts are not new discovery.
    /// </summary>
    public const string BaselineProfileId = "tight";

    /// <summary>
    /// Reconciles one completed sample. Exact normalized duplicates are counted once;
    /// candidate amplification is undefined when no distinct baseline transcript exists.
    /// </summary>
    public static CalibrationBoundarySampleDiagnostics AnalyzeSample(
        int configuredProfileCount,
        int attemptedProfileCount,
        int successfulProfileCount,
        int failedProfileCount,
        int cancelledProfileCount,
        IReadOnlyList<CalibrationBoundaryTranscript> nonBlankTranscripts,
        TimeSpan totalAsrDuration,
        TimeSpan totalProcessingDuration,
        string baselineProfileId = BaselineProfileId)
    {
        // Only the list itself is null-checked; its items are dereferenced below without a check.
        ArgumentNullException.ThrowIfNull(nonBlankTranscripts);

        if (configuredProfileCount < 1)
            throw new ArgumentOutOfRangeException(nameof(configuredProfileCount));

        if (attemptedProfileCount < 0 ||
            successfulProfileCount < 0 ||
            failedProfileCount < 0 ||
            cancelledProfileCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(attemptedProfileCount));
        }

        // Every attempt must end in exactly one outcome, e.g. 4 attempted = 2 successful + 1
        // failed + 1 cancelled.
        if (successfulProfileCount + failedProfileCount + cancelledProfileCount !=
            attemptedProfileCount)
        {
            throw new ArgumentException(
                "Successful, failed, and cancelled profile counts must equal attempted profile count.");
        }

        // Fewer attempts than configured profiles is allowed, but never more.
        if (attemptedProfileCount > configuredProfileCount)
            throw new ArgumentOutOfRangeException(nameof(attemptedProfileCount));

        if (totalAsrDuration < TimeSpan.Zero || totalProcessingDuration < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(totalAsrDuration));

        // Transcripts that normalize to empty are dropped and case-only variants collapse, so
        // normalized forms "Hello", "hello" and "" yield one distinct transcript.
        var normalized = nonBlankTranscripts
            .Select(static item => TranscriptTransformationPipeline.Normalize(item.Transcript))
            .Where(static item => item.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Only the first entry whose profile ID matches, ignoring case, is used as the baseline.
        var baseline = nonBlankTranscripts.FirstOrDefault(
            item => string.Equals(
                item.ProfileId,
                baselineProfileId,
                StringComparison.OrdinalIgnoreCase));
        // A missing baseline becomes the empty string, which the next step treats as no baseline.
        var baselineTranscript = baseline is null
            ? string.Empty
            : TranscriptTransformationPipeline.Normalize(baseline.Transcript);
        // A baseline entry whose transcript normalizes to empty also counts as absent.
        var hasBaselineProfile = baselineTranscript.Length > 0;
        // Counts distinct transcripts that differ from the baseline, ignoring case: distinct {"a",
        // "b", "c"} with baseline "b" gives 2. The value is null rather than 0 without a baseline,
        // so "unknown" stays separate from "nothing new".
        var additionalDistinctTranscripts = hasBaselineProfile
            ? normalized.Count(item => !string.Equals(
                item,
                baselineTranscript,
                StringComparison.OrdinalIgnoreCase))
            : (int?)null;
        var amplificationFactor = hasBaselineProfile
            ? normalized.Length / 1.0
            : (double?)null;

        // The non-blank count is the raw input length, so it can exceed the distinct count even
        // when some entries normalized to empty.
        return new CalibrationBoundarySampleDiagnostics(
            configuredProfileCount,
            attemptedProfileCount,
            successfulProfileCount,
            failedProfileCount,
            cancelledProfileCount,
            nonBlankTranscripts.Count,
            normalized.Length,
            hasBaselineProfile,
            additionalDistinctTranscripts,
            amplificationFactor,
            totalAsrDuration,
            totalProcessingDuration);
    }
}

/// <summary>
/// Mutable aggregate for diagnostics emitted by one harness session.
/// Callers are responsible for serializing writes.
/// </summary>
public sealed class CalibrationBoundarySessionDiagnosticsAccumulator
{
    /// <summary>
    /// Profile IDs differing only in case, such as "Tight" and "tight", share one entry.
    /// </summary>
    private readonly Dictionary<string, MutableProfile> _profiles =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Running totals only grow through AddSample and are never reset, so one accumulator covers
    /// exactly one session.
    /// </summary>
    private int _humanSamplesProcessed;
    private int _acceptedHumanSamples;
    private int _profileAttempts;
    private int _profileSuccesses;
    private int _profileFailures;
    private int _profileCancellations;
    private int _nonBlankTranscripts;
    private int _distinctTranscripts;
    private int _samplesWithAdditionalDiscovery;
    private int _additionalDistinctTranscripts;
    private TimeSpan _totalAsrDuration;
    private TimeSpan _totalProcessingDuration;

    /// <summary>
    /// Adds one completed dataset sample to the session totals.
    /// Duplicate transcripts across calibration phases intentionally count again
    /// because this reports the measurement effort exercised in the session.
    /// </summary>
    public void AddSample(
        CalibrationBoundarySampleDiagnostics sample,
        IReadOnlyList<CalibrationBoundaryProfileDiagnostics> profiles,
        bool accepted)
    {
        ArgumentNullException.ThrowIfNull(sample);
        ArgumentNullException.ThrowIfNull(profiles);

        // Every sample counts as processed whether or not it was accepted.
        _humanSamplesProcessed++;
        if (accepted)
            _acceptedHumanSamples++;

        _profileAttempts += sample.AttemptedProfileCount;
        _profileSuccesses += sample.SuccessfulProfileCount;
        _profileFailures += sample.FailedProfileCount;
        _profileCancellations += sample.CancelledProfileCount;
        _nonBlankTranscripts += sample.NonBlankTranscriptCount;
        _distinctTranscripts += sample.DistinctTranscriptCount;

        // A null count compares as not greater than zero, so samples without a baseline never
        // count as discovery.
        if (sample.AdditionalDistinctTranscriptCount > 0)
            _samplesWithAdditionalDiscovery++;

        // Samples without a baseline add nothing to the additional-transcript total.
        _additionalDistinctTranscripts += sample.AdditionalDistinctTranscriptCount ?? 0;
        _totalAsrDuration += sample.TotalAsrDuration;
        _totalProcessingDuration += sample.TotalProcessingDuration;

        foreach (var item in profiles)
        {
            // A profile gets its entry the first time it appears, and later samples add to that
            // entry.
            if (!_profiles.TryGetValue(item.ProfileId, out var mutable))
            {
                mutable = new MutableProfile();
                _profiles.Add(item.ProfileId, mutable);
            }

            // These additions reach the stored entry because MutableProfile is a class held by
            // reference.
            mutable.Attempted += item.AttemptedCount;
            mutable.Successful += item.SuccessfulCount;
            mutable.Failed += item.FailedCount;
            mutable.Cancelled += item.CancelledCount;
            mutable.NonBlank += item.NonBlankTranscriptCount;
            mutable.AsrDuration += item.TotalAsrDuration;
        }
    }

    /// <summary>
    /// Produces a deterministic read-only snapshot sorted by profile ID.
    /// </summary>
    public CalibrationBoundarySessionDiagnostics Snapshot()
    {
        // Keys are unique under the same case-insensitive comparer used for sorting, so no two
        // profiles tie and the order is the same on every call.
        var profiles = _profiles
            .Select(static item => new CalibrationBoundaryProfileDiagnostics(
                item.Key,
                item.Value.Attempted,
                item.Value.Successful,
                item.Value.Failed,
                item.Value.Cancelled,
                item.Value.NonBlank,
                item.Value.AsrDuration))
            .OrderBy(static item => item.ProfileId, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The profile list is a fresh array, but the scalar totals are read directly without
        // synchronization, so a concurrent AddSample can make them disagree with each other.
        return new CalibrationBoundarySessionDiagnostics(
            _humanSamplesProcessed,
            _acceptedHumanSamples,
            _profileAttempts,
            _profileSuccesses,
            _profileFailures,
            _profileCancellations,
            _nonBlankTranscripts,
            _distinctTranscripts,
            _samplesWithAdditionalDiscovery,
            _additionalDistinctTranscripts,
            _totalAsrDuration,
            _totalProcessingDuration,
            profiles);
    }

    /// <summary>
    /// Holds public mutable fields so AddSample can add to a looked-up entry in place without
    /// writing it back to the dictionary.
    /// </summary>
    private sealed class MutableProfile
    {
        public int Attempted;
        public int Successful;
        public int Failed;
        public int Cancelled;
        public int NonBlank;
        public TimeSpan AsrDuration;
    }
}
