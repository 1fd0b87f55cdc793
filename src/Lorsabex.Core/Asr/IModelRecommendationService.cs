/*
 * Defines the recommendation contract; the options overload is a default method that drops the
 * options and calls the two-argument overload.
 */
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Hardware;

namespace Lorsabex.Core.Asr;

public sealed record ModelRecommendationOptions
{
    public bool PreferLowLatency { get; init; }
    public bool DirectMlValidated { get; init; }
    public string? LanguageCode { get; init; }
}

public interface IModelRecommendationService
{
    ModelMetadata? GetRecommendedModel(IEnumerable<ModelMetadata> availableModels, HardwareInfo hardware);

    /// <summary>
    /// Implementations that don't override this ignore every option.
    /// </summary>
    ModelMetadata? GetRecommendedModel(
        IEnumerable<ModelMetadata> availableModels,
        HardwareInfo hardware,
        ModelRecommendationOptions options)
    {
        return GetRecommendedModel(availableModels, hardware);
    }
}
