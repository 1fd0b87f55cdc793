/*
 * Picks a flag image for a transcription language code. GetFlagCode normalizes the code with
 * TranscriptionLanguagePreference.Normalize, then looks it up in a table of language-to-country
 * codes. Two-character codes not in the table pass through unchanged, and anything else gives
 * null. English picks its country from the current UI culture. GetFlagSource turns the country
 * code into a PNG path and returns it only if that file exists.
 */
using System.Globalization;
using System.IO;
using Lorsabex.Core.Asr.Languages;

namespace Lorsabex.App.Windows.Controls;

internal static class LanguageFlagAssets
{
    public static string? GetFlagSource(string? languageCode)
    {
        var pathSegment = GetFlagCode(languageCode);
        if (string.IsNullOrWhiteSpace(pathSegment))
            return null;

        // The flag must sit under Assets/Flags beside the application binaries, named by country
        // code. Returning null instead of a missing path lets callers leave the flag out.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Flags", $"{pathSegment}.png");
        return File.Exists(path) ? path : null;
    }

    public static string? GetFlagCode(string? languageCode)
    {
        var normalized = TranscriptionLanguagePreference.Normalize(languageCode);
        // For example, "sv" maps to "se". "de" is not listed, so the length-2 arm returns "de"
        // itself. "haw" needs its own arm because three-letter codes would otherwise fall to null.
        return normalized switch
        {
            "af" => "za",
            "am" => "et",
            "ar" => "sa",
            "as" => "in",
            "ba" => "ru",
            "be" => "by",
            "bn" => "bd",
            "bo" => "cn",
            "br" => "fr",
            "bs" => "ba",
            "ca" => "es",
            "cs" => "cz",
            "cy" => "gb",
            "da" => "dk",
            "el" => "gr",
            "en" => GetEnglishFlagCode(),
            "eu" => "es",
            "fa" => "ir",
            "gl" => "es",
            "gu" => "in",
            "ha" => "ng",
            "haw" => "us",
            "he" => "il",
            "hi" => "in",
            "hy" => "am",
            "ja" => "jp",
            "jw" => "id",
            "ka" => "ge",
            "kk" => "kz",
            "km" => "kh",
            "kn" => "in",
            "ko" => "kr",
            "la" => "va",
            "lb" => "lu",
            "ln" => "cd",
            "lo" => "la",
            "mi" => "nz",
            "ml" => "in",
            "mr" => "in",
            "ms" => "my",
            "my" => "mm",
            "ne" => "np",
            "nn" => "no",
            "oc" => "fr",
            "pa" => "in",
            "ps" => "af",
            "sa" => "in",
            "sd" => "pk",
            "si" => "lk",
            "sl" => "si",
            "sn" => "zw",
            "sq" => "al",
            "sr" => "rs",
            "su" => "id",
            "sv" => "se",
            "sw" => "tz",
            "ta" => "in",
            "te" => "in",
            "tg" => "tj",
            "tk" => "tm",
            "tl" => "ph",
            "tt" => "ru",
            "uk" => "ua",
            "ur" => "pk",
            "vi" => "vn",
            "yi" => "il",
            "yo" => "ng",
            "zh" => "cn",
            _ when normalized.Length == 2 => normalized,
            _ => null
        };
    }

    private static string GetEnglishFlagCode()
    {
        // This reads the culture on every call, so the flag follows the UI culture at that moment.
        // Only "en-US" (any case) gives "us"; "en-AU", "fr-FR" or the invariant culture's empty
        // name all give "gb".
        var culture = CultureInfo.CurrentUICulture.Name;
        return culture.Equals("en-US", StringComparison.OrdinalIgnoreCase) ? "us" : "gb";
    }
}
