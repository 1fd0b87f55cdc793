/*
 * Maps catalog models and stored settings onto the tiered profile ids defined here. Profile,
 * technical and legal names fall back to the model's Id or display name when the catalog leaves
 * them blank. Ids stored by older settings are translated through a fixed table before they are
 * matched against a model.
 */
namespace Lorsabex.Core.Asr.Models;

/// <summary>
/// Central contract for LORSABEX's human-facing model taxonomy.
/// Catalog metadata defines tier, family, language coverage, source, and profile identity;
/// runtime code must resolve these fields from model/profile metadata instead of duplicating them.
/// </summary>
public static class ModelTaxonomy
{
    public const string ExpressEnglish = "stt.express.en";
    public const string LightEnglish = "stt.light.en";
    public const string ExpressGlobal = "stt.express.global";
    public const string LightGlobal = "stt.light.global";
    public const string BalancedEnglish = "stt.balanced.en";
    public const string BalancedGlobal = "stt.balanced.global";
    public const string EnhancedEnglish = "stt.enhanced.en";
    public const string PrecisionGlobal = "stt.precision.global";
    public const string PrecisionGlobalTurbo = "stt.precision.global.turbo";
    public const string RealtimeGlobal = "stt.realtime.global";

    public const string ExpressFamily = "stt.family.express";
    public const string LightFamily = "stt.family.light";
    public const string BalancedFamily = "stt.family.balanced";
    public const string EnhancedFamily = "stt.family.enhanced";
    public const string PrecisionFamily = "stt.family.precision";
    public const string RealtimeFamily = "stt.family.realtime";

    /// <summary>
    /// Lookups ignore case, so an old id that differs only in case migrates the same way. Several
    /// old ids share one target, and a couple of ids already in the stt. form are also redirected
    /// to other profiles.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyModelIdMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["whisper-tiny"] = ExpressEnglish,
        ["whisper-tiny-en"] = ExpressEnglish,
        ["whisper-base"] = LightEnglish,
        ["whisper-base-en"] = LightEnglish,
        ["whisper-tiny-multilingual"] = ExpressGlobal,
        ["whisper-tiny-multilingual-q5_1"] = ExpressGlobal,
        ["whisper-base-multilingual"] = LightGlobal,
        ["whisper-base-multilingual-q5_1"] = LightGlobal,
        ["whisper-small"] = BalancedEnglish,
        ["whisper-small-en"] = BalancedEnglish,
        ["whisper-small-multilingual"] = BalancedGlobal,
        ["whisper-small-multilingual-q5_1"] = BalancedGlobal,
        ["whisper-medium"] = EnhancedEnglish,
        ["whisper-medium-en"] = EnhancedEnglish,
        ["whisper-large-v3"] = PrecisionGlobal,
        ["whisper-large-v3-turbo"] = PrecisionGlobalTurbo,
        ["parakeet-tdt-v3"] = RealtimeGlobal,
        ["nvidia-parakeet-tdt-v3"] = RealtimeGlobal,
        ["stt.enhanced.global"] = EnhancedEnglish,
        ["stt.realtime.en"] = RealtimeGlobal
    };

    public static string GetRecognitionProfileId(ModelMetadata model)
    {
        // A blank or whitespace profile id falls back to the catalog Id, so every model has a
        // profile id to match against.
        return string.IsNullOrWhiteSpace(model.RecognitionProfileId) ? model.Id : model.RecognitionProfileId!;
    }

    public static string GetTechnicalModelId(ModelMetadata model)
    {
        return string.IsNullOrWhiteSpace(model.TechnicalModel) ? model.Id : model.TechnicalModel!;
    }

    public static string GetLegalModelName(ModelMetadata model)
    {
        return string.IsNullOrWhiteSpace(model.LegalModelName) ? model.DisplayName : model.LegalModelName!;
    }

    /// <summary>
    /// Null or blank input comes back unchanged rather than being given a default. Any id that is
    /// not in the table, including a current taxonomy id, is returned as it is.
    /// </summary>
    public static string MigrateStoredModelId(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return modelId!;
        }

        return LegacyModelIdMap.TryGetValue(modelId, out var taxonomyId) ? taxonomyId : modelId;
    }

    /// <summary>
    /// Makes three checks: the raw stored id against the model Id, the raw id against the profile
    /// id, and the migrated id against the profile id. Example: the stored id "stt.realtime.en"
    /// migrates to "stt.realtime.global", which matches a model with that profile id even if its Id
    /// differs.
    /// </summary>
    public static bool ModelMatchesStoredId(ModelMetadata model, string? storedId)
    {
        var migratedId = MigrateStoredModelId(storedId);
        return string.Equals(model.Id, storedId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(GetRecognitionProfileId(model), storedId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(GetRecognitionProfileId(model), migratedId, StringComparison.OrdinalIgnoreCase);
    }
}
