/*
 * Decides whether a catalog model is shown at runtime. Models that are not marked hidden by
 * default are always visible, while hidden ones need their feature flag switched on. One
 * special-cased flag can be enabled through an AppContext switch or its own environment variable;
 * every other flag is read from an environment variable derived from its name.
 */
namespace Lorsabex.Core.Asr.Models;

public static class ModelRuntimeGate
{
    public const string EnableGemmaEnvironmentVariable = "LORSABEX_ENABLE_GEMMA_MODELS";
    public const string EnableGemmaAppContextSwitch = "Lorsabex.EnableGemmaModels";

    public static bool IsRuntimeVisible(ModelMetadata model)
    {
        var availability = model.RuntimeAvailability;
        // Both a null availability and a HiddenByDefault that is not true count as visible.
        if (availability?.HiddenByDefault != true)
        {
            return true;
        }

        return IsFeatureEnabled(availability.FeatureFlag);
    }

    public static bool IsFeatureEnabled(string? featureFlag)
    {
        if (string.IsNullOrWhiteSpace(featureFlag))
        {
            // A hidden model with no feature flag stays hidden.
            return false;
        }

        if (string.Equals(featureFlag, "gemma-transcription", StringComparison.OrdinalIgnoreCase))
        {
            return (AppContext.TryGetSwitch(EnableGemmaAppContextSwitch, out var enabled) && enabled) ||
                IsTruthy(Environment.GetEnvironmentVariable(EnableGemmaEnvironmentVariable));
        }

        // Example: the flag " fast.vad-beta " is trimmed and rewritten, so the variable read is
        // LORSABEX_ENABLE_FAST_VAD_BETA.
        return IsTruthy(Environment.GetEnvironmentVariable("LORSABEX_ENABLE_" + NormalizeFeatureFlag(featureFlag)));
    }

    private static string NormalizeFeatureFlag(string featureFlag)
    {
        return featureFlag.Trim().Replace('-', '_').Replace('.', '_').ToUpperInvariant();
    }

    private static bool IsTruthy(string? value)
    {
        // Only 1, true, yes or on are accepted, ignoring case. The value is not trimmed, so "
        // true" counts as false.
        return value is not null &&
            (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(value, "on", StringComparison.OrdinalIgnoreCase));
    }
}
