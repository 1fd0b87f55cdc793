/*
 * Works out how the recognizer actually transcribes an intended phrase by analysing calibration
 * samples. It returns ranked candidate spoken forms, plus the indexes of context samples whose
 * form could not be located. Isolated samples use the whole normalized transcript. Context samples
 * are anchored on up to three words before and after the intended phrase in the practice sentence,
 * and the transcript text between those anchors becomes the candidate. Candidates are grouped by
 * runtime match key and ranked by distinct samples, then by boundary observations.
 */
using System.Globalization;

namespace Lorsabex.Core.Dictation;

public sealed record DictionaryCalibrationAnalysis(
    IReadOnlyList<DictionaryCalibrationCandidate> Candidates,
    IReadOnlyList<int> AmbiguousSampleIndexes);

public static class PersonalDictionaryCalibrationAnalyzer
{
    public const int RequiredIsolatedSamples = 3;
    public const int RequiredContextSamples = 3;

    /// <summary>
    /// Returns true only when the parsed template is valid, has at least one segment and contains
    /// no token segments, and the raw text has no control characters. A null template is parsed as
    /// empty.
    /// </summary>
    public static bool IsLiteralReplacement(
        string? replacementTemplate,
        IReplacementTemplateParser parser)
    {
        var parsed = parser.Parse(replacementTemplate ?? string.Empty);
        return parsed.IsValid
            && parsed.Segments.Count > 0
            && parsed.Segments.All(segment => !segment.IsToken)
            && !(replacementTemplate ?? string.Empty).Any(char.IsControl);
    }

    public static bool IsValidPracticeSentence(string? sentence, string? intendedPhrase) =>
        !string.IsNullOrWhiteSpace(sentence) &&
        !string.IsNullOrWhiteSpace(intendedPhrase) &&
        sentence.IndexOf(intendedPhrase, StringComparison.CurrentCultureIgnoreCase) is > 0 and var index &&
        sentence.IndexOf(intendedPhrase, index + intendedPhrase.Length, StringComparison.CurrentCultureIgnoreCase) < 0 &&
        index + intendedPhrase.Length < sentence.Length - 1;

