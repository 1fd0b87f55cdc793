namespace Lorsabex.Core.Asr.Languages;

/// <summary>
/// Language codes and display names a recognition model's language set accepts
/// ("whisper"/"multilingual": Whisper's languages; "parakeet-tdt-v3": its 25 European languages).
/// </summary>
public static class WhisperLanguageCatalog
{
    private static readonly (string Code, string Name)[] WhisperLanguages =
    [
        ("en", "English"), ("zh", "Chinese"), ("de", "German"), ("es", "Spanish"), ("ru", "Russian"), ("ko", "Korean"),
        ("fr", "French"), ("ja", "Japanese"), ("pt", "Portuguese"), ("tr", "Turkish"), ("pl", "Polish"), ("ca", "Catalan"),
        ("nl", "Dutch"), ("ar", "Arabic"), ("sv", "Swedish"), ("it", "Italian"), ("id", "Indonesian"), ("hi", "Hindi"),
        ("fi", "Finnish"), ("vi", "Vietnamese"), ("he", "Hebrew"), ("uk", "Ukrainian"), ("el", "Greek"), ("ms", "Malay"),
        ("cs", "Czech"), ("ro", "Romanian"), ("da", "Danish"), ("hu", "Hungarian"), ("ta", "Tamil"), ("no", "Norwegian"),
        ("th", "Thai"), ("ur", "Urdu"), ("hr", "Croatian"), ("bg", "Bulgarian"), ("lt", "Lithuanian"), ("la", "Latin"),
        ("mi", "Maori"), ("ml", "Malayalam"), ("cy", "Welsh"), ("sk", "Slovak"), ("te", "Telugu"), ("fa", "Persian"),
        ("lv", "Latvian"), ("bn", "Bengali"), ("sr", "Serbian"), ("az", "Azerbaijani"), ("sl", "Slovenian"), ("kn", "Kannada"),
        ("et", "Estonian"), ("mk", "Macedonian"), ("br", "Breton"), ("eu", "Basque"), ("is", "Icelandic"), ("hy", "Armenian"),
        ("ne", "Nepali"), ("mn", "Mongolian"), ("bs", "Bosnian"), ("kk", "Kazakh"), ("sq", "Albanian"), ("sw", "Swahili"),
        ("gl", "Galician"), ("mr", "Marathi"), ("pa", "Punjabi"), ("si", "Sinhala"), ("km", "Khmer"), ("sn", "Shona"),
        ("yo", "Yoruba"), ("so", "Somali"), ("af", "Afrikaans"), ("oc", "Occitan"), ("ka", "Georgian"), ("be", "Belarusian"),
        ("tg", "Tajik"), ("sd", "Sindhi"), ("gu", "Gujarati"), ("am", "Amharic"), ("yi", "Yiddish"), ("lo", "Lao"),
        ("uz", "Uzbek"), ("fo", "Faroese"), ("ht", "Haitian Creole"), ("ps", "Pashto"), ("tk", "Turkmen"), ("nn", "Nynorsk"),
        ("mt", "Maltese"), ("sa", "Sanskrit"), ("lb", "Luxembourgish"), ("my", "Myanmar"), ("bo", "Tibetan"), ("tl", "Tagalog"),
        ("mg", "Malagasy"), ("as", "Assamese"), ("tt", "Tatar"), ("haw", "Hawaiian"), ("ln", "Lingala"), ("ha", "Hausa"),
        ("ba", "Bashkir"), ("jw", "Javanese"), ("su", "Sundanese"), ("yue", "Cantonese")
    ];

    private static readonly HashSet<string> ParakeetLanguages =
    [
        "bg", "hr", "cs", "da", "nl", "en", "et", "fi", "fr", "de", "el", "hu", "it",
        "lv", "lt", "mt", "pl", "pt", "ro", "sk", "sl", "es", "sv", "ru", "uk"
    ];

    public static IReadOnlyList<TranscriptionLanguageOption> GetOptions(string? languageSet, bool includeAuto)
    {
        var options = new List<TranscriptionLanguageOption>();
        if (includeAuto)
            options.Add(new TranscriptionLanguageOption(TranscriptionLanguagePreference.AutoCode, "Auto-detect", IsAutoDetect: true));
        options.AddRange(WhisperLanguages
            .Where(language => IsInSet(language.Code, languageSet))
            .OrderBy(language => language.Name, StringComparer.OrdinalIgnoreCase)
            .Select(language => new TranscriptionLanguageOption(language.Code, language.Name)));
        return options;
    }

    public static bool IsKnownLanguage(string? code, string? languageSet)
    {
        var normalized = TranscriptionLanguagePreference.Normalize(code);
        return WhisperLanguages.Any(language => language.Code == normalized) && IsInSet(normalized, languageSet);
    }

    public static string GetDisplayName(string? code)
    {
        var normalized = TranscriptionLanguagePreference.Normalize(code);
        if (normalized == TranscriptionLanguagePreference.AutoCode)
            return "Auto-detect";
        foreach (var language in WhisperLanguages)
        {
            if (language.Code == normalized)
                return language.Name;
        }

        return code?.Trim() ?? string.Empty;
    }

    private static bool IsInSet(string code, string? languageSet) =>
        !string.Equals(languageSet, "parakeet-tdt-v3", StringComparison.OrdinalIgnoreCase) || ParakeetLanguages.Contains(code);
}
