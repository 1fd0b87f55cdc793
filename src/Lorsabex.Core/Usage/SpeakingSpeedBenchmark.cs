/*
 * Turns dictation recordings, or totals that were already summed, into a words-per-minute rate, a
 * percentile and a band label from a versioned benchmark model. Both public entry points fill in
 * the default model and policy, run Validate, and then compare the totals against the policy's
 * minimums. Totals that fail produce an ineligible result that still reports the counts. Totals
 * that pass go to CreateResult, which computes the rate, maps it through InterpolatePercentile and
 * picks the band label.
 */
namespace Lorsabex.Core.Usage;

public static class SpeakingSpeedBenchmarkCalculator
{
    public static SpeakingSpeedBenchmarkResult CalculateAggregate(
        int recordingCount,
        long wordCount,
        double activeSpeechSeconds,
        SpeakingSpeedBenchmarkModel? model = null,
        SpeakingSpeedEligibilityPolicy? policy = null)
    {
        model ??= SpeakingSpeedBenchmarkModel.TypicalDictationV1;
        policy ??= SpeakingSpeedEligibilityPolicy.Default;
        Validate(model, policy);

        // Validate requires every threshold to be positive, so a negative count or duration always
        // fails this check. A non-finite duration is also rejected here, before it can reach the
        // division in CreateResult.
        if (
            recordingCount < policy.MinimumEligibleRecordings ||
            wordCount < policy.MinimumTotalWords ||
            !double.IsFinite(activeSpeechSeconds) ||
            activeSpeechSeconds < policy.MinimumTotalActiveSpeechSeconds)
        {
            // The ineligible result reports negative inputs as zero, and a NaN or infinite
            // duration as zero seconds.
            return new SpeakingSpeedBenchmarkResult(
                false,
                null,
                null,
                string.Empty,
                Math.Max(0, recordingCount),
                Math.Max(0L, wordCount),
                double.IsFinite(activeSpeechSeconds) ? Math.Max(0d, activeSpeechSeconds) : 0d,
                model.Version);
        }

        return CreateResult(recordingCount, wordCount, activeSpeechSeconds, model);
    }

    public static SpeakingSpeedBenchmarkResult Calculate(
        IEnumerable<UsageSessionRecord> recordings,
        SpeakingSpeedBenchmarkModel? model = null,
        SpeakingSpeedEligibilityPolicy? policy = null)
    {
        model ??= SpeakingSpeedBenchmarkModel.TypicalDictationV1;
        policy ??= SpeakingSpeedEligibilityPolicy.Default;
        Validate(model, policy);

        // A null sequence is treated as empty. A recording counts only if it is terminal and
        // completed, has exact precision, has at least one word and a finite positive active
        // duration, and meets both per-recording minimums.
        var eligible = (recordings ?? [])
            .Where(recording =>
                recording.LifecycleState == UsageLifecycleState.Terminal &&
                recording.Outcome == UsageSessionOutcome.Completed &&
                recording.Precision == UsageRecordPrecision.Exact &&
                recording.WordCount is >= 1 &&
                recording.ActiveSpeechDurationSeconds is > 0 and var activeSeconds &&
                double.IsFinite(activeSeconds) &&
                recording.WordCount.Value >= policy.MinimumWordsPerRecording &&
                recording.ActiveSpeechDurationSeconds.Value >= policy.MinimumActiveSpeechSecondsPerRecording)
            .ToArray();
        // Words are widened to long before summing, so many large recordings cannot overflow an
        // int total.
        var words = eligible.Sum(recording => (long)recording.WordCount!.Value);
        var seconds = eligible.Sum(recording => recording.ActiveSpeechDurationSeconds!.Value);
        if (
            eligible.Length < policy.MinimumEligibleRecordings ||
            words < policy.MinimumTotalWords ||
            seconds < policy.MinimumTotalActiveSpeechSeconds)
        {
            return new SpeakingSpeedBenchmarkResult(
                false,
                null,
                null,
                string.Empty,
                eligible.Length,
                words,
                seconds,
                model.Version);
        }

        return CreateResult(eligible.Length, words, seconds, model);
    }

