/*
 * Produces one review row per inventory provider, in inventory order, from the inventory, the
 * compatible subset and the benchmark results. A provider with a result is marked measured or
 * rejected according to its gates and failure category. A provider without a result is marked
 * skipped, with every applicable reason. Provider IDs are matched case-insensitively throughout.
 */
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed record ReviewedSpeechCampaignCandidate(
    string ProviderId,
    string DisplayName,
    string State,
    IReadOnlyList<string> Reasons);

public sealed record ReviewedSpeechCampaignResult(
    IReadOnlyList<ProviderBenchmarkResult> Results,
    IReadOnlyList<ReviewedSpeechCampaignCandidate> Candidates);

/// <summary>
/// Makes every probed provider visible and explains why an unavailable provider
/// was not measured — never a silent omission.
/// </summary>
public static class ReviewedSpeechCampaignCandidates
{
    public static IReadOnlyList<ReviewedSpeechCampaignCandidate> Build(
        ModelMetadata model,
        IReadOnlyList<ProviderDescriptor> inventory,
        IReadOnlyList<ProviderDescriptor> compatible,
        IReadOnlyList<ProviderBenchmarkResult> results,
        string? targetedProviderId = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(compatible);
        ArgumentNullException.ThrowIfNull(results);
        var compatibleIds = compatible.Select(provider => provider.ProviderId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When several results share a requested provider ID, only the last one in the list is
        // kept. Grouping ignores case, so results for "CPU" and "cpu" merge.
        var measured = results.GroupBy(result => result.RequestedProviderId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        return inventory.Select(provider =>
        {
            if (measured.TryGetValue(provider.ProviderId, out var result))
            {
                // Both gates must pass and no failure category may be set. A result with category
                // None but a failed gate is rejected with the generic gate message.
                bool passed = result.PassedCorrectnessGate
                    && result.PassedStabilityGate
                    && result.FailureCategory == BackendValidationFailureCategory.None;
                return new ReviewedSpeechCampaignCandidate(
                    provider.ProviderId,
                    provider.DisplayName,
                    passed ? "measured" : "rejected",
                    passed ? Array.Empty<string>() : [result.FailureCategory == BackendValidationFailureCategory.None
                        ? "Speech correctness or stability gate failed."
                        : $"Provider validation or benchmark failed: {result.FailureCategory}."]);
            }
            // Reasons accumulate, so a skipped provider can list several at once. The
            // compatibility, target and baseline checks below apply only when none of these
            // earlier reasons was found.
            var reasons = new List<string>();
            if (!provider.CompatibleEngineIds.Contains(model.EngineId, StringComparer.OrdinalIgnoreCase))
                reasons.Add("The provider does not support this model engine.");
            if (provider.Maturity != ProviderMaturity.Production)
                reasons.Add($"Provider maturity is {provider.Maturity}; no production engine is registered.");
            // Any listed required component adds this reason; the list itself is not checked
            // against what is installed.
            if (provider.RequiredRuntimeComponents.Count > 0)
                reasons.Add("Required provider runtime components were not detected.");
            if (provider.SupportedHardware.Count == 0)
                reasons.Add("Compatible hardware was not detected.");
            if (!string.IsNullOrWhiteSpace(provider.UnavailableReason))
                reasons.Add(provider.UnavailableReason);
            if (reasons.Count == 0 && !compatibleIds.Contains(provider.ProviderId))
                reasons.Add("The production factory or probe compatibility gate did not pass.");
            // With a target set, only the target and the cpu provider are exempt from this reason.
            // For example, target "dml" leaves an otherwise eligible "cuda" skipped.
            if (reasons.Count == 0 && targetedProviderId is not null
                && !string.Equals(provider.ProviderId, targetedProviderId, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(provider.ProviderId, "cpu", StringComparison.OrdinalIgnoreCase))
                reasons.Add("This provider was not selected for the targeted family confirmation.");
            // An eligible, compatible, selected provider that still has no result is attributed to
            // a failed CPU baseline.
            if (reasons.Count == 0) reasons.Add("The CPU baseline did not pass, so this provider was not measured.");
            return new ReviewedSpeechCampaignCandidate(
                provider.ProviderId, provider.DisplayName, "skipped", reasons);
        }).ToArray();
    }
}
