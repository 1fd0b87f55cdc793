using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Asr.Languages;

/// <summary>
/// The spoken language a model will actually use for a user's preference, and the choices it offers.
/// </summary>
public sealed record ModelLanguageResolution(
    string PreferredLanguageCode,
    string EffectiveLanguageCode,
    IReadOnlyList<TranscriptionLanguageOption> AvailableOptions,
    bool IsSelectionEnabled,
    bool ShouldPassExplicitLanguage,
    string HelperText)
{
    public string DisplayText => WhisperLanguageCatalog.GetDisplayName(EffectiveLanguageCode);
}

/// <summary>
/// Resolves a language preference against a model's language behavior: fixed-language models keep their
/// one language, auto-detect-only models always detect, selectable models take a language they know.
/// </summary>
public static class ModelLanguageResolver
{
    public static ModelLanguageResolution Resolve(ModelMetadata? model, TranscriptionLanguagePreference preference)
    {
        var preferred = preference.NormalizedCode;
        const string auto = TranscriptionLanguagePreference.AutoCode;
        if (model is null)
        {
            return new ModelLanguageResolution(preferred, preferred, WhisperLanguageCatalog.GetOptions("whisper", true),
                true, preferred != auto, "Choose the language you speak, or let the model detect it.");
        }

        switch (model.LanguageBehavior)
        {
            case ModelLanguageBehavior.FixedLanguage:
            case ModelLanguageBehavior.MonolingualOnly:
                var fixedCode = TranscriptionLanguagePreference.Normalize(model.FixedLanguageCode ?? model.Languages.FirstOrDefault() ?? "en");
                var fixedName = WhisperLanguageCatalog.GetDisplayName(fixedCode);
                return new ModelLanguageResolution(preferred, fixedCode,
                    [new TranscriptionLanguageOption(fixedCode, fixedName)], false, true,
                    $"{model.DisplayName} only transcribes {fixedName}.");
            case ModelLanguageBehavior.AutoDetectOnly:
                return new ModelLanguageResolution(preferred, auto, WhisperLanguageCatalog.GetOptions(model.SupportedLanguageSet, true),
                    false, false, $"{model.DisplayName} detects the spoken language itself.");
            default:
                var effective = preferred == auto || WhisperLanguageCatalog.IsKnownLanguage(preferred, model.SupportedLanguageSet)
                    ? preferred
                    : auto;
                return new ModelLanguageResolution(preferred, effective, WhisperLanguageCatalog.GetOptions(model.SupportedLanguageSet, true),
                    true, effective != auto, "Choose the language you speak, or let the model detect it.");
        }
    }
}
