/*
 * Picks provider-selection thresholds for a model. A policy rule applies only if it matches the
 * model's engine id, model id, version and SHA-256 hash, is the single such match, and passes the
 * bounds in IsSafe. In every other case the caller's fallback is returned unchanged. IsSafe is
 * public, so callers can check thresholds against the same bounds.
 */
using Lorsabex.Core.Asr.Models;
using System;
using System.Linq;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Resolves only a unique per-model threshold rule. Invalid, conflicting,
/// or unsafe rules leave the fallback unchanged.
/// </summary>
public static class ProviderSelectionThresholdResolver
{
    public static ProviderSelectionThresholds Resolve(
        AccelerationCompatibilityPolicy? policy,
        ModelMetadata? model,
        ProviderSelectionThresholds fallback)
    {
        ArgumentNullException.ThrowIfNull(fallback);
        if (model is null || policy?.ModelSelectionThresholds is null)
        {
            return fallback;
        }

        // The file-level hash wins; the model-level hash is used only when the file hash is null.
        var modelHash = model.File.Sha256 ?? model.Sha256;
        // A value that is not exactly 64 hex digits, in either case, ends the lookup before any
        // rule is compared.
        if (!IsSha256(modelHash))
        {
            return fallback;
        }

        // Every field comparison ignores case. Take(2) stops the scan once a second match proves a
        // conflict.
        var matches = policy.ModelSelectionThresholds
            .Where(rule =>
                rule is not null &&
                string.Equals(rule.ModelEngineId, model.EngineId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(rule.ModelId, model.Id, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(rule.ModelArtifactVersion, model.Version, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(rule.ModelArtifactSha256, modelHash, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();

        // Two matching rules count as a conflict and give the fallback, even if both carry equal
        // thresholds.
        return matches.Length == 1 && IsSafe(matches[0].Thresholds)
            ? matches[0].Thresholds
            : fallback;
    }

    /// <summary>
    /// Example: a MinimumSpeedupOverCpu of 0.15 passes but 1.0 fails. Stability must be exactly 1,
    /// and a warmup sample is required.
    /// </summary>
    public static bool IsSafe(ProviderSelectionThresholds? value) =>
        value is not null
        && double.IsFinite(value.MinimumSpeedupOverCpu)
        && value.MinimumSpeedupOverCpu >= 0.15
        && value.MinimumSpeedupOverCpu < 1
        && double.IsFinite(value.MinimumSpeedupOverSupportedProvider)
        && value.MinimumSpeedupOverSupportedProvider >= 0.1
        && value.MinimumSpeedupOverSupportedProvider < 1
        && double.IsFinite(value.MinimumTranscriptParityScore)
        && value.MinimumTranscriptParityScore is >= 0.95 and <= 1
        && double.IsFinite(value.MinimumTranscriptStabilityScore)
        && value.MinimumTranscriptStabilityScore is 1
        && double.IsFinite(value.MaximumReferenceWordErrorRate)
        && value.MaximumReferenceWordErrorRate is >= 0 and <= 0.15
        && value.MinimumMeasuredRuns is >= 3 and <= 20
        && value.RequireWarmupSample;

    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or
            >= 'a' and <= 'f' or
            >= 'A' and <= 'F');
}
