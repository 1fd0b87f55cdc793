namespace Lorsabex.Core.Asr.Languages
{
    /// <summary>
    /// UI-facing language option entry.
    /// </summary>
    public sealed record TranscriptionLanguageOption(string Code, string DisplayName, bool IsAutoDetect = false)
    {
        /// <summary>
        /// Same value as DisplayName, exposed under a second name.
        /// </summary>
        public string Label => DisplayName;
    }
}
