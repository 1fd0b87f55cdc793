namespace Lorsabex.Core.Asr.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Controls whether an installed model forwards all decoder hints or fixes one decoder language.
/// </summary>
public enum ModelLanguageBehavior
{
    /// <summary>
    /// The model can use explicit language hints or model-level language detection.
    /// </summary>
    AutoDetectOrExplicit = 0,

    /// <summary>
    /// The model has one decoder language regardless of UI hints.
    /// </summary>
    FixedLanguage = 1,

    /// <summary>
    /// The model has no language selection and always outputs one language.
    /// </summary>
    MonolingualOnly = 2,

    /// <summary>
    /// The model detects the spoken language itself and takes no language hint.
    /// </summary>
    AutoDetectOnly = 3
}

public record ModelMetadata
{
    public string Id { get; init; } = string.Empty;

    public string EngineId { get; init; } = string.Empty;

    public string RecognitionProfileId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string DescriptionKey { get; init; } = string.Empty;

    public string DisplayNameKey { get; init; } = string.Empty;

    public string TechnicalProvider { get; init; } = string.Empty;

    public string TechnicalModel { get; init; } = string.Empty;

    public string LegalModelName { get; init; } = string.Empty;

    public string ModelFamilyId { get; init; } = string.Empty;

    public string ModelFamilyName { get; init; } = string.Empty;

    public string ModelFamilyNameKey { get; init; } = string.Empty;

    public string ModelFamilyDescription { get; init; } = string.Empty;

    public string ModelFamilyDescriptionKey { get; init; } = string.Empty;

    public int ModelFamilyDisplayOrder { get; init; }

    public string VariantDisplayName { get; init; } = string.Empty;

    public string VariantDisplayNameKey { get; init; } = string.Empty;

    public string LanguageSupportTag { get; init; } = string.Empty;

    public string LanguageSupportTagKey { get; init; } = string.Empty;

    public string LanguageScope { get; init; } = string.Empty;

    public string PerformanceTier { get; init; } = string.Empty;

    public string Modifier { get; init; }

    public bool IsRecommendedProfile { get; init; }

    public int DisplayOrder { get; init; }

    public string Version { get; init; } = "1.0.0";

    public long SizeBytes { get; init; }

    public List<string> Languages { get; init; } = [];

    public ModelLanguageBehavior LanguageBehavior { get; init; }

    public string FixedLanguageCode { get; init; }

    public bool SupportsExplicitLanguage { get; init; }

    public bool SupportsAutoDetect { get; init; }

    public string SupportedLanguageSet { get; init; }

    public bool SupportsTranslation { get; init; }

    public string SpeedTier { get; init; } = "balanced";

    public string Description { get; init; } = string.Empty;

    public ModelAccelerationProfile Acceleration { get; init; }

    public ModelAccelerationEvaluation AccelerationEvaluation { get; init; }

    public ModelRuntimeAvailability RuntimeAvailability { get; init; }

    public string Sha256 { get; init; }

    [JsonPropertyName("builtIn")]
    public bool IsBuiltIn { get; init; }

    public ModelFileSource File { get; init; } = new();
}
