/*
 * Record for one personal dictionary variant, which maps a spoken form to a replacement template
 * in one language.
 */
namespace Lorsabex.Core.Dictation;

/// <summary>
/// Trailing arguments that are left out default to no rule, Manual origin, one observation, an
/// enabled variant, the LegacyReplacement kind and the Automatic policy.
/// </summary>
public sealed record PersonalDictionaryEntry(
    Guid Id,
    string SpokenForm,
    string ReplacementTemplate,
    string LanguageCode,
    bool IsEnabled,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    Guid? RuleId = null,
    PersonalDictionaryVariantOrigin Origin = PersonalDictionaryVariantOrigin.Manual,
    int ObservationCount = 1,
    string? EngineId = null,
    string? ModelId = null,
    bool IsVariantEnabled = true,
    PersonalDictionaryEntryKind EntryKind = PersonalDictionaryEntryKind.LegacyReplacement,
    PersonalDictionaryCorrectionPolicy CorrectionPolicy = PersonalDictionaryCorrectionPolicy.Automatic,
    bool HasExplicitPolicyOverride = false,
    string? AmbiguityReason = null
);
