/*
 * Contract for parsing a replacement template into segments and expanding segments against a
 * supplied local time and culture.
 */
using System.Buffers;
using System.Globalization;

namespace Lorsabex.Core.Dictation;

public interface IReplacementTemplateParser
{
    ReplacementTemplateParseResult Parse(string template);

    string Expand(
        IReadOnlyList<ReplacementTemplateSegment> segments,
        DateTimeOffset localNow,
        CultureInfo culture);
}
