using System;

namespace Lorsabex.Core.Asr.Languages
{
    /// <summary>
    /// Recognition language preference: auto or a single explicit language code.
    /// </summary>
    public sealed record TranscriptionLanguagePreference(string LanguageCode)
    {
        public const string AutoCode = "auto";

        /// <summary>
        /// Shared auto-detect preference used to avoid repeated allocations.
        /// </summary>
        public static TranscriptionLanguagePreference Auto { get; } = new(AutoCode);

        /// <summary>
        /// LanguageCode is kept as given; compare against this normalized form instead, e.g. " JP "
        /// becomes "ja".
        /// </summary>
        public string NormalizedCode => Normalize(LanguageCode);

        public LanguageSelectionMode Mode =>
            NormalizedCode == AutoCode ? LanguageSelectionMode.Auto : LanguageSelectionMode.Fixed;

        /// <summary>
        /// Normalizes externally supplied language metadata. Legacy regional variants are
        /// conservatively collapsed to the shared base language until numbered backend models
        /// expose separate runtime support (for example, zh-TW remains an alias of zh).
        /// </summary>
        public static string Normalize(string? code)
        {
            // Null, empty or whitespace means auto-detect, so a missing code never yields Fixed
            // mode.
            if (string.IsNullOrWhiteSpace(code))
            {
                return AutoCode;
            }

            // Unmapped codes pass through trimmed and lower-cased, e.g. "EN-US" becomes "en-us".
            var normalized = code.Trim().ToLowerInvariant();
            return normalized switch
            {
                "jp" => "ja",
                "zh-cn" => "zh",
                "zh-tw" => "zh",
                _ => normalized
            };
        }
    }
}
