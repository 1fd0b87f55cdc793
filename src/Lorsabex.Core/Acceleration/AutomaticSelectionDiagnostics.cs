/*
 * Builds a diagnostic record that says whether a backend chosen through the Automatic preference
 * passed its per-backend automatic-selection gate. Build returns the snapshot's ready-made record
 * when there is one. Otherwise it sorts the selection into "not-applicable", "enabled",
 * "overridden", "inconsistent" or "blocked". Each result carries the request fields and all three
 * feature flags. An override counts only when a matched policy decision allows the selected
 * backend and has a non-blank rule id.
 */
using System;
using System.Linq;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Gate holds one of the classification strings set by the builder; which optional fields are
/// filled depends on that value.
/// </summary>
public sealed record AutomaticSelectionDiagnostics
{
    public required string Gate { get; init; }

    /// <summary>
    /// OverrideReason is set for both "overridden" and "inconsistent", while the rule id and
    /// rollout fields are set only for "overridden".
    /// </summary>
    public string? OverrideReason { get; init; }

    public string? OverridePolicyRuleId { get; init; }

    public int? OverrideRolloutBucket { get; init; }

    public int? OverrideRolloutPercentage { get; init; }

    public required string RequestSource { get; init; }

    public required AccelerationPreference Preference { get; init; }

    public required string RequestedBackendId { get; init; }

    public required string SelectedBackendId { get; init; }

    public required bool EnableCudaAutomaticSelection { get; init; }

    public required bool EnableDirectMlAutomaticSelection { get; init; }

    public required bool EnableVulkanAutomaticSelection { get; init; }

    public string? Explanation { get; init; }
}

public static class AutomaticSelectionDiagnosticsBuilder
{
    public static AutomaticSelectionDiagnostics Build(AccelerationDiagnosticsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A record already attached to the snapshot is returned as-is, so none of the derivation
        // below runs for it.
        if (snapshot.AutomaticSelection is not null)
        {
            return snapshot.AutomaticSelection;
        }

        AccelerationFeatureFlags featureFlags = snapshot.FeatureFlags;
        string selectedBackendId = snapshot.SelectedBackendId;
        // Both tests must hold: the source must equal "automatic" ignoring case, and the
        // preference must be Automatic.
        bool automaticOwnedSelection =
            string.Equals(snapshot.RequestSource, "automatic", StringComparison.OrdinalIgnoreCase) &&
            snapshot.Preference == AccelerationPreference.Automatic;
        // Backend ids outside the three accelerated ones map to true, so their gate never reads as
        // disabled; the switch matches exactly, so "CUDA" falls to the default.
        bool acceleratedAutomaticTargetEnabled = selectedBackendId switch
        {
            "cuda" => featureFlags.EnableCudaAutomaticSelection,
            "directml" => featureFlags.EnableDirectMlAutomaticSelection,
            "vulkan" => featureFlags.EnableVulkanAutomaticSelection,
            _ => true
        };
        // The first qualifying decision wins; backend and action are compared ignoring case, so a
        // decision for "CUDA" still matches a selected "cuda".
        AccelerationPolicyDiagnosticsSummary? authorizedAutomaticOverride =
            snapshot.PolicyDecisions.FirstOrDefault(decision =>
                decision.Matched &&
                string.Equals(decision.BackendId, selectedBackendId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(decision.Action, "allowBackend", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(decision.RuleId));

        // Requests not made by the automatic path get no gate verdict, only the copied context.
        if (!automaticOwnedSelection)
        {
            return new AutomaticSelectionDiagnostics
            {
                Gate = "not-applicable",
                RequestSource = snapshot.RequestSource,
                Preference = snapshot.Preference,
                RequestedBackendId = snapshot.RequestedBackendId,
                SelectedBackendId = selectedBackendId,
                EnableCudaAutomaticSelection = featureFlags.EnableCudaAutomaticSelection,
                EnableDirectMlAutomaticSelection = featureFlags.EnableDirectMlAutomaticSelection,
                EnableVulkanAutomaticSelection = featureFlags.EnableVulkanAutomaticSelection,
                Explanation = "Backend selection was not made by the Automatic preference path."
            };
        }

        // This is also an exact, case-sensitive match, so an id spelled "Vulkan" falls through to
        // "blocked".
        bool acceleratedAutomaticTargetSelected = selectedBackendId switch
        {
            "cuda" or
            "directml" or
            "vulkan" => true,
            _ => false
        };

        if (acceleratedAutomaticTargetSelected)
        {
            // Example: selected "vulkan" with its flag false and a matched allowBackend rule gives
            // "overridden" with that rule's id, bucket and percentage; without the rule it gives
            // "inconsistent". An enabled flag gives "enabled" even when a rule also matched, and
            // the override fields stay null.
            bool gateOverridden = !acceleratedAutomaticTargetEnabled && authorizedAutomaticOverride is not null;

            return new AutomaticSelectionDiagnostics
            {
                Gate = acceleratedAutomaticTargetEnabled ? "enabled" : gateOverridden ? "overridden" : "inconsistent",
                OverrideReason = acceleratedAutomaticTargetEnabled
                    ? null
                    : gateOverridden
                        ? $"signed-allowBackend-rule-overrode-{selectedBackendId}-automatic-selection-flag"
                        : $"{selectedBackendId}-selected-without-signed-allowBackend-override",
                OverridePolicyRuleId = gateOverridden ? authorizedAutomaticOverride!.RuleId : null,
                OverrideRolloutBucket = gateOverridden ? authorizedAutomaticOverride!.RolloutBucket : null,
                OverrideRolloutPercentage = gateOverridden ? authorizedAutomaticOverride!.RolloutPercentage : null,
                RequestSource = snapshot.RequestSource,
                Preference = snapshot.Preference,
                RequestedBackendId = snapshot.RequestedBackendId,
                SelectedBackendId = selectedBackendId,
                EnableCudaAutomaticSelection = featureFlags.EnableCudaAutomaticSelection,
                EnableDirectMlAutomaticSelection = featureFlags.EnableDirectMlAutomaticSelection,
                EnableVulkanAutomaticSelection = featureFlags.EnableVulkanAutomaticSelection,
                Explanation = acceleratedAutomaticTargetEnabled
                    ? "Automatic preference selected an accelerated backend while the matching automatic-selection gate was enabled."
                    : gateOverridden
                        ? $"Signed allowBackend rule '{authorizedAutomaticOverride!.RuleId}' authorized this canary selection while the local automatic-selection flag was disabled."
                        : "Automatic preference selected an accelerated backend while its local automatic-selection flag was disabled and no matched signed allowBackend rule authorized the override."
            };
        }

        // Reached when the automatic path selected a non-accelerated backend such as "cpu"; no
        // override fields are set.
        return new AutomaticSelectionDiagnostics
        {
            Gate = "blocked",
            RequestSource = snapshot.RequestSource,
            Preference = snapshot.Preference,
            RequestedBackendId = snapshot.RequestedBackendId,
            SelectedBackendId = selectedBackendId,
            EnableCudaAutomaticSelection = featureFlags.EnableCudaAutomaticSelection,
            EnableDirectMlAutomaticSelection = featureFlags.EnableDirectMlAutomaticSelection,
            EnableVulkanAutomaticSelection = featureFlags.EnableVulkanAutomaticSelection,
            Explanation = "Automatic preference did not select an accelerated backend."
        };
    }
}
