/*
 * Startup policy for choosing how dictation engines start and switch. It covers CPU versus GPU
 * transcription paths when the app starts, when the model changes and when the acceleration policy
 * refreshes, plus whether automatic acceleration field evidence may be uploaded. Every member is a
 * static, side-effect-free check over values the caller passes in. Callers usually start on a CPU
 * decision, then later compare the loaded engine and backend with a fresh decision to choose
 * between reloading and reconciling. The eligibility evaluation feeds both the upload gate and the
 * startup lifecycle record, and that record in turn gates completed-campaign telemetry.
 */
using System.Collections.Generic;
using System.Text.Json;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Acceleration.FieldEvidence;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Hardware;
using Lorsabex.Core.Licensing;

namespace Lorsabex.App.Windows.Startup;

internal static class AppStartupPolicy
{
    /// <summary>
    /// Reason strings carried in eligibility decisions; this class compares them with ordinal,
    /// case-sensitive equality.
    /// </summary>
    internal const string EligibilityReasonEligible = "eligible";
    internal const string EligibilityReasonSettingsUnavailable = "settings-unavailable";
    internal const string EligibilityReasonPrivateMode = "private-mode";
    internal const string EligibilityReasonCampaignUnavailable = "campaign-unavailable";
    internal const string EligibilityReasonAlreadyCompleted = "already-completed";
    internal const string EligibilityReasonAwaitingAccelerationReady = "awaiting-acceleration-ready";

