/*
 * Joins an already accumulated transcript with a newly recognized chunk by finding words the two
 * share at the seam and dropping them from the new chunk. Both texts are split on whitespace into
 * tokens that keep the written form for output and a lowercased letters-and-digits form for every
 * comparison. An exact suffix-to-prefix match is tried first. Only when none exists is a fuzzy
 * match tried that tolerates near spellings. After joining, back-to-back repeated word runs
 * anywhere in the result are collapsed, and tokens are rejoined with single spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lorsabex.Core.Asr;

internal static class TranscriptMergeHelper
{
    /// <summary>
    /// Upper bound on how many tokens at the seam are compared, which keeps both overlap searches
    /// bounded regardless of transcript length.
    /// </summary>
    private const int MaxOverlapTokens = 12;
    /// <summary>
    /// Normalized tokens shorter than this are similar only when identical, so short words such as
    /// "the" and "then" never fuzzy-match.
    /// </summary>
    private const int MinFuzzyTokenLength = 4;
    private const double FuzzyTokenSimilarityThreshold = 0.80;
    private const double OverlapFuzzyRatioThreshold = 0.80;
    /// <summary>
    /// Longest run that RemoveConsecutiveRepeatedSegments will collapse; the shortest is two
    /// tokens.
    /// </summary>
    private const int MaxRepeatedSegmentTokens = 8;

    public static string Merge(string existing, string newPart)
    {
        return Merge(existing, newPart, MaxOverlapTokens);
    }

    /// <summary>
    /// Blank inputs short-circuit to the other side trimmed. A non-positive limit disables overlap
    /// detection, and the two parts are simply joined with one space.
    /// </summary>
    public static string Merge(string existing, string newPart, int maxOverlapTokens)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return newPart.Trim();
        }

        if (string.IsNullOrWhiteSpace(newPart))
        {
            return existing.Trim();
        }

        if (maxOverlapTokens <= 0)
        {
            return (existing.Trim() + " " + newPart.Trim()).Trim();
        }

        List<Token> existingTokens = Tokenize(existing);
        List<Token> newTokens = Tokenize(newPart);

        // Tokenize drops pieces with no letters or digits, so text made only of punctuation such
        // as "..." yields no tokens and the other side is returned trimmed.
        if (existingTokens.Count == 0)
        {
            return newPart.Trim();
        }

        if (newTokens.Count == 0)
        {
            return existing.Trim();
        }

        // Example: existing "we went to the store" and new "The store, and then" give an exact
        // overlap of 2, because "store," normalizes to "store"; the result is "we went to the
        // store and then".
        int overlap = FindExactOverlap(existingTokens, newTokens, maxOverlapTokens);
        if (overlap == 0)
        {
            overlap = FindFuzzyOverlap(existingTokens, newTokens, maxOverlapTokens);
        }

        var merged = new List<Token>(existingTokens.Count + newTokens.Count);
        merged.AddRange(existingTokens);
        merged.AddRange(newTokens.Skip(overlap));
        // This runs over the whole merged list, so repeats already inside the existing text are
        // collapsed as well, not only those at the seam.
        RemoveConsecutiveRepeatedSegments(merged);

        // Each token keeps its original casing and punctuation, but all original whitespace
        // becomes single spaces.
        return string.Join(" ", merged.Select(static token => token.Raw));
    }

    private readonly record struct Token(string Raw, string Normalized);

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        // A null separator array splits on any whitespace character.
        foreach (string raw in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            string normalized = NormalizeToken(raw);
            if (normalized.Length > 0)
            {
                tokens.Add(new Token(raw, normalized));
            }
        }

        return tokens;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased invariantly; for example "Don't," becomes "dont".
    /// A token made only of punctuation becomes empty.
    /// </summary>
    private static string NormalizeToken(string token)
    {
        var buffer = new StringBuilder(token.Length);
        foreach (char ch in token)
        {
            if (char.IsLetterOrDigit(ch))
            {
                buffer.Append(char.ToLowerInvariant(ch));
            }
        }

        return buffer.ToString();
    }

    private static int FindExactOverlap(
        IReadOnlyList<Token> existingTokens,
        IReadOnlyList<Token> newTokens,
        int maxOverlapTokens)
    {
        // Candidates run from longest to shortest so the largest matching seam wins. For existing
        // ending "a b a" and new starting "a b a c", overlap 3 is chosen rather than 1.
        int maxCandidate = Math.Min(maxOverlapTokens, Math.Min(existingTokens.Count, newTokens.Count));

        for (int overlap = maxCandidate; overlap >= 1; overlap--)
        {
            bool matches = true;
            for (int i = 0; i < overlap; i++)
            {
                string left = existingTokens[existingTokens.Count - overlap + i].Normalized;
                string right = newTokens[i].Normalized;
                if (!string.Equals(left, right, StringComparison.Ordinal))
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                return overlap;
            }
        }

        return 0;
    }

    /// <summary>
    /// Same longest-first search, but a candidate passes when at least 80% of its aligned token
    /// pairs are similar. Length 1 is never tried, so a single word is dropped only by an exact
    /// match. For overlap 5, 4 similar pairs give 0.8 and pass; for overlap 2, both pairs must be
    /// similar.
    /// </summary>
    private static int FindFuzzyOverlap(
        IReadOnlyList<Token> existingTokens,
        IReadOnlyList<Token> newTokens,
        int maxOverlapTokens)
    {
        int maxCandidate = Math.Min(maxOverlapTokens, Math.Min(existingTokens.Count, newTokens.Count));

        for (int overlap = maxCandidate; overlap >= 2; overlap--)
        {
            int similarCount = 0;
            for (int i = 0; i < overlap; i++)
            {
                string left = existingTokens[existingTokens.Count - overlap + i].Normalized;
                string right = newTokens[i].Normalized;
                if (TokensAreSimilar(left, right))
                {
                    similarCount++;
                }
            }

            double ratio = (double)similarCount / overlap;
            if (ratio >= OverlapFuzzyRatioThreshold)
            {
                return overlap;
            }
        }

        return 0;
    }

    private static bool TokensAreSimilar(string left, string right)
    {
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        if (left.Length < MinFuzzyTokenLength || right.Length < MinFuzzyTokenLength)
        {
            return false;
        }

        // A prefix match counts as similar, which covers cut-off words; for example "recog" and
        // "recognize" are similar because both have at least four characters.
        if (left.StartsWith(right, StringComparison.Ordinal) ||
            right.StartsWith(left, StringComparison.Ordinal))
        {
            return true;
        }

        // Example: "speach" and "speech" have distance 1 and longer length 6, so similarity is 1 -
        // 1/6 ≈ 0.83, which passes the 0.80 threshold.
        int distance = LevenshteinDistance(left, right);
        int baseLength = Math.Max(left.Length, right.Length);
        if (baseLength == 0)
        {
            return true;
        }

        double similarity = 1.0 - ((double)distance / baseLength);
        return similarity >= FuzzyTokenSimilarityThreshold;
    }

    /// <summary>
    /// Edit distance with unit cost for insertion, deletion and substitution. It keeps only two
    /// rows of the table: previous holds row i-1 and current is filled as row i.
    /// </summary>
    private static int LevenshteinDistance(string source, string target)
    {
        int sourceLength = source.Length;
        int targetLength = target.Length;

        if (sourceLength == 0)
        {
            return targetLength;
        }

        if (targetLength == 0)
        {
            return sourceLength;
        }

        int[] previous = new int[targetLength + 1];
        int[] current = new int[targetLength + 1];

        for (int j = 0; j <= targetLength; j++)
        {
            previous[j] = j;
        }

        for (int i = 1; i <= sourceLength; i++)
        {
            current[0] = i;
            for (int j = 1; j <= targetLength; j++)
            {
                int cost = source[i - 1] == target[j - 1] ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + cost);
            }

            // After the swap, previous holds the row just computed. That is why the final distance
            // is read from previous rather than current.
            int[] swap = previous;
            previous = current;
            current = swap;
        }

        return previous[targetLength];
    }

    /// <summary>
    /// Collapses a run of 2 to 8 tokens that is immediately followed by an identical run, keeping
    /// the first copy. The scan restarts from the beginning after each removal until a full pass
    /// changes nothing. Example: "i think i think so" becomes "i think so". Single repeated words
    /// such as "the the" are left as they are.
    /// </summary>
    private static void RemoveConsecutiveRepeatedSegments(List<Token> tokens)
    {
        if (tokens.Count < 4)
        {
            return;
        }

        bool changed;
        do
        {
            changed = false;
            int maxSegment = Math.Min(MaxRepeatedSegmentTokens, tokens.Count / 2);

            // The smallest removable repeat needs four tokens, two per copy, so no start position
            // later than Count - 4 can begin one.
            for (int start = 0; start <= tokens.Count - 4 && !changed; start++)
            {
                // At each position the longest segment is tried first. This way "a b a b" inside a
                // longer repeated phrase does not get collapsed piecemeal before the whole phrase
                // is seen.
                for (int segment = maxSegment; segment >= 2; segment--)
                {
                    if (start + (segment * 2) > tokens.Count)
                    {
                        continue;
                    }

                    bool repeated = true;
                    for (int i = 0; i < segment; i++)
                    {
                        string left = tokens[start + i].Normalized;
                        string right = tokens[start + segment + i].Normalized;
                        if (!string.Equals(left, right, StringComparison.Ordinal))
                        {
                            repeated = false;
                            break;
                        }
                    }

                    if (!repeated)
                    {
                        continue;
                    }

                    // Removes the second copy; the outer loop then rescans because indices after
                    // this point have shifted.
                    tokens.RemoveRange(start + segment, segment);
                    changed = true;
                    break;
                }
            }
        }
        while (changed);
    }
}
