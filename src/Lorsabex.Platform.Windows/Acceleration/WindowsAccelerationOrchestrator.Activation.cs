/*
 * Decides whether a requested acceleration capability may be switched on by passing it through a
 * fixed chain of gates, returning a CPU result with an explanation at the first gate that refuses.
 * The gates run in order: a CPU request or CPU-only preference, the three known capability ids, a
 * feature flag for each backend, policy evaluation, battery policy, whether the capability can be
 * validated, and a recent-failure cooldown. One reasons list collects text across every step and
 * goes into whichever result is returned. Only after all gates pass does a validation run choose
 * the backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    public async Task<AccelerationActivationResult> ActivateAsync(
        string capabilityId,
        AccelerationPreference preference,
        CancellationToken ct)
    {
        // The snapshot is built once, so the policy, battery and capability-lookup steps all judge
        // the same inventory.
        var snapshot = BuildInventorySnapshot();
        var reasons = new List<string>();

        // A CPU-only preference wins over any id. For example, "cuda-nvidia" with CpuOnly returns
        // cpu here without reading any flag, though the requested backend is still derived from
        // the id.
        if (string.Equals(capabilityId, "cpu-baseline", StringComparison.OrdinalIgnoreCase)
            || preference == AccelerationPreference.CpuOnly)
        {
            reasons.Add(preference == AccelerationPreference.CpuOnly
                ? "Acceleration preference is set to CPU only."
                : "CPU baseline was requested.");
            return BuildActivationResult(
                capabilityId,
                ToRequestedBackendId(capabilityId),
                "cpu",
                activated: false,
                validation: null,
                reasons: reasons);
        }

        bool isDirectMl = string.Equals(capabilityId, "directml-onnx", StringComparison.OrdinalIgnoreCase);
        bool isCuda = string.Equals(capabilityId, "cuda-nvidia", StringComparison.OrdinalIgnoreCase);
        bool isVulkan = string.Equals(capabilityId, "vulkan-cross-vendor", StringComparison.OrdinalIgnoreCase);

        // Ids are compared case-insensitively, and any id other than these three ends here.
        if (!isDirectMl && !isCuda && !isVulkan)
        {
            reasons.Add($"No production activation policy is enabled yet for '{capabilityId}'.");
            return BuildActivationResult(capabilityId, ToRequestedBackendId(capabilityId), "cpu", false, null, reasons);
        }

        // The flag branches pass literal backend ids rather than calling ToRequestedBackendId.
        if (isDirectMl && !_featureFlags.EnableDirectMlOptInSelection)
        {
            reasons.Add("DirectML opt-in selection is disabled by the current feature flags.");
            return BuildActivationResult(capabilityId, "directml", "cpu", false, null, reasons);
        }

        if (isCuda && !_featureFlags.EnableCudaDetection)
        {
            reasons.Add("CUDA detection is disabled by the current feature flags.");
            return BuildActivationResult(capabilityId, "cuda", "cpu", false, null, reasons);
        }

        if (isVulkan && !_featureFlags.EnableVulkanDetection)
        {
            reasons.Add("Vulkan detection is disabled by the current feature flags.");
            return BuildActivationResult(capabilityId, "vulkan", "cpu", false, null, reasons);
        }

        // No provider context is supplied because no validation has run yet at this point.
        var policyDecision = EvaluatePolicy(
            capabilityId,
            ToRequestedBackendId(capabilityId),
            snapshot,
            verifiedProviderContext: null);

        if (policyDecision.BlocksAcceleration)
        {
            // When the policy gives no reason, the message falls back to naming the rule id.
            reasons.Add(policyDecision.Reason
                ?? $"Acceleration policy rule '{policyDecision.RuleId}' disabled this backend.");
            return BuildActivationResult(
                capabilityId,
                ToRequestedBackendId(capabilityId),
                "cpu",
                activated: false,
                validation: null,
                reasons: reasons,
                policyDecision: policyDecision);
        }

        // The reasons list is passed in and this branch adds nothing itself, so any explanation
        // for a battery block comes from that call.
        if (ShouldBatteryPolicyBlock(snapshot.Hardware, preference, reasons))
        {
            return BuildActivationResult(
                capabilityId,
                ToRequestedBackendId(capabilityId),
                "cpu",
                activated: false,
                validation: null,
                reasons: reasons);
        }

        // The capability is null when the snapshot has no matching id, and the generic message
        // below covers that case.
        var capability = snapshot.Capabilities.FirstOrDefault(c =>
            string.Equals(c.CapabilityId, capabilityId, StringComparison.OrdinalIgnoreCase));
        if (!CanValidateCapability(capability))
        {
            reasons.Add(capability?.StatusSummary
                        ?? "The requested acceleration backend is not available for validation on this device.");
            return BuildActivationResult(
                capabilityId,
                ToRequestedBackendId(capabilityId),
                "cpu",
                activated: false,
                validation: null,
                reasons: reasons);
        }

        // Skip if a recent failure cooldown is active for this capability.
        if (await ShouldSkipForRecentFailureAsync(capabilityId, reasons, ct).ConfigureAwait(false))
        {
            return BuildActivationResult(
                capabilityId,
                ToRequestedBackendId(capabilityId),
                "cpu",
                activated: false,
                validation: null,
                reasons: reasons);
        }

        // Validation runs without a model path.
        var result = await RunValidationAsync(capabilityId, modelPath: null, ct).ConfigureAwait(false);
        // A passed result goes to the path decision. A failure builds a CPU decision from the
        // error text, using the literal message when the error is null.
        var decision = result.Passed
            ? BuildPathDecision(snapshot, result, null)
            : BuildCpuDecision(result.ErrorMessage ?? "DirectML validation failed.", "sherpa-onnx");
        reasons.AddRange(decision.Reasons);

        var activationResult = new AccelerationActivationResult
        {
            RequestedCapabilityId = capabilityId,
            RequestedBackendId = ToRequestedBackendId(capabilityId),
            ActiveBackendId = decision.BackendId,
            Activated = decision.BackendId == ToRequestedBackendId(capabilityId),
            UsedFallback = decision.BackendId == "cpu",
            ValidationResult = result,
            SelectedBackendDecision = decision,
            Reasons = reasons,
            ErrorMessage = result.Passed ? null : result.ErrorMessage
        };

        // The earlier returns all go through BuildActivationResult, whereas this path builds the
        // result inline and logs it itself.
        LogActivationResult(activationResult);
        return activationResult;
    }
}
