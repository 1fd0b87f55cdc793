using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Versioned, engine-neutral personal-dictionary transfer document.
/// </summary>
public sealed record PersonalDictionaryPortableDocument(
    string Format,
    int SchemaVersion,
    DateTimeOffset ExportedAtUtc,
    IReadOnlyList<PersonalDictionaryPortableEntry>? Entries = null,
    IReadOnlyList<PersonalDictionaryPortableRule>? Rules = null);

public sealed class PersonalDictionaryImportItem
{
    public PersonalDictionaryImportItem(
        PersonalDictionaryPortableRule? sourceRule,
        PersonalDictionaryImportDisposition disposition,
        PersonalDictionaryRule? existingRule,
        string? error,
        bool useImported)
    {
        SourceRule = sourceRule;
        Disposition = disposition;
        ExistingRule = existingRule;
        Error = error;
        UseImported = useImported;
        // An alternation is described by its first spoken form.
        var first = sourceRule?.Variants?.FirstOrDefault();
        Source = new PersonalDictionaryPortableEntry(
            first?.SpokenForm ?? sourceRule!.ReplacementTemplate, sourceRule!.ReplacementTemplate,
            sourceRule.LanguageCode, sourceRule.IsEnabled, sourceRule.RuleKey,
            first?.Origin ?? PersonalDictionaryVariantOrigin.TranscriptCorrection,
            first?.ObservationCount ?? 1,
            first?.EngineId, first?.ModelId,
            first?.IsEnabled ?? true,
            first?.CorrectionPolicy ?? PersonalDictionaryCorrectionPolicy.Suggest,
            first?.HasExplicitPolicyOverride ?? false,
            first?.AmbiguityReason);
    }

    /// <summary>
    /// The portable rule family this item describes.
    /// </summary>
    public PersonalDictionaryPortableRule? SourceRule { get; }

    /// <summary>
    /// A display-friendly projection of <see cref="SourceRule"/>'s first
    /// variant.
    /// </summary>
    public PersonalDictionaryPortableEntry Source { get; }
    public PersonalDictionaryImportDisposition Disposition { get; }

    /// <summary>The existing rule this item conflicts with or merges into.</summary>
    public PersonalDictionaryRule? ExistingRule { get; }

    /// <summary>
    /// The first flattened entry of <see cref="ExistingRule"/>, for display.
    /// </summary>
    public PersonalDictionaryEntry? Existing => (ExistingRule?.Variants.Count ?? 0) > 0
        ? PersonalDictionaryRepository.FlattenForTransfer(ExistingRule!).First()
        : null;

    /// <summary>
    /// Error message when Disposition is <see cref="PersonalDictionaryImportDisposition.Rejected"/>.
    /// </summary>
    public string? Error { get; }

    /// <summary>
    /// Whether the imported item is taken over the local one.
    /// </summary>
    public bool UseImported { get; set; }

    /// <summary>
    /// Human-readable one-line summary for the preview UI.
    /// </summary>
    public string Summary => Disposition switch
    {
        PersonalDictionaryImportDisposition.New => "New entry",
        PersonalDictionaryImportDisposition.Unchanged => "Already identical — skipped",
        PersonalDictionaryImportDisposition.Conflict => "Conflicts with an existing entry",
        _ => Error ?? "Rejected",
    };
}

/// <summary>
/// A full preview of an import.
/// </summary>
public sealed record PersonalDictionaryImportPlan(IReadOnlyList<PersonalDictionaryImportItem> Items)
{
    public int NewCount => Items.Count(i => i.Disposition == PersonalDictionaryImportDisposition.New);
    public int ConflictCount => Items.Count(i => i.Disposition == PersonalDictionaryImportDisposition.Conflict);
    public int UnchangedCount => Items.Count(i => i.Disposition == PersonalDictionaryImportDisposition.Unchanged);
    public int RejectedCount => Items.Count(i => i.Disposition == PersonalDictionaryImportDisposition.Rejected);
}
