/*
 * Immutable records that only carry data: model family groups, per-row model options, label/value
 * pairs and language choices, with no behavior of their own.
 */
namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Holds a family's models together with an integer DisplayOrder; nothing here sorts by it.
/// </summary>
public sealed record ModelFamilySelectionGroup(
    string FamilyName,
    string Description,
    int DisplayOrder,
    IReadOnlyList<Lorsabex.Core.Asr.Models.ModelMetadata> Models);

/// <summary>
/// HasBadge is stored apart from Badge, so callers must keep the two consistent.
/// </summary>
public sealed record DictationModelOption(
    Lorsabex.Core.Asr.Models.ModelMetadata Model,
    bool IsSelected,
    bool IsRecommended,
    string Badge,
    bool HasBadge,
    int Accuracy,
    int Speed,
    string AccuracyLabel,
    string SpeedLabel,
    IReadOnlyList<string> Features,
    IReadOnlyList<Lorsabex.Core.Asr.Languages.TranscriptionLanguageOption> RowLanguageOptions,
    Lorsabex.Core.Asr.Languages.TranscriptionLanguageOption SelectedRowLanguage,
    bool IsRowLanguageSelectionEnabled,
    string RowLanguageHelperText,
    bool IsExpanded,
    string DetailsButtonAutomationName,
    IReadOnlyList<string> BestForItems,
    IReadOnlyList<string> TradeOffItems,
    IReadOnlyList<ModelInformationItem> ModelInformationItems);

public sealed record ModelInformationItem(string Label, string Value);

/// <summary>
/// Context is typed as object, so a receiver must cast it back to whatever the sender supplied.
/// </summary>
public sealed record TranscriptionLanguageSelection(
    object Context,
    Lorsabex.Core.Asr.Languages.TranscriptionLanguageOption Language);
