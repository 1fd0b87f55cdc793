/*
 * Ranks acceleration-provider benchmark results for one engine and model and picks a winning
 * provider. Rank keeps only benchmarks whose engine and model match case-insensitively and runs
 * Evaluate on each, giving an entry with failure reasons and an average measured real-time factor.
 * It sorts the passing entries by that average, fastest first. The winner is the first non-CPU
 * entry that beats the CPU baseline by a margin and, when a passing already-supported provider
 * exists, beats that provider by a second margin. Margins are compared only when
 * HasMatchedFixtureIdentity shows that both results used the same fixtures, corpus, model artifact
 * and sample protocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorsabex.Core.Acceleration;

public sealed record ProviderRankingResult
{
    public required string EngineId { get; init; }

    public required string ModelId { get; init; }

    /// <summary>
    /// Stays null when no passing entry clears the required margins.
    /// </summary>
    public string? WinningProviderId { get; init; }

    /// <summary>
    /// Holds every evaluated entry for the engine and model in input order, including failed ones,
    /// so callers can read each entry's reasons.
    /// </summary>
    public required IReadOnlyList<ProviderRankingEntry> Entries { get; init; }
}

public static class ProviderBenchmarkRanker
{
    /// <summary>
    /// Every sample must belong to one of these classes. Evaluate counts warmups and runs per
    /// class, and HasMatchedFixtureIdentity compares the protocol per class.
    /// </summary>
    private static readonly string[] RequiredSampleClasses = { "short", "medium", "long" };

    public static ProviderRankingResult Rank(
        string engineId,
        string modelId,
        IEnumerable<ProviderBenchmarkResult> benchmarks,
        IReadOnlySet<string> alreadySupportedProviderIds,
        ProviderSelectionThresholds? thresholds = null)
    {
        thresholds ??= new ProviderSelectionThresholds();
        var entries = benchmarks
            .Where(result => string.Equals(result.EngineId, engineId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(result.ModelId, modelId, StringComparison.OrdinalIgnoreCase))
            .Select(result => Evaluate(result, thresholds))
            .ToList();
        // The real-time factor is total time divided by audio length, so a lower value is faster
        // and ascending order puts the fastest first. Entries with no positive average are dropped
        // here.
        var passingEntries = entries
            .Where(entry => entry.Passed && entry.AverageMeasuredRealTimeFactor is > 0)
            .OrderBy(entry => entry.AverageMeasuredRealTimeFactor)
            .ToList();
        // The fastest passing CPU entry is the baseline. If no CPU entry passes, this is null,
        // MeetsMargin rejects every candidate and no winner is chosen.
        var cpuBaseline = passingEntries.FirstOrDefault(entry =>
            string.Equals(entry.Benchmark.RequestedProviderId, "cpu", StringComparison.OrdinalIgnoreCase));
        // Membership uses the set's own comparer, unlike the case-insensitive comparisons
        // elsewhere. Because of the sort, this picks the fastest passing supported provider.
        var alreadySupported = passingEntries
            .Where(entry => alreadySupportedProviderIds.Contains(entry.Benchmark.RequestedProviderId))
            .FirstOrDefault();
        string? winner = null;
        // The list is sorted fastest first, so the first entry that clears both checks is the
        // fastest qualifying provider.
        foreach (var entry in passingEntries)
        {
            if (string.Equals(entry.Benchmark.RequestedProviderId, "cpu", StringComparison.OrdinalIgnoreCase)
                || !MeetsMargin(entry, cpuBaseline, thresholds.MinimumSpeedupOverCpu))
            {
                continue;
            }

            // The already-supported provider skips this second check and only has to beat CPU. For
            // example, with a supported average of 0.5 and a margin of 0.1, any other provider
            // needs 0.45 or less.
            if (alreadySupported is not null
                && !string.Equals(entry.Benchmark.RequestedProviderId, alreadySupported.Benchmark.RequestedProviderId, StringComparison.OrdinalIgnoreCase)
                && !MeetsMargin(entry, alreadySupported, thresholds.MinimumSpeedupOverSupportedProvider))
            {
                continue;
            }

            winner = entry.Benchmark.RequestedProviderId;
            break;
        }

        return new ProviderRankingResult
        {
            EngineId = engineId,
            ModelId = modelId,
            WinningProviderId = winner,
            Entries = entries
        };
    }

    /// <summary>
    /// All checks run without stopping early, so every problem is reported. The entry passes only
    /// when no reason was added.
    /// </summary>
    private static ProviderRankingEntry Evaluate(
        ProviderBenchmarkResult result,
        ProviderSelectionThresholds thresholds)
    {
        var reasons = new List<string>();
        // Only evidence version 5 is accepted.
        if (result.EvidenceVersion != 5)
        {
            reasons.Add("Benchmark evidence schema is stale or unsupported.");
        }

        if (!result.PassedCorrectnessGate) reasons.Add("Transcript correctness gate failed.");
        if (!result.PassedStabilityGate) reasons.Add("Transcript stability gate failed.");
        if (result.CpuFallbackOccurred) reasons.Add("CPU fallback occurred.");
        // This comparison is ordinal and case-sensitive, unlike the provider comparisons.
        if (!string.Equals(result.CorrectnessEvidenceKind, "reviewed-speech-corpus", StringComparison.Ordinal))
        {
            reasons.Add("A reviewed speech corpus is required for provider selection.");
        }
        if (string.IsNullOrWhiteSpace(result.ReferenceCorpusId) || !IsSha256(result.ReferenceCorpusSha256))
        {
            reasons.Add("Versioned speech-reference identity is missing.");
        }

        if (!string.Equals(result.RequestedProviderId, result.ActualProviderId, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add("Requested and actual providers do not match.");
        }

        // The pattern rejects null, and the later conditions reject NaN, infinities, negative
        // values and rates above the threshold.
        if (result.ReferenceWordErrorRate is not { } referenceWordErrorRate
            || !double.IsFinite(referenceWordErrorRate)
            || referenceWordErrorRate < 0
            || referenceWordErrorRate > thresholds.MaximumReferenceWordErrorRate)
        {
            reasons.Add("Reference word error rate is missing or exceeds the configured threshold.");
        }

        // Parity must lie in [0, 1] and also reach the configured minimum. The stability check
        // below follows the same rule.
        if (result.TranscriptParityScore is not { } transcriptParityScore
            || !double.IsFinite(transcriptParityScore)
            || transcriptParityScore < 0
            || transcriptParityScore > 1
            || transcriptParityScore < thresholds.MinimumTranscriptParityScore)
        {
            reasons.Add("CPU-baseline transcript parity is missing or below the configured threshold.");
        }

        if (result.TranscriptStabilityScore is not { } transcriptStabilityScore
            || !double.IsFinite(transcriptStabilityScore)
            || transcriptStabilityScore < 0
            || transcriptStabilityScore > 1
            || transcriptStabilityScore < thresholds.MinimumTranscriptStabilityScore)
        {
            reasons.Add("Transcript stability score is missing or below the configured threshold.");
        }

        if (result.FailureCategory != BackendValidationFailureCategory.None)
        {
            reasons.Add($"Benchmark failure: {result.FailureCategory}.");
        }

        // Null samples count as empty. Every class then fails the run-count check, so the entry
        // cannot pass.
        var samples = result.Samples ?? [];
        if (samples.Any(sample =>
            !RequiredSampleClasses.Contains(sample.SampleClass, StringComparer.OrdinalIgnoreCase)))
        {
            reasons.Add("Benchmark samples include an unsupported fixture class.");
        }

        if (samples.Any(sample => !HasValidTiming(sample)))
        {
            reasons.Add("Benchmark samples contain invalid timing or real-time-factor values.");
        }

        // Warmup runs are left out of the average speed.
        var measured = samples.Where(sample => !sample.IsWarmup).ToList();
        foreach (var sampleClass in RequiredSampleClasses)
        {
            var classSamples = samples
                .Where(sample => string.Equals(sample.SampleClass, sampleClass, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (thresholds.RequireWarmupSample
                && classSamples.Count(sample => sample.IsWarmup) != 1)
            {
                reasons.Add($"Exactly one {sampleClass} warmup sample is required.");
            }

            var measuredClass = classSamples.Where(sample => !sample.IsWarmup).ToList();
            // At least three measured runs are required even if the threshold is lower. Run
            // numbers must also be distinct: runs 1, 2 and 2 give two distinct values against a
            // count of three, which fails.
            if (measuredClass.Count < Math.Max(3, thresholds.MinimumMeasuredRuns)
                || measuredClass.Select(sample => sample.RunNumber).Distinct().Count() != measuredClass.Count)
            {
                reasons.Add($"Too few repeated or distinct {sampleClass} measured samples are available.");
            }

            // Warmups are included here: every sample in a class must have exactly the same audio
            // duration.
            if (classSamples.Select(sample => sample.AudioDurationSeconds).Distinct().Count() > 1)
            {
                reasons.Add($"{sampleClass} samples have inconsistent audio duration.");
            }
        }

        // The average pools all measured samples across classes, so a class with more runs weighs
        // more. It is null when nothing was measured.
        double? average = measured.Count == 0 ? null : measured.Average(sample => sample.RealTimeFactor);
        if (average is { } averageValue && !double.IsFinite(averageValue))
        {
            reasons.Add("Average measured real-time factor is invalid.");
        }

        return new ProviderRankingEntry
        {
            Benchmark = result,
            Passed = reasons.Count == 0,
            AverageMeasuredRealTimeFactor = average,
            Reasons = reasons
        };
    }

    /// <summary>
    /// Rejects non-positive or inconsistent timings, then checks that the reported real-time factor
    /// matches one recomputed from the total time and audio length.
    /// </summary>
    private static bool HasValidTiming(ProviderBenchmarkSample sample)
    {
        // Initialization plus processing must fit within the total, written as a subtraction. A
        // missing FirstResultMs or working-set value passes these comparisons.
        if (sample.RunNumber <= 0
            || !double.IsFinite(sample.AudioDurationSeconds)
            || sample.AudioDurationSeconds <= 0
            || sample.InitializationMs < 0
            || sample.ProcessingMs < 0
            || sample.TotalMs <= 0
            || sample.InitializationMs > sample.TotalMs
            || sample.ProcessingMs > sample.TotalMs
            || sample.InitializationMs > sample.TotalMs - sample.ProcessingMs
            || sample.FirstResultMs is < 0
            || sample.FirstResultMs > sample.ProcessingMs
            || sample.PeakProcessWorkingSetBytes is < 0
            || !double.IsFinite(sample.RealTimeFactor)
            || sample.RealTimeFactor <= 0)
        {
            return false;
        }

        // For example, TotalMs 1500 with 3 s of audio gives 0.5. The reported factor must then lie
        // within a relative 1e-6 of 0.5.
        var expected = sample.TotalMs / (sample.AudioDurationSeconds * 1000d);
        return double.IsFinite(expected)
            && expected > 0
            && Math.Abs(sample.RealTimeFactor - expected) / expected <= 0.000001d;
    }

    /// <summary>
    /// The candidate's average must be at most baseline × (1 − margin), with the margin clamped to
    /// [0, 0.99]. With a baseline of 0.8 and a margin of 0.25 the maximum is 0.6, so 0.6 passes and
    /// 0.61 fails. A negative margin becomes 0, so the candidate only has to be no slower.
    /// </summary>
    private static bool MeetsMargin(
        ProviderRankingEntry candidate,
        ProviderRankingEntry? baseline,
        double requiredMargin)
    {
        // A null baseline fails here, before its average is read.
        if (!HasMatchedFixtureIdentity(candidate.Benchmark, baseline?.Benchmark)) return false;
        if (baseline?.AverageMeasuredRealTimeFactor is not > 0) return false;
        if (candidate.AverageMeasuredRealTimeFactor is not > 0) return false;

        var maximum = baseline.AverageMeasuredRealTimeFactor.Value
            * (1d - Math.Clamp(requiredMargin, 0d, 0.99d));
        return candidate.AverageMeasuredRealTimeFactor.Value <= maximum;
    }

    /// <summary>
    /// Both results must share the fixture set id (ordinal) and hash, reference corpus id and hash,
    /// model id, artifact version and model artifact hash. Only the candidate's hashes are
    /// format-checked, because a case-insensitive match to a valid hex string is itself valid. A
    /// "legacy-unknown" fixture set never matches.
    /// </summary>
    internal static bool HasMatchedFixtureIdentity(
        ProviderBenchmarkResult candidate,
        ProviderBenchmarkResult? baseline)
    {
        return baseline is not null
            && !string.IsNullOrWhiteSpace(candidate.FixtureSetId)
            && !string.Equals(candidate.FixtureSetId, "legacy-unknown", StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.FixtureSetId, baseline.FixtureSetId, StringComparison.Ordinal)
            && IsSha256(candidate.FixtureSetSha256)
            && string.Equals(candidate.FixtureSetSha256, baseline.FixtureSetSha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.ReferenceCorpusId, baseline.ReferenceCorpusId, StringComparison.Ordinal)
            && string.Equals(candidate.ReferenceCorpusSha256, baseline.ReferenceCorpusSha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.ModelId, baseline.ModelId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.ModelArtifactVersion, baseline.ModelArtifactVersion, StringComparison.OrdinalIgnoreCase)
            && IsSha256(candidate.CacheKey.ModelArtifactSha256)
            && string.Equals(
                candidate.CacheKey.ModelArtifactSha256,
                baseline.CacheKey.ModelArtifactSha256,
                StringComparison.OrdinalIgnoreCase)
            && RequiredSampleClasses.All(sampleClass =>
            {
                var candidateSamples = candidate.Samples
                    .Where(sample => string.Equals(sample.SampleClass, sampleClass, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                var baselineSamples = baseline.Samples
                    .Where(sample => string.Equals(sample.SampleClass, sampleClass, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // Measured samples sort before warmups (false before true), then by run number.
                // The (warmup, run, duration) sequences must match exactly, so both results used
                // the same runs on equal-length audio.
                var candidateProtocol = candidateSamples
                    .OrderBy(sample => sample.IsWarmup)
                    .ThenBy(sample => sample.RunNumber)
                    .Select(sample => (sample.IsWarmup, sample.RunNumber, sample.AudioDurationSeconds));
                var baselineProtocol = baselineSamples
                    .OrderBy(sample => sample.IsWarmup)
                    .ThenBy(sample => sample.RunNumber)
                    .Select(sample => (sample.IsWarmup, sample.RunNumber, sample.AudioDurationSeconds));
                return candidateProtocol.SequenceEqual(baselineProtocol);
            });
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case. Null fails.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9'
            or >= 'a' and <= 'f'
            or >= 'A' and <= 'F');
}
