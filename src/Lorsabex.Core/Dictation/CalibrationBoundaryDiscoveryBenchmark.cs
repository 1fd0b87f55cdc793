/*
 * Measures how much the full family of boundary-enhancement transcripts adds over one baseline
 * profile, using the same recorded samples. Compare reduces each sample to the baseline profile's
 * transcript and runs the analyzer on that reduced set and on the untouched samples. It then maps
 * every candidate's spoken form to a runtime match key and compares the two key sets. The result
 * counts distinct samples, candidate forms and default-selected forms, and how many of each appear
 * only when all hypotheses are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorsabex.Core.Dictation;

/// <summary>
/// Deterministically compares the complete default-enhancement family with one
/// selected profile from the same completed recordings. No ASR model is loaded
/// and no network or filesystem access is performed.
/// </summary>
public static class CalibrationBoundaryDiscoveryBenchmark
{
    public static CalibrationBoundaryDiscoveryBenchmarkResult Compare(
        string intendedPhrase,
        string practiceSentence,
        IReadOnlyList<DictionaryCalibrationSample> samples,
        string baselineProfileId = "tight")
    {
        ArgumentNullException.ThrowIfNull(samples);

        // Each sample is copied with `with`, so the caller's samples stay as they were; only
        // Transcript and BoundaryTranscripts are replaced.
        var baselineOnlySamples = samples.Select(sample =>
        {
            // A sample without boundary transcripts counts its plain Transcript as the baseline's.
            // Profile ids match case-insensitively, and the first match wins.
            var baselineTranscript = (sample.BoundaryTranscripts is { Count: > 0 } transcripts
                ? transcripts
                : [new(baselineProfileId, sample.Transcript)]).FirstOrDefault(item => string.Equals(
                item.ProfileId, baselineProfileId, StringComparison.OrdinalIgnoreCase));
            // With no matching profile, the sample keeps an empty transcript and an empty boundary
            // list rather than being dropped.
            var transcript = baselineTranscript?.Transcript ?? string.Empty;
            return sample with
            {
                Transcript = transcript,
                BoundaryTranscripts = baselineTranscript is null
                    ? []
                    : [baselineTranscript]
            };
        }).ToArray();
        var baseline = PersonalDictionaryCalibrationAnalyzer.Analyze(
            intendedPhrase, practiceSentence, baselineOnlySamples);
        var allHypotheses = PersonalDictionaryCalibrationAnalyzer.Analyze(
            intendedPhrase, practiceSentence, samples);
        // Forms are compared by match key with ordinal comparison, so two spoken forms that map to
        // the same key count once.
        var baselineForms = baseline.Candidates.Select(item =>
            PersonalDictionaryValidator.CreateRuntimeMatchKey(item.SpokenForm)).ToHashSet(
                StringComparer.Ordinal);
        var allForms = allHypotheses.Candidates.Select(item =>
            PersonalDictionaryValidator.CreateRuntimeMatchKey(item.SpokenForm)).ToHashSet(
                StringComparer.Ordinal);
        var baselineSelected = baseline.Candidates
            .Where(item => item.IsSelectedByDefault)
            .Select(item => PersonalDictionaryValidator.CreateRuntimeMatchKey(item.SpokenForm))
            .ToHashSet(StringComparer.Ordinal);
        var allSelected = allHypotheses.Candidates
            .Where(item => item.IsSelectedByDefault)
            .Select(item => PersonalDictionaryValidator.CreateRuntimeMatchKey(item.SpokenForm))
            .ToHashSet(StringComparer.Ordinal);

        // A negative SampleIndex falls back to the list position. For example, indexes 0, 0 and -1
        // at positions 0, 1 and 2 give keys 0, 0 and 2, so the count is 2.
        return new(
            samples.Select((item, index) =>
                item.SampleIndex >= 0 ? item.SampleIndex : index).Distinct().Count(),
            baselineForms.Count,
            allForms.Count,
            allForms.Except(baselineForms).Count(),
            baselineSelected.Count,
            allSelected.Count,
            allSelected.Except(baselineSelected).Count());
    }
}
