using Lorsabex.Core.Platform;

namespace Lorsabex.Core.Dictation;

/// <summary>Organizational category used to sort and filter dictionary entries.</summary>
public enum PersonalDictionaryEntryKind
{
    /// <summary>Legacy spoken-to-written local replacement rule.</summary>
    LegacyReplacement = 0,

    /// <summary>General organizational vocabulary sent as bounded ASR hints.</summary>
    Term = 1,

    /// <summary>Short spoken expansion resolved locally at the text-input surface.</summary>
    TextExpansion = 2
}

/// <summary>Defines how a high-confidence variant is handled after transcription.</summary>
public enum PersonalDictionaryCorrectionPolicy
{
    /// <summary>Apply only when confidence and context requirements are met.</summary>
    Automatic = 0,

    /// <summary>Create a review suggestion rather than editing the transcript.</summary>
    Suggest = 1,

    /// <summary>Retain the canonical term as hint data while disabling text mutation.</summary>
    Disabled = 2
}

/// <summary>Defines shared deterministic dictionary storage and transformation bounds.</summary>
public static class PersonalDictionaryLimits
{
    /// <summary>
    /// Lengths are counted in scalars, so one surrogate pair counts as one unit, and 200 scalars
    /// can take up to 400 UTF-16 chars.
    /// </summary>
    public const int MaxSpokenFormScalars = 200;
    public const int MaxCanonicalTermScalars = 200;
    /// <summary>
    /// Entries and rules are capped separately, at 5000 each.
    /// </summary>
    public const int MaxEntries = 5000;
    public const int MaxRules = 5000;
    public const int MaxReplacementTemplateScalars = 4000;
}

/// <summary>
/// How a dictionary variant entered the local store. Provenance is product data,
/// independent of dictation usage analytics and never part of support telemetry.
/// </summary>
public enum PersonalDictionaryVariantOrigin
{
    /// <summary>
    /// Values are explicit. Manual is 0 and so is the default origin.
    /// </summary>
    Manual = 0,
    VoiceCalibration = 1,
    TranscriptCorrection = 2
}
