/*
 * Builds and cleans up the list of favorite transcription language codes. The default list starts
 * with the auto code and adds the current UI culture's two-letter language when the catalog knows
 * it. A stored list is normalized, filtered to the auto code or known codes, deduplicated ignoring
 * case, and capped at the maximum.
 */
using System.Globalization;
using Lorsabex.Core.Asr.Languages;

namespace Lorsabex.App.Windows.Services;

public static class AppSettingsDefaults
{
    public const int MaxFavoriteTranscriptionLanguages = 5;

    public static List<string> CreateDefaultFavoriteTranscriptionLanguageCodes()
    {
        var codes = new List<string> { TranscriptionLanguagePreference.AutoCode };
        var localeCode = TranscriptionLanguagePreference.Normalize(
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        if (localeCode != TranscriptionLanguagePreference.AutoCode &&
            WhisperLanguageCatalog.IsKnownLanguage(localeCode, "whisper") &&
            !codes.Contains(localeCode, StringComparer.OrdinalIgnoreCase))
        {
            codes.Add(localeCode);
        }

        return codes;
    }

    public static List<string> NormalizeFavoriteTranscriptionLanguageCodes(
        IEnumerable<string>? languageCodes)
    {
        if (languageCodes is null)
            return CreateDefaultFavoriteTranscriptionLanguageCodes();

        // Take runs after Distinct, so duplicates never use up slots. An empty input stays empty
        // rather than falling back to the defaults; only null does that.
        return languageCodes
            .Select(TranscriptionLanguagePreference.Normalize)
            .Where(code => code == TranscriptionLanguagePreference.AutoCode || WhisperLanguageCatalog.IsKnownLanguage(code, "whisper"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxFavoriteTranscriptionLanguages)
            .ToList();
    }
}
