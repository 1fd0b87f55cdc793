/*
 * Defines the contract for rewriting transcript text with personal dictionary entries: Compile
 * takes the entries, then Apply returns the rewritten text, the number of rules applied and,
 * optionally, the ranges that were changed.
 */
namespace Lorsabex.Core.Dictation;

public sealed record TranscriptTextRange(
    int Start,
    int Length,
    string? SourceText = null,
    Guid? RuleId = null,
    Guid? VariantId = null);

public sealed record PersonalDictionaryMatchResult(
    string Text,
    int AppliedRuleCount,
    IReadOnlyList<TranscriptTextRange>? AppliedRanges = null);

public interface IPersonalDictionaryMatcher
{
    void Compile(IReadOnlyList<PersonalDictionaryEntry> entries);
    PersonalDictionaryMatchResult Apply(
        string text,
        string languageCode,
        DateTimeOffset localNow,
        System.Globalization.CultureInfo culture);

    /// <summary>
    /// By default the engine and model ids are ignored and the call forwards to the four-argument
    /// Apply; an implementer can override this to use them.
    /// </summary>
    PersonalDictionaryMatchResult Apply(
        string text,
        string languageCode,
        string engineId,
        string modelId,
        DateTimeOffset localNow,
        System.Globalization.CultureInfo culture) =>
        Apply(text, languageCode, localNow, culture);
}