    public static DictionaryCalibrationAnalysis Analyze(
        string intendedPhrase,
        string practiceSentence,
        IReadOnlyList<DictionaryCalibrationSample> samples)
    {
        // Ordinal keys produced by the validator's runtime match key merge forms that the
        // validator treats as equal into one observation.
        var observations = new Dictionary<string, Observation>(StringComparer.Ordinal);
        var ambiguous = new List<int>();
        for (var sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
        {
            var sample = samples[sampleIndex];
            // Samples without boundary variants fall back to a single "tight" variant built from
            // the plain transcript.
            var boundaryTranscripts = sample.BoundaryTranscripts is { Count: > 0 }
                ? sample.BoundaryTranscripts
                : [new CalibrationBoundaryTranscript("tight", sample.Transcript)];
            var unresolved = false;
            for (var transcriptIndex = 0; transcriptIndex < boundaryTranscripts.Count; transcriptIndex++)
            {
                var boundaryTranscript = boundaryTranscripts[transcriptIndex];
                var normalizedTranscript = TranscriptTransformationPipeline.Normalize(boundaryTranscript.Transcript);
                // An empty normalized transcript is skipped without marking the sample ambiguous.
                if (normalizedTranscript.Length == 0)
                    continue;

                // A phrase selected by the user applies only to the first boundary variant; every
                // later variant derives its own candidate.
                var selectedPhrase = transcriptIndex == 0 ? sample.SelectedPhrase : null;
                if (string.IsNullOrWhiteSpace(selectedPhrase))
                {
                    if (sample.Kind == DictionaryCalibrationSampleKind.Isolated)
                    {
                        selectedPhrase = normalizedTranscript;
                    }
                    else if (!TryExtractContextCandidate(
                                 sample.ExpectedText ?? practiceSentence,
                                 intendedPhrase,
                                 normalizedTranscript,
                                 out var contextual))
                    {
                        // Only a failed extraction on the first variant marks the sample
                        // ambiguous; when a later variant fails, it is simply skipped.
                        if (transcriptIndex == 0)
                            unresolved = true;
                        continue;
                    }
                    else
                    {
                        selectedPhrase = contextual;
                    }
                }

                var candidate = TrimCandidate(selectedPhrase ?? string.Empty);
                var key = PersonalDictionaryValidator.CreateRuntimeMatchKey(candidate);
                // Candidates are dropped when they are empty after trimming, longer than 200
                // runes, or share a match key with the intended phrase itself.
                if (candidate.Length == 0 ||
                    candidate.EnumerateRunes().Count() > 200 ||
                    key == PersonalDictionaryValidator.CreateRuntimeMatchKey(intendedPhrase))
                {
                    continue;
                }

                if (!observations.TryGetValue(key, out var observation))
                    observations[key] = observation = new Observation(candidate);
                // A negative SampleIndex falls back to the loop position. SampleIds is a set, so
                // several variants of one sample count once there, but each variant still
                // increments BoundaryCount.
                observation.SampleIds.Add(sample.SampleIndex >= 0 ? sample.SampleIndex : sampleIndex);
                observation.BoundaryCount++;
                observation.Sources.Add(sample.Kind);
                observation.ProfileIds.Add(boundaryTranscript.ProfileId);
            }

            if (unresolved)
                ambiguous.Add(sampleIndex);
        }

        // Ranking puts more distinct samples first, then more boundary observations, then spoken
        // form alphabetically ignoring case. The fourth constructor argument is true when at least
        // two distinct samples agree.
        var candidates = observations.Values
            .OrderByDescending(item => item.SampleIds.Count)
            .ThenByDescending(item => item.BoundaryCount)
            .ThenBy(item => item.SpokenForm, StringComparer.CurrentCultureIgnoreCase)
            .Select(item => new DictionaryCalibrationCandidate(
                item.SpokenForm,
                item.SampleIds.Count,
                item.Sources,
                item.SampleIds.Count >= 2)
            {
                BoundaryObservationCount = item.BoundaryCount,
                SourceSampleIds = item.SampleIds,
                BoundaryProfileIds = item.ProfileIds
            })
            .ToArray();
        return new DictionaryCalibrationAnalysis(candidates, ambiguous);
    }

    public static bool TryExtractContextCandidate(
        string? expectedSentence,
        string? intendedPhrase,
        string actualTranscript,
        out string? candidate)
    {
        candidate = null;
        if (!IsValidPracticeSentence(expectedSentence, intendedPhrase))
            return false;
        // Validation guarantees a single occurrence, so the first index found is the phrase.
        var phraseStart = expectedSentence!.IndexOf(intendedPhrase!, StringComparison.CurrentCultureIgnoreCase);
        var prefixTokens = Tokenize(expectedSentence[..phraseStart]);
        var suffixTokens = Tokenize(expectedSentence[(phraseStart + intendedPhrase!.Length)..]);
        var actualTokens = Tokenize(actualTranscript);
        // Extraction needs at least one anchor word on each side of the phrase and a nonempty
        // transcript.
        if (prefixTokens.Count == 0 || suffixTokens.Count == 0 || actualTokens.Count == 0)
            return false;

        var matches = new Dictionary<(int Start, int End), int>();
        var maxPrefix = Math.Min(3, prefixTokens.Count);
        var maxSuffix = Math.Min(3, suffixTokens.Count);
        // Every pairing of the last 1-3 prefix words with the first 1-3 suffix words is tried at
        // each place they occur in the transcript. Each gap is scored by its total number of
        // anchor words, and the highest score per gap is kept.
        for (var prefixCount = maxPrefix; prefixCount >= 1; prefixCount--)
        {
            var prefixSequence = prefixTokens.TakeLast(prefixCount).Select(token => token.Normalized).ToArray();
            foreach (var prefixStart in FindSequence(actualTokens, prefixSequence))
            {
                var searchStart = prefixStart + prefixSequence.Length;
                for (var suffixCount = maxSuffix; suffixCount >= 1; suffixCount--)
                {
                    var suffixSequence = suffixTokens.Take(suffixCount).Select(token => token.Normalized).ToArray();
                    foreach (var suffixStart in FindSequence(actualTokens, suffixSequence))
                    {
                        // The suffix must start after the token that follows the prefix, so at
                        // least one transcript word lies between the anchors.
                        if (suffixStart <= searchStart)
                            continue;
                        // The span runs from the end of the last prefix word to the start of the
                        // first suffix word, in original string offsets, so any punctuation in
                        // between survives until trimming.
                        var start = actualTokens[searchStart - 1].End;
                        var end = actualTokens[suffixStart].Start;
                        var score = prefixCount + suffixCount;
                        if (!matches.TryGetValue((start, end), out var existing) || score > existing)
                            matches[(start, end)] = score;
                    }
                }
            }
        }

        if (matches.Count == 0)
            return false;
        var bestScore = matches.Values.Max();
        if (bestScore < 2)
            return false;
        var best = matches.Where(pair => pair.Value == bestScore).Select(pair => pair.Key).ToArray();
        // A tie between different spans is treated as ambiguous. Example: sentence "please call
        // foo now" and transcript "please call food now" give the single span " food " with score
        // 3 (two prefix words plus one suffix word), which trims to "food".
        if (best.Length != 1)
            return false;
        candidate = TrimCandidate(actualTranscript[best[0].Start..best[0].End]);
        return candidate.Length > 0;
    }

    private static IReadOnlyList<int> FindSequence(
        IReadOnlyList<Token> tokens,
        IReadOnlyList<string> sequence)
    {
        var results = new List<int>();
        // Collects every start index where the sequence matches token by token, overlaps included,
        // using ordinal comparison of the normalized forms.
        for (var start = 0; start + sequence.Count <= tokens.Count; start++)
        {
            var match = true;
            for (var offset = 0; offset < sequence.Count; offset++)
            {
                if (tokens[start + offset].Normalized != sequence[offset])
                {
                    match = false;
                    break;
                }
            }

            if (match)
                results.Add(start);
        }

        return results;
    }

    /// <summary>
    /// Strips whitespace, then common ASCII and typographic punctuation, quotes and dashes from
    /// both ends, then any whitespace that this exposes.
    /// </summary>
    private static string TrimCandidate(string value) =>
        value.Trim().Trim(
            ',', '.', ';', ':', '!', '?', '"', '\'', '“', '”', '‘', '’', '-', '–', '—')
        .Trim();

    private static List<Token> Tokenize(string text)
    {
        var result = new List<Token>();
        var start = -1;
        var offset = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            // Letters, digits, combining marks and connector punctuation such as underscore build
            // tokens; any other rune ends the current token.
            var isTokenRune = System.Text.Rune.IsLetterOrDigit(rune);
            if (!isTokenRune)
            {
                var category = System.Text.Rune.GetUnicodeCategory(rune);
                isTokenRune = category is UnicodeCategory.NonSpacingMark
                    or UnicodeCategory.SpacingCombiningMark
                    or UnicodeCategory.ConnectorPunctuation;
            }
            if (isTokenRune)
            {
                if (start < 0)
                    start = offset;
            }
            else if (start >= 0)
            {
                AddToken(start, offset);
                start = -1;
            }

            // Offsets count UTF-16 units so they index the original string; a rune stored as a
            // surrogate pair advances the offset by 2.
            offset += rune.Utf16SequenceLength;
        }

        // Closes a token that is still open at the end of the text.
        if (start >= 0)
            AddToken(start, text.Length);
        return result;

        // Tokens keep their raw offsets but compare by NFKC-normalized, invariant-uppercase text,
        // so compatibility variants and case differences match.
        void AddToken(int from, int to) =>
            result.Add(new Token(
                from,
                to,
                text[from..to].Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant()));
    }

    private sealed record Token(int Start, int End, string Normalized);

    /// <summary>
    /// Mutable accumulator for one match key during Analyze; ProfileIds ignores case when merging.
    /// </summary>
    private sealed class Observation(string spokenForm)
    {
        public string SpokenForm { get; } = spokenForm;
        public int BoundaryCount { get; set; }
        public HashSet<int> SampleIds { get; } = [];
        public HashSet<string> ProfileIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<DictionaryCalibrationSampleKind> Sources { get; } = [];
    }
}
