/*
 * Defines the two exceptions raised for personal dictionary problems and the portable record
 * shapes for entries, rules and variants. A portable rule holds one replacement template and
 * language code for a list of spoken-form variants.
 */
using System.Security;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

public sealed class PersonalDictionaryValidationException : Exception
{
    /// <summary>
    /// The base message is the first error's Message; an empty list falls back to a generic text,
    /// so the message is never null.
    /// </summary>
    public PersonalDictionaryValidationException(IReadOnlyList<PersonalDictionaryValidationError> errors)
        : base(errors.FirstOrDefault()?.Message ?? "Dictionary entry is invalid.")
    {
        // The whole list is kept so callers can show every error, not just the first.
        Errors = errors;
    }

    public IReadOnlyList<PersonalDictionaryValidationError> Errors { get; }
}

/// <summary>
/// Deriving from InvalidOperationException lets existing handlers for that type also catch
/// duplicate failures.
/// </summary>
public sealed class PersonalDictionaryDuplicateException : InvalidOperationException
{
    public PersonalDictionaryDuplicateException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Portable user-entered entry. Contains no SQLite row ids, so it can cross installs.
/// </summary>
public sealed record PersonalDictionaryPortableEntry(
    string SpokenForm,
    string ReplacementTemplate,
    string LanguageCode,
    bool IsEnabled,
    string? RuleKey = null,
    PersonalDictionaryVariantOrigin Origin = PersonalDictionaryVariantOrigin.Manual,
    int ObservationCount = 1,
    string? EngineId = null,
    string? ModelId = null,
    bool IsVariantEnabled = true,
    PersonalDictionaryCorrectionPolicy CorrectionPolicy = PersonalDictionaryCorrectionPolicy.Suggest,
    bool HasExplicitPolicyOverride = false,
    string? AmbiguityReason = null);

/// <summary>
/// With defaults alone, a variant is manual, observed once, enabled and set to Suggest.
/// </summary>
public sealed record PersonalDictionaryPortableVariant(
    string SpokenForm,
    PersonalDictionaryVariantOrigin Origin = PersonalDictionaryVariantOrigin.Manual,
    int ObservationCount = 1,
    string? EngineId = null,
    string? ModelId = null,
    bool IsEnabled = true,
    PersonalDictionaryCorrectionPolicy CorrectionPolicy = PersonalDictionaryCorrectionPolicy.Suggest,
    bool HasExplicitPolicyOverride = false,
    string? AmbiguityReason = null);

/// <summary>
/// All Variants share this rule's RuleKey, EntryKind, template and language code.
/// </summary>
public sealed record PersonalDictionaryPortableRule(
    string RuleKey,
    PersonalDictionaryEntryKind EntryKind,
    string ReplacementTemplate,
    string LanguageCode,
    bool IsEnabled,
    IReadOnlyList<PersonalDictionaryPortableVariant> Variants);
