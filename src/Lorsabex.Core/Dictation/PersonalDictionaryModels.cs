/*
 * Compares personal dictionary entries and rules, and defines the records they are built from.
 * Scope comparison treats a blank or "all" language as a wildcard, while a model scope is a
 * wildcard only when engine and model are both blank or "all". Canonical comparison turns
 * replacement templates into keys by trimming, NFKC normalization, whitespace collapsing and
 * upper-casing. Those keys decide whether two rules are interchangeable or only look alike. A rule
 * groups spoken-form variants under one template and language.
 */
using System.Text;

namespace Lorsabex.Core.Dictation;

public sealed record PersonalDictionaryValidationError(
    string Field,
    string Code,
    string Message);

public static class PersonalDictionaryScopeComparer
{
    /// <summary>
    /// Entries overlap only when both their language and their engine/model scope overlap.
    /// </summary>
    public static bool Overlaps(PersonalDictionaryEntry left, PersonalDictionaryEntry right)
    {
        return LanguageOverlaps(left.LanguageCode, right.LanguageCode)
               && ModelScopeOverlaps(left.EngineId, left.ModelId, right.EngineId, right.ModelId);
    }

    public static bool LanguageOverlaps(string? left, string? right)
    {
        var normalizedLeft = Normalize(left);
        var normalizedRight = Normalize(right);
        // For example, null and "en" overlap, "en" and "EN" overlap, and "en" and "de" do not.
        return normalizedLeft is null
            || normalizedRight is null
            || string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    public static bool ModelScopeOverlaps(
        string? leftEngine,
        string? leftModel,
        string? rightEngine,
        string? rightModel)
    {
        // Setting only the engine does not make a side a wildcard, so its blank model must then
        // equal the other side's model.
        var leftAllModels = Normalize(leftEngine) is null && Normalize(leftModel) is null;
        var rightAllModels = Normalize(rightEngine) is null && Normalize(rightModel) is null;
        if (leftAllModels || rightAllModels)
            return true;

        return string.Equals(Normalize(leftEngine), Normalize(rightEngine), StringComparison.OrdinalIgnoreCase)
               && string.Equals(Normalize(leftModel), Normalize(rightModel), StringComparison.OrdinalIgnoreCase);
    }

    private static string? Normalize(string? value)
    {
        // "all" in any casing counts as blank, and any other value is trimmed.
        return string.IsNullOrWhiteSpace(value) || string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)
            ? null
            : value.Trim();
    }
}

public static class PersonalDictionaryCanonicalComparer
{
    public static string CreateKey(string value)
    {
        // For example, "  New   york " gives "NEW YORK". A null value gives an empty key, and NFKC
        // folds compatibility forms such as full-width letters.
        var normalized = CollapseWhitespace((value ?? string.Empty).Trim().Normalize(NormalizationForm.FormKC));
        return normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Equivalence needs the same key, the same language (blank and "all" match each other) and the
    /// same enabled flag. Short all-caps templates are excluded because upper-casing would merge
    /// "ABC" with "abc".
    /// </summary>
    public static bool AreSafelyEquivalent(PersonalDictionaryRule left, PersonalDictionaryRule right)
    {
        return string.Equals(
                   CreateKey(left.ReplacementTemplate),
                   CreateKey(right.ReplacementTemplate),
                   StringComparison.Ordinal)
               && !IsCaseSensitiveShortToken(left.ReplacementTemplate)
               && !IsCaseSensitiveShortToken(right.ReplacementTemplate)
               && string.Equals(NormalizeLanguage(left.LanguageCode), NormalizeLanguage(right.LanguageCode), StringComparison.OrdinalIgnoreCase)
               && left.IsEnabled == right.IsEnabled;
    }

    public static bool AreLikelySimilar(PersonalDictionaryRule left, PersonalDictionaryRule right)
    {
        // An equivalent pair returns false, so one pair is never both equivalent and similar.
        if (AreSafelyEquivalent(left, right))
            return false;
        if (!string.Equals(
                NormalizeLanguage(left.LanguageCode),
                NormalizeLanguage(right.LanguageCode),
                StringComparison.OrdinalIgnoreCase))
            return false;

        var leftTokens = CreateKey(left.ReplacementTemplate).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rightTokens = CreateKey(right.ReplacementTemplate).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (leftTokens.Length == 0 || rightTokens.Length == 0)
            return false;

        // Intersect counts each distinct token once. For "NEW YORK CITY" against "NEW YORK",
        // shared is 2, which equals the smaller count, so the result is true. For "A B C D"
        // against "A X", shared is 1, and 1*2 is less than 4, so the result is false.
        var shared = leftTokens.Intersect(rightTokens, StringComparer.Ordinal).Count();
        return shared > 0
               && (shared == Math.Min(leftTokens.Length, rightTokens.Length)
                   || shared * 2 >= Math.Max(leftTokens.Length, rightTokens.Length));
    }

    private static bool IsCaseSensitiveShortToken(string value)
    {
        var normalized = CollapseWhitespace((value ?? string.Empty).Trim());
        // Only the trimmed text without NFKC is checked, and it must be one to three characters,
        // all of them uppercase letters.
        return normalized.Length is > 0 and <= 3
               && normalized.All(char.IsLetter)
               && normalized.All(char.IsUpper);
    }

    private static string? NormalizeLanguage(string? value)
    {
        return string.IsNullOrWhiteSpace(value) || string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)
            ? null
            : value.Trim();
    }

    private static string CollapseWhitespace(string value)
    {
        // A null separator array splits on any whitespace, and empty entries are dropped.
        return string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}

/// <summary>
/// Spoken form attached to a replacement rule, identified by an id independent of its text.
/// </summary>
public sealed record PersonalDictionaryVariant(
    Guid Id,
    string SpokenForm,
    PersonalDictionaryVariantOrigin Origin,
    int ObservationCount,
    string EngineId,
    string ModelId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool IsEnabled = true,
    PersonalDictionaryCorrectionPolicy CorrectionPolicy = PersonalDictionaryCorrectionPolicy.Automatic,
    bool HasExplicitPolicyOverride = false,
    string? AmbiguityReason = null);

/// <summary>An aggregate of variants sharing one replacement template/language.</summary>
public sealed record PersonalDictionaryRule(
    Guid Id,
    string ReplacementTemplate,
    string? LanguageCode,
    bool IsEnabled,
    IReadOnlyList<PersonalDictionaryVariant> Variants,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    PersonalDictionaryEntryKind EntryKind = PersonalDictionaryEntryKind.LegacyReplacement);
