/*
 * Computes word error rate between a reference and a hypothesis after both pass through one
 * tokenizer. The tokenizer upper-cases with the invariant culture, turns every character that is
 * not a letter, digit or whitespace into a space, and splits on whitespace. Normalize returns
 * those tokens joined by single spaces.
 */
using System;
using System.Linq;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Word-edit metrics for exact transcript comparison after case
/// normalization and replacement of punctuation with spaces.
/// </summary>
public static class TranscriptQualityMetrics
{
    public static string Normalize(string? transcript) =>
        string.Join(' ', Tokenize(transcript));

    public static double CalculateWordErrorRate(string reference, string hypothesis)
    {
        var expected = Tokenize(reference);
        var actual = Tokenize(hypothesis);
        // An empty reference gives no denominator: the rate is 0 if both are empty and 1 if the
        // hypothesis has words.
        if (expected.Length == 0)
        {
            return actual.Length == 0 ? 0 : 1;
        }

        // Word-level edit distance kept in two rows. The first row is the cost of inserting the
        // first n hypothesis words.
        var previous = Enumerable.Range(0, actual.Length + 1).ToArray();
        var current = new int[actual.Length + 1];
        for (var row = 1; row <= expected.Length; row++)
        {
            current[0] = row;
            for (var column = 1; column <= actual.Length; column++)
            {
                var substitutionCost = expected[row - 1] == actual[column - 1] ? 0 : 1;
                // The cheapest of insertion, deletion and substitution, where a matching word
                // costs nothing.
                current[column] = Math.Min(
                    Math.Min(current[column - 1] + 1, previous[column] + 1),
                    previous[column - 1] + substitutionCost);
            }

            (previous, current) = (current, previous);
        }

        // After the last swap, previous holds the final row. Example: "a b c" against "a x c"
        // gives distance 1 and a rate of 1/3. Extra hypothesis words can push the rate above 1.
        return (double)previous[actual.Length] / expected.Length;
    }

    /// <summary>
    /// A null separator array makes Split break on any whitespace.
    /// </summary>
    private static string[] Tokenize(string? transcript) =>
        new string((transcript ?? string.Empty)
                .ToUpperInvariant()
                .Select(static character =>
                    char.IsLetterOrDigit(character) || char.IsWhiteSpace(character)
                        ? character
                        : ' ')
                .ToArray())
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
}