    private static SpeakingSpeedBenchmarkResult CreateResult(
        int recordingCount,
        long words,
        double seconds,
        SpeakingSpeedBenchmarkModel model)
    {
        // Seconds is positive on both paths, so the division is defined; for example, 300 words
        // over 120 s gives 150 WPM. This uses Math.Round's default round-to-even mode, while the
        // percentile below rounds halves away from zero.
        var wordsPerMinute = (int)Math.Round(words * 60d / seconds);
        var percentile = (int)Math.Round(
            InterpolatePercentile(wordsPerMinute, model),
            MidpointRounding.AwayFromZero);
        // Bands are checked in list order, and the first whose exclusive upper bound exceeds the
        // rate supplies the label; First throws if no band does.
        var label = model.Bands.First(band => wordsPerMinute < band.UpperExclusiveWordsPerMinute).Label;

        return new SpeakingSpeedBenchmarkResult(
            true,
            wordsPerMinute,
            percentile,
            label,
            recordingCount,
            words,
            seconds,
            model.Version);
    }

    public static double InterpolatePercentile(
        double wordsPerMinute,
        SpeakingSpeedBenchmarkModel? model = null)
    {
        model ??= SpeakingSpeedBenchmarkModel.TypicalDictationV1;
        // The default policy is passed because Validate checks both arguments together; no policy
        // affects interpolation.
        Validate(model, SpeakingSpeedEligibilityPolicy.Default);
        if (!double.IsFinite(wordsPerMinute))
        {
            throw new ArgumentOutOfRangeException(nameof(wordsPerMinute));
        }

        var anchors = model.PercentileAnchors;
        if (wordsPerMinute <= anchors[0].WordsPerMinute)
        {
            return model.MinimumDisplayedPercentile;
        }
        if (wordsPerMinute >= anchors[^1].WordsPerMinute)
        {
            return model.MaximumDisplayedPercentile;
        }
        // Anchors rise strictly in WPM, so the first anchor at or above the rate closes its
        // segment and the denominator is never zero. For example, anchors (100, 20) and (140, 50)
        // map 120 WPM to 20 + 0.5 × 30 = 35.
        for (var index = 1; index < anchors.Count; index++)
        {
            if (wordsPerMinute <= anchors[index].WordsPerMinute)
            {
                var lower = anchors[index - 1];
                var upper = anchors[index];
                var fraction =
                    (wordsPerMinute - lower.WordsPerMinute) /
                    (upper.WordsPerMinute - lower.WordsPerMinute);
                return Math.Clamp(
                    lower.Percentile + (fraction * (upper.Percentile - lower.Percentile)),
                    model.MinimumDisplayedPercentile,
                    model.MaximumDisplayedPercentile);
            }
        }

        // Not reached for finite input, because rates at or above the last anchor have already
        // returned.
        return model.MaximumDisplayedPercentile;
    }

    private static void Validate(
        SpeakingSpeedBenchmarkModel model,
        SpeakingSpeedEligibilityPolicy policy)
    {
        if (
            string.IsNullOrWhiteSpace(model.Version) ||
            model.PercentileAnchors.Count < 2 ||
            model.Bands.Count == 0)
        {
            throw new ArgumentException("The speaking-speed benchmark model is incomplete.", nameof(model));
        }
        // Percentiles may repeat between anchors, which gives a flat segment, but WPM must rise
        // strictly.
        for (var index = 1; index < model.PercentileAnchors.Count; index++)
        {
            var previous = model.PercentileAnchors[index - 1];
            var current = model.PercentileAnchors[index];
            if (
                current.WordsPerMinute <= previous.WordsPerMinute ||
                current.Percentile < previous.Percentile)
            {
                throw new ArgumentException(
                    "Benchmark anchors must increase by WPM and percentile.",
                    nameof(model));
            }
        }
        if (
            policy.MinimumWordsPerRecording <= 0 ||
            policy.MinimumActiveSpeechSecondsPerRecording <= 0 ||
            policy.MinimumEligibleRecordings <= 0 ||
            policy.MinimumTotalWords <= 0 ||
            policy.MinimumTotalActiveSpeechSeconds <= 0)
        {
            throw new ArgumentException(
                "Speaking-speed eligibility thresholds must be positive.",
                nameof(policy));
        }
    }
}