    /// <summary>
    /// Reports true when the provenance default action changed, compared case-insensitively with
    /// two nulls counting as equal. Otherwise it reports true when the JSON serializations of the
    /// two policies differ in any character.
    /// </summary>
    internal static bool ShouldReevaluateAccelerationAfterPolicyRefresh(
        AccelerationCompatibilityPolicy previous,
        AccelerationPolicyProvenance? previousProvenance,
        AccelerationCompatibilityPolicy current,
        AccelerationPolicyProvenance? currentProvenance)
    {
        if (!string.Equals(previousProvenance?.DefaultAction, currentProvenance?.DefaultAction, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.Equals(
            JsonSerializer.Serialize(previous),
            JsonSerializer.Serialize(current),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Only these three statuses block startup; every other status lets the app continue.
    /// </summary>
    internal static bool ShouldBlockOnStartup(AppControlResult result)
    {
        return result.Status is AppControlStatus.MandatoryUpdateRequired
            or AppControlStatus.AccessDenied
            or AppControlStatus.Expired;
    }

    internal static TranscriptionPathDecision BuildCpuFirstStartupDecision(ModelMetadata model)
    {
        return BuildCpuDecision(
            model,
            "Startup uses CPU first so dictation readiness is not blocked by acceleration checks.");
    }

    /// <summary>
    /// A different artifact or a different model id, compared case-insensitively, forces a CPU
    /// start. Only the same model on the same artifact is handed to the caller's sameModelDecision.
    /// </summary>
    internal static TranscriptionPathDecision BuildModelSwitchDecision(
        string? loadedModelId,
        ModelMetadata selectedModel,
        Func<ModelMetadata, TranscriptionPathDecision> sameModelDecision,
        bool sameArtifact = true)
    {
        return !sameArtifact ||
               !string.Equals(loadedModelId, selectedModel.Id, StringComparison.OrdinalIgnoreCase)
            ? BuildCpuDecision(
                selectedModel,
                "The newly selected model starts on CPU until its acceleration proof is checked.")
            : sameModelDecision(selectedModel);
    }

    /// <summary>
    /// The decider's result is used only when CPU-only is not chosen, hardware and a decider exist,
    /// and battery saver is off or AC power is present. Battery saver on while plugged in still
    /// qualifies.
    /// </summary>
    internal static TranscriptionPathDecision BuildInitialStartupDecision(
        ModelMetadata model,
        HardwareInfo? hardware,
        AccelerationPreference preference,
        ITranscriptionPathDecider? pathDecider = null)
    {
        if (preference != AccelerationPreference.CpuOnly &&
            hardware is not null &&
            (!hardware.BatterySaverEnabled || hardware.OnAcPower) &&
            pathDecider is not null)
        {
            var decision = pathDecider.Decide(model, hardware);
            // A decision that prefers GPU but names the "cpu" backend is discarded, so this path
            // returns only genuinely accelerated decisions; everything else falls through to the
            // CPU-first decision.
            if (decision.PreferGpu &&
                !string.Equals(decision.BackendId, "cpu", StringComparison.OrdinalIgnoreCase))
            {
                return decision;
            }
        }

        return BuildCpuFirstStartupDecision(model);
    }

    /// <summary>
    /// Builds the candidate list with the selected model first, then the fallbacks, dropping nulls
    /// and models the callback reports unavailable. For example, selected "base" with fallbacks
    /// "BASE" and "tiny" yields base and tiny, because DistinctBy keeps the first id seen
    /// regardless of case.
    /// </summary>
    internal static IReadOnlyList<ModelMetadata> BuildInstalledModelFallbackCandidates(
        ModelSelectionDecision decision,
        Func<ModelMetadata, bool> isModelAvailable)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(isModelAvailable);

        return new[] { decision.SelectedModel }
            .Concat(decision.Fallbacks)
            .Where(model => model is not null && isModelAvailable(model))
            .Cast<ModelMetadata>()
            .DistinctBy(model => model.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Engine ids other than the two named ones, and a null model or engine id, map to
    /// "whisper-cpp". The match is exact and case-sensitive, so "Sherpa-Onnx" also becomes
    /// "whisper-cpp".
    /// </summary>
    internal static TranscriptionPathDecision BuildCpuDecision(ModelMetadata model, string reason)
    {
        var engineId = model?.EngineId switch
        {
            "sherpa-onnx" => "sherpa-onnx",
            "gemma-transformers" => "gemma-transformers",
            _ => "whisper-cpp",
        };

        return new TranscriptionPathDecision
        {
            EngineId = engineId,
            BackendId = "cpu",
            PreferGpu = false,
            Reasons = [reason],
            FallbackBackendIds = Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Reconciling applies only when the loaded model and engine already match the decision and
    /// only the backend differs. The final backend check is an exact, case-sensitive match against
    /// four names, unlike the case-insensitive comparisons before it.
    /// </summary>
    internal static bool ShouldReconcileBackend(
        string? loadedModelId,
        ModelMetadata activeModel,
        string? activeBackendId,
        TranscriptionPathDecision decision)
    {
        return !string.IsNullOrWhiteSpace(loadedModelId) &&
               string.Equals(loadedModelId, activeModel.Id, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(decision.EngineId, activeModel.EngineId, StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(activeBackendId, decision.BackendId, StringComparison.OrdinalIgnoreCase) &&
               decision.BackendId is "cpu" or "directml" or "cuda" or "vulkan";
    }

    internal static bool IsBackendMismatch(TranscriptionPathDecision decision, string? actualBackendId)
    {
        return !string.Equals(decision.BackendId, actualBackendId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks eligibility against the field evidence service's current campaign id.
    /// </summary>
    internal static bool ShouldUploadAutomaticAccelerationFieldEvidence(AppSettings? settings)
    {
        return ShouldUploadAutomaticAccelerationFieldEvidence(
            settings,
            AccelerationFieldEvidenceService.CurrentFieldTestId);
    }

    /// <summary>
    /// Treats acceleration as ready, so the result depends only on settings and the campaign id.
    /// </summary>
    internal static bool ShouldUploadAutomaticAccelerationFieldEvidence(
        AppSettings? settings,
        string? currentCampaignId)
    {
        return EvaluateAutomaticAccelerationFieldEvidenceEligibility(
            settings,
            currentCampaignId,
            accelerationReady: true).Eligible;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one supplies the reason: missing settings,
    /// private mode, no campaign, campaign already completed, then acceleration not ready. Eligible
    /// is true only when all of them pass.
    /// </summary>
    internal static AutomaticFieldEvidenceEligibilityDecision EvaluateAutomaticAccelerationFieldEvidenceEligibility(
        AppSettings? settings,
        string? currentCampaignId,
        bool accelerationReady)
    {
        if (settings is null)
        {
            return new(
                Eligible: false,
                Reason: EligibilityReasonSettingsUnavailable,
                CampaignDerived: false,
                PrivateMode: false,
                CurrentCampaignCompleted: false,
                AccelerationReady: accelerationReady);
        }

        if (settings.PrivateMode)
        {
            return new(
                Eligible: false,
                Reason: EligibilityReasonPrivateMode,
                CampaignDerived: !string.IsNullOrWhiteSpace(currentCampaignId),
                PrivateMode: true,
                CurrentCampaignCompleted: false,
                AccelerationReady: accelerationReady);
        }

        if (string.IsNullOrWhiteSpace(currentCampaignId))
        {
            return new(
                Eligible: false,
                Reason: EligibilityReasonCampaignUnavailable,
                CampaignDerived: false,
                PrivateMode: false,
                CurrentCampaignCompleted: false,
                AccelerationReady: accelerationReady);
        }

        // The stored campaign id must match exactly, including case, to count as completed.
        var currentCampaignCompleted = string.Equals(
            settings.AutomaticAccelerationFieldEvidenceCampaignId,
            currentCampaignId,
            StringComparison.Ordinal);
        if (currentCampaignCompleted)
        {
            return new(
                Eligible: false,
                Reason: EligibilityReasonAlreadyCompleted,
                CampaignDerived: true,
                PrivateMode: false,
                CurrentCampaignCompleted: true,
                AccelerationReady: accelerationReady);
        }

        if (!accelerationReady)
        {
            return new(
                Eligible: false,
                Reason: EligibilityReasonAwaitingAccelerationReady,
                CampaignDerived: true,
                PrivateMode: false,
                CurrentCampaignCompleted: false,
                AccelerationReady: false);
        }

        return new(
            Eligible: true,
            Reason: EligibilityReasonEligible,
            CampaignDerived: true,
            PrivateMode: false,
            CurrentCampaignCompleted: false,
            AccelerationReady: true);
    }

    /// <summary>
    /// Evaluates with acceleration not yet ready, so Eligible is never true here. When every other
    /// check passes, the result is stage "awaiting_ready" with result "deferred"; any earlier
    /// failure gives stage "eligibility" with result "blocked".
    /// </summary>
    internal static AutomaticFieldEvidenceStartupLifecycleDecision EvaluateAutomaticAccelerationFieldEvidenceAtStartup(
        AppSettings? settings,
        string? currentCampaignId)
    {
        var decision = EvaluateAutomaticAccelerationFieldEvidenceEligibility(
            settings,
            currentCampaignId,
            accelerationReady: false);
        var stage = string.Equals(
            decision.Reason,
            EligibilityReasonAwaitingAccelerationReady,
            StringComparison.Ordinal)
            ? "awaiting_ready"
            : "eligibility";
        var result = string.Equals(
            decision.Reason,
            EligibilityReasonAwaitingAccelerationReady,
            StringComparison.Ordinal)
            ? "deferred"
            : "blocked";

        return new(
            Stage: stage,
            Result: result,
            Reason: decision.Reason);
    }

    /// <summary>
    /// True only for an eligibility-stage block whose reason is already-completed, when the
    /// telemetry campaign id stored in settings differs from the current one. It keeps returning
    /// true until settings record that campaign id; null settings also count as differing.
    /// </summary>
    internal static bool ShouldEmitCompletedCampaignEligibilityTelemetry(
        AppSettings? settings,
        string? currentCampaignId,
        AutomaticFieldEvidenceStartupLifecycleDecision lifecycle)
    {
        return string.Equals(lifecycle.Stage, "eligibility", StringComparison.Ordinal) &&
               string.Equals(lifecycle.Result, "blocked", StringComparison.Ordinal) &&
               string.Equals(lifecycle.Reason, EligibilityReasonAlreadyCompleted, StringComparison.Ordinal) &&
               !string.IsNullOrWhiteSpace(currentCampaignId) &&
               !string.Equals(
                   settings?.AutomaticAccelerationFieldEvidenceCompletedTelemetryCampaignId,
                   currentCampaignId,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// The comparative benchmark runs only for whisper-cpp, compared case-insensitively, with a
    /// model path available, on AC power and with battery saver off. Any other combination gets
    /// safe validation.
    /// </summary>
    internal static AccelerationFieldTestProfile ResolveAutomaticAccelerationFieldTestProfile(
        string? engineId,
        bool modelPathAvailable,
        bool onAcPower,
        bool batterySaverEnabled)
    {
        return string.Equals(engineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase) && modelPathAvailable && onAcPower && !batterySaverEnabled
            ? AccelerationFieldTestProfile.ComparativeBenchmark
            : AccelerationFieldTestProfile.SafeValidation;
    }

    /// <summary>
    /// Null hardware forces CPU only under CpuOnly. Otherwise CPU is chosen on battery when battery
    /// saver is on or the preference is PreferBattery; on AC power neither rule applies.
    /// </summary>
    internal static bool ShouldUseCpuForPreference(AccelerationPreference preference, HardwareInfo? hardware)
    {
        return preference switch
        {
            AccelerationPreference.CpuOnly => true,
            _ when hardware is not null && hardware.BatterySaverEnabled && !hardware.OnAcPower => true,
            _ when hardware is not null && preference is AccelerationPreference.PreferBattery && !hardware.OnAcPower => true,
            _ => false,
        };
    }

    /// <summary>
    /// Returns FastNonBlocking for every preference.
    /// </summary>
    internal static AccelerationStartupMode ResolveAccelerationStartupMode(AccelerationPreference preference)
    {
        return AccelerationStartupMode.FastNonBlocking;
    }

    /// <summary>
    /// Deferred DirectML validation needs fast startup mode, a preference other than CpuOnly, and
    /// validation enabled. It also needs no existing "directml-onnx" result and the matching
    /// selection flag, opt-in for PreferSpeed and automatic for the other preferences.
    /// </summary>
    internal static bool ShouldRunDeferredAccelerationValidation(AccelerationStartupResult result)
    {
        if (result.Mode != AccelerationStartupMode.FastNonBlocking ||
            result.Preference == AccelerationPreference.CpuOnly ||
            !result.FeatureFlags.EnableDirectMlValidation)
        {
            return false;
        }

        if (result.ValidationResults.ContainsKey("directml-onnx"))
        {
            return false;
        }

        if (result.Preference == AccelerationPreference.PreferSpeed &&
            !result.FeatureFlags.EnableDirectMlOptInSelection)
        {
            return false;
        }

        if (result.Preference != AccelerationPreference.PreferSpeed &&
            !result.FeatureFlags.EnableDirectMlAutomaticSelection)
        {
            return false;
        }

        // Finally a directml-onnx capability must be in a state that still needs proof: evaluation
        // only, installed but unvalidated, or failed validation.
        return result.Capabilities.Any(c => string.Equals(c.CapabilityId, "directml-onnx", StringComparison.OrdinalIgnoreCase) &&
            c.Status is AccelerationStatus.EvaluationOnly or AccelerationStatus.InstalledButUnvalidated or AccelerationStatus.FailedValidation);
    }

    /// <summary>
    /// Forces a reload when the artifact changed, no model is loaded, a different model is loaded,
    /// or the engine is uninitialized or disposed. Otherwise it reloads only when the engine id or
    /// backend differs from the decision.
    /// </summary>
    internal static bool ShouldReloadForAccelerationPolicy(
        string? loadedModelId,
        ModelMetadata activeModel,
        string? loadedEngineId,
        string? activeBackendId,
        AsrEngineState? engineState,
        TranscriptionPathDecision decision,
        bool sameArtifact = true)
    {
        if (!sameArtifact ||
            string.IsNullOrWhiteSpace(loadedModelId) ||
            !string.Equals(loadedModelId, activeModel.Id, StringComparison.OrdinalIgnoreCase) ||
            engineState is AsrEngineState.Uninitialized or AsrEngineState.Disposed)
        {
            return true;
        }

        return !string.Equals(loadedEngineId, decision.EngineId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(activeBackendId, decision.BackendId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike IsBackendMismatch, a decision for a backend the watchdog does not count as
    /// accelerated never reports a mismatch.
    /// </summary>
    internal static bool IsAcceleratedBackendMismatch(TranscriptionPathDecision decision, string? actualBackendId)
    {
        return BackendRuntimePerformanceWatchdog.IsAcceleratedBackend(decision.BackendId) &&
               !string.Equals(decision.BackendId, actualBackendId, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Result of the field evidence eligibility checks: the reason string plus flags recording which
/// conditions held when the decision was made.
/// </summary>
internal sealed record AutomaticFieldEvidenceEligibilityDecision(
    bool Eligible,
    string Reason,
    bool CampaignDerived,
    bool PrivateMode,
    bool CurrentCampaignCompleted,
    bool AccelerationReady);

/// <summary>
/// Startup lifecycle record pairing a stage ("awaiting_ready" or "eligibility") and a result
/// ("deferred" or "blocked") with the eligibility reason.
/// </summary>
internal sealed record AutomaticFieldEvidenceStartupLifecycleDecision(
    string Stage,
    string Result,
    string Reason);
