/*
 * Flags transcripts in which the same sentence keeps recurring. The text is split at '.', '!' and
 * '?', and each sentence is normalized to lowercase words separated by single spaces and counted
 * in words. Sentences of at least six words are grouped by their normalized text. Every copy
 * beyond the first adds to the repeat totals. The result is severe only when one sentence appears
 * at least three times, and the extra copies total at least 12 words and at least 35% of all
 * words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lorsabex.Core.Asr;

internal static class TranscriptRepetitionAssessment
{
    private const int MinimumSentenceWords = 6;
    private const int MinimumRepeatedWords = 12;
    private const int MinimumRepeatedOccurrences = 3;
    private const double MinimumRepeatedWordCoverage = 0.35;

    public static TranscriptRepetitionAssessmentResult Analyze(string transcript)
    {
        IReadOnlyList<Sentence> sentences = SplitSentences(transcript);
        // The total includes sentences too short to be tracked, so they dilute the coverage ratio
        // even though they never count as repeats.
        int totalWordCount = sentences.Sum(static sentence => sentence.WordCount);
        if (totalWordCount == 0)
        {
            return new TranscriptRepetitionAssessmentResult(false, 0, 0, 0, 0);
        }

        var occurrences = new Dictionary<string, SentenceOccurrence>(StringComparer.Ordinal);
        foreach (Sentence sentence in sentences)
        {
            if (sentence.WordCount < MinimumSentenceWords)
            {
                continue;
            }

            if (occurrences.TryGetValue(sentence.NormalizedText, out SentenceOccurrence existing))
            {
                // SentenceOccurrence is a record class, so "with" builds a new instance that must
                // be stored back into the dictionary.
                occurrences[sentence.NormalizedText] = existing with { Count = existing.Count + 1 };
            }
            else
            {
                occurrences[sentence.NormalizedText] = new SentenceOccurrence(sentence.WordCount, 1);
            }
        }

        int repeatedSentenceOccurrences = 0;
        int repeatedWordCount = 0;
        int maxRepeatCount = 0;
        foreach (SentenceOccurrence occurrence in occurrences.Values)
        {
            if (occurrence.Count < 2)
            {
                continue;
            }

            // The first occurrence is not counted. Example: a 6-word sentence seen 3 times in a
            // 30-word transcript gives repeatedWordCount 12 and coverage 0.4 with a max count of
            // 3, so it is severe.
            repeatedSentenceOccurrences += occurrence.Count - 1;
            repeatedWordCount += occurrence.WordCount * (occurrence.Count - 1);
            maxRepeatCount = Math.Max(maxRepeatCount, occurrence.Count);
        }

        double repeatedWordCoverage = (double)repeatedWordCount / totalWordCount;
        bool isSevere = maxRepeatCount >= MinimumRepeatedOccurrences &&
                        repeatedWordCount >= MinimumRepeatedWords &&
                        repeatedWordCoverage >= MinimumRepeatedWordCoverage;

        return new TranscriptRepetitionAssessmentResult(
            isSevere,
            totalWordCount,
            repeatedWordCount,
            repeatedSentenceOccurrences,
            repeatedWordCoverage);
    }

    private static IReadOnlyList<Sentence> SplitSentences(string transcript)
    {
        if (string.IsNullOrWhiteSpace(transcript))
        {
            return Array.Empty<Sentence>();
        }

        var sentences = new List<Sentence>();
        var sentenceStart = 0;
        // The loop runs to Length inclusive so trailing text without final punctuation still
        // becomes a sentence. Runs such as "..." produce empty spans, which AddSentence discards.
        for (var i = 0; i <= transcript.Length; i++)
        {
            if (i == transcript.Length || transcript[i] is '.' or '!' or '?')
            {
                AddSentence(transcript.AsSpan(sentenceStart, i - sentenceStart), sentences);
                sentenceStart = i + 1;
            }
        }

        return sentences;
    }

    /// <summary>
    /// Each maximal run of letters or digits is one word, and any other character ends it with a
    /// single space. For example, "Well, it's OK" becomes "well it s ok" with 4 words.
    /// </summary>
    private static void AddSentence(ReadOnlySpan<char> source, ICollection<Sentence> sentences)
    {
        var normalized = new StringBuilder(source.Length);
        var wordCount = 0;
        var inWord = false;
        foreach (char ch in source)
        {
            if (char.IsLetterOrDigit(ch))
            {
                normalized.Append(char.ToLowerInvariant(ch));
                inWord = true;
                continue;
            }

            if (!inWord)
            {
                continue;
            }

            normalized.Append(' ');
            wordCount++;
            inWord = false;
        }

        if (inWord)
        {
            wordCount++;
        }

        // Trim removes the space appended after a word that ended in punctuation or whitespace.
        var text = normalized.ToString().Trim();
        if (wordCount > 0 && text.Length > 0)
        {
            sentences.Add(new Sentence(text, wordCount));
        }
    }

    private sealed record Sentence(string NormalizedText, int WordCount);

    private sealed record SentenceOccurrence(int WordCount, int Count);
}

/// <summary>
/// RepeatedWordCoverage stays between 0 and 1, because extra copies are part of the total. An empty
/// transcript yields all zeros and IsSevere false.
/// </summary>
internal sealed record TranscriptRepetitionAssessmentResult(
    bool IsSevere,
    int TotalWordCount,
    int RepeatedWordCount,
    int RepeatedSentenceOccurrences,
    double RepeatedWordCoverage);
