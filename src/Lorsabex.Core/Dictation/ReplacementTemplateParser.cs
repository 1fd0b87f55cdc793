/*
 * Turns replacement text into an ordered list of literal and token segments, then renders those
 * segments into final text. Doubled braces stand for literal braces, and a single-braced name must
 * be one of a fixed token set. A stray closing brace, an unclosed token or an unknown name fails
 * the whole parse with a message. Expand is meant to receive segments from a successful Parse, and
 * it fills tokens from the time and culture the caller passes.
 */
using System.Text;

namespace Lorsabex.Core.Dictation;

public sealed record ReplacementTemplateParseResult(
    bool IsValid,
    IReadOnlyList<ReplacementTemplateSegment> Segments,
    string? Error = null);

public sealed record ReplacementTemplateSegment(string Value, bool IsToken);

public sealed class ReplacementTemplateParser : IReplacementTemplateParser
{
    /// <summary>
    /// Names are compared ordinally, so {Date} is rejected.
    /// </summary>
    private static readonly HashSet<string> Tokens = new(StringComparer.Ordinal)
    {
        "date", "time", "datetime", "newline", "tab"
    };

    public ReplacementTemplateParseResult Parse(string template)
    {
        if (template is null)
            return Invalid("Replacement is required.");

        var segments = new List<ReplacementTemplateSegment>();
        var literal = new StringBuilder();

        void FlushLiteral()
        {
            if (literal.Length == 0) return;
            segments.Add(new ReplacementTemplateSegment(literal.ToString(), false));
            literal.Clear();
        }

        // For "Hi {{x}} {date}" the loop yields literal "Hi {x} " and token "date"; escaped braces
        // stay in the pending literal, so literal segments are never empty or split.
        for (var index = 0; index < template.Length; index++)
        {
            var character = template[index];
            // Doubled braces are tested before single ones so that "{{" reads as an escaped brace,
            // not a token opener.
            if (character == '{' && index + 1 < template.Length && template[index + 1] == '{')
            {
                literal.Append('{');
                index++;
                continue;
            }
            if (character == '}' && index + 1 < template.Length && template[index + 1] == '}')
            {
                literal.Append('}');
                index++;
                continue;
            }
            if (character == '}')
                return Invalid("A closing brace must be escaped as }}.");
            if (character != '{')
            {
                literal.Append(character);
                continue;
            }

            // Pending literal text is flushed first so segments keep their source order.
            FlushLiteral();
            // The first '}' after the opener closes the token; a '{' inside it, as in "{x{date}",
            // or an empty name as in "{}", fails the parse.
            var close = template.IndexOf('}', index + 1);
            if (close < 0)
                return Invalid("The replacement contains an unclosed token.");
            var token = template[(index + 1)..close];
            if (token.Contains('{', StringComparison.Ordinal) || !Tokens.Contains(token))
                return Invalid($"Unknown token {{{token}}}.");
            segments.Add(new ReplacementTemplateSegment(token, true));
            // Jumps to the closing brace; the loop increment then moves past it.
            index = close;
        }

        FlushLiteral();
        return new ReplacementTemplateParseResult(true, segments);
    }

    /// <summary>
    /// Literals are appended verbatim; date, time and datetime use the culture's short date, short
    /// time and general short patterns, and newline uses the platform line ending.
    /// </summary>
    public string Expand(
        IReadOnlyList<ReplacementTemplateSegment> segments,
        DateTimeOffset localNow,
        System.Globalization.CultureInfo culture)
    {
        var output = new StringBuilder();
        foreach (var segment in segments)
        {
            if (!segment.IsToken)
            {
                output.Append(segment.Value);
                continue;
            }
            output.Append(segment.Value switch
            {
                "date" => localNow.ToString("d", culture),
                "time" => localNow.ToString("t", culture),
                "datetime" => localNow.ToString("g", culture),
                "newline" => Environment.NewLine,
                "tab" => "\t",
                _ => throw new InvalidOperationException("A compiled replacement contained an unsupported token."),
            });
        }
        return output.ToString();
    }

    /// <summary>
    /// A failed parse carries no segments, so callers must check IsValid before using them.
    /// </summary>
    private static ReplacementTemplateParseResult Invalid(string message) =>
        new(false, [], message);
}
