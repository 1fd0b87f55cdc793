/*
 * Wraps a dictionary rule for display in a list, turning its variants, replacement template,
 * language and enabled state into display strings. Entry flattens the rule into one entry built
 * from its first variant, falling back to rule-level values when there are no variants. The
 * similar-entry count is given by the caller at construction and never changes.
 */
using System;
using System.Linq;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class PersonalDictionaryEntryViewModel : ViewModelBase
{
    /// <summary>
    /// Backs IsExpanded, the only settable state here; the other properties are recomputed from
    /// Rule on every read.
    /// </summary>
    private bool _isExpanded;

    public PersonalDictionaryEntryViewModel(PersonalDictionaryRule rule, int similarEntryCount = 0)
    {
        Rule = rule;
        SimilarEntryCount = similarEntryCount;
    }

    public PersonalDictionaryRule Rule { get; }
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
    public int SimilarEntryCount { get; }
    /// <summary>
    /// N0 adds group separators, e.g. 1200 shows as "1,200 similar" under an English culture.
    /// </summary>
    public string SimilarEntryLabel => SimilarEntryCount == 1 ? "1 similar" : $"{SimilarEntryCount:N0} similar";
    public PersonalDictionaryEntry Entry
    {
        get
        {
            // Only the first variant is used; with none, the id and dates come from the rule, the
            // spoken form is empty, and the origin, count, policy and enabled flag take their
            // defaults.
            var variant = Rule.Variants.FirstOrDefault();
            return new PersonalDictionaryEntry(
                variant?.Id ?? Rule.Id,
                variant?.SpokenForm ?? string.Empty,
                Rule.ReplacementTemplate,
                Rule.LanguageCode,
                Rule.IsEnabled,
                variant?.CreatedAtUtc ?? Rule.CreatedAtUtc,
                variant?.UpdatedAtUtc ?? Rule.UpdatedAtUtc,
                Rule.Id,
                variant?.Origin ?? PersonalDictionaryVariantOrigin.Manual,
                variant?.ObservationCount ?? 1,
                variant?.EngineId,
                variant?.ModelId,
                variant?.IsEnabled ?? true,
                Rule.EntryKind,
                variant?.CorrectionPolicy ?? PersonalDictionaryCorrectionPolicy.Automatic,
                variant?.HasExplicitPolicyOverride ?? false,
                variant?.AmbiguityReason);
        }
    }

    public string SpokenForm
    {
        get
        {
            // Five variants A to E give "A · B · C +2".
            var names = string.Join(
                " · ",
                Rule.Variants.Take(3).Select(variant => variant.SpokenForm));
            if (Rule.Variants.Count == 0)
                return "No recognition variants";
            return Rule.Variants.Count <= 3
                ? names
                : $"{names} +{Rule.Variants.Count - 3:N0}";
        }
    }

    /// <summary>
    /// Newlines become a visible arrow so a multi-line template fits on one preview line.
    /// </summary>
    public string ReplacementPreview => Rule.ReplacementTemplate.Replace(Environment.NewLine, " ↵ ");
    public string LanguageLabel => Rule.LanguageCode?.ToUpperInvariant() ?? "All languages";
    public DateTimeOffset UpdatedAtUtc => Rule.UpdatedAtUtc;
    public string EnabledToggleLabel => Rule.IsEnabled ? "Disable dictionary entry" : "Enable dictionary entry";
    public string VariantCountLabel => Rule.Variants.Count == 1 ? "1 spoken variant" : $"{Rule.Variants.Count:N0} spoken variants";
    public string ModelScopeLabel
    {
        get
        {
            // Ids that are empty or only whitespace count as unscoped.
            var scoped = Rule.Variants.Any(variant =>
                !string.IsNullOrWhiteSpace(variant.EngineId)
                || !string.IsNullOrWhiteSpace(variant.ModelId));
            if (scoped)
                return "Includes model-specific recognition variants";
            return Rule.Variants.Count == 0
                ? "Saved term; add a recognition variant to enable corrections"
                : "Manual variants apply to all models";
        }
    }
}
