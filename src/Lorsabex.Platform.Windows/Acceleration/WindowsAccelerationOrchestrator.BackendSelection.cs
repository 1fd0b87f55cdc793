/*
 * Picks the backend the active speech model starts on. Whisper models go through a pinned-adapter
 * lookup, a speed result, policy checks and a CUDA or Vulkan failure cooldown. Other models reach
 * DirectML only after a passing validation, two policy checks, feature-flag and battery rules, a
 * cooldown check and a model-aware load probe. Each rejection adds a readable reason to
 * caller-owned lists and falls back to a CPU or path-decider decision. Helper predicates decide
 * whether validation or probe evidence matches the active model's id, version and SHA-256 exactly,
 * which governs whether policy is judged at model-inference level.
 */
using System.Linq;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    /// <summary>
    /// Returns a SelectionResult holding the decision and the backend id that was under
    /// consideration, plus the model probe on the DirectML path. Every early return records why in
    /// skipReasons; only a DirectML validation error goes to failureReasons. The checks run
    /// cheapest-first, and the model probe comes last, after policy, flags and cooldown have all
    /// passed.
    /// </summary>
    private async Task<SelectionResult> SelectStartupBackendAsync(
        AccelerationStartupMode mode,
        InventorySnapshot snapshot,
        BackendValidationResult? directMlValidation,
        List<string> skipReasons,
        List<string> failureReasons,
        CancellationToken ct)
    {
        // Only the non-Whisper returns below use this value; the Whisper branch reports its own
        // backend ids.
        var requestedBackendId = GetRequestedStartupBackendId(snapshot, directMlValidation);

        if (IsWhisperCppModel(_activeModel))
        {
            // A Whisper model stops at the first check that fails, and each failure falls back to
            // CPU with "whisper-cpp" as the engine.
            var pinnedAdapter = ResolveWhisperAdapterSelection(snapshot);
            // A blocking decision tied to the pinned adapter ends selection at once; when it has
            // no Reason, a message naming its RuleId is recorded instead.
            if (pinnedAdapter.Decision?.BlocksAcceleration ?? false)
            {
                skipReasons.Add(pinnedAdapter.Decision.Reason
                    ?? $"Acceleration policy rule '{pinnedAdapter.Decision.RuleId}' disabled {pinnedAdapter.BackendId}.");
                return new SelectionResult(BuildCpuDecision(
                    "Compatibility policy keeps Whisper on CPU.",
                    "whisper-cpp"), pinnedAdapter.BackendId ?? "cpu");
            }

            // A policy exists but no adapter ordinal could be matched, so no device is guessed and
            // Whisper stays on CPU.
            if (pinnedAdapter.Policy is not null && pinnedAdapter.ResolvedOrdinal is null)
            {
                skipReasons.Add(pinnedAdapter.Reason
                    ?? "Policy-selected Whisper adapter could not be resolved safely.");
                return new SelectionResult(BuildCpuDecision(
                    "Policy-selected Whisper adapter could not be resolved safely.",
                    "whisper-cpp"), pinnedAdapter.BackendId ?? "cpu");
            }

            var speedResult = await LoadCachedWhisperSpeedResultAsync(snapshot, ct)
                .ConfigureAwait(false);
            var whisperDecision = BuildWhisperPathDecision(snapshot, speedResult, pinnedAdapter);
            // With a policy-pinned adapter, provider-neutral selection is skipped so the pinned
            // backend and ordinal are kept as built.
            if (pinnedAdapter.Policy is null)
            {
                whisperDecision = await ApplyProviderNeutralSelectionAsync(
                    snapshot,
                    whisperDecision,
                    skipReasons,
                    ct).ConfigureAwait(false);
            }
            // When the chosen backend maps to no capability id, the general policy check is
            // skipped for it.
            var whisperCapabilityId = ToCapabilityId(whisperDecision.BackendId);
            if (whisperCapabilityId is not null)
            {
                var policyDecision = EvaluatePolicy(whisperCapabilityId, whisperDecision.BackendId, snapshot);
                if (policyDecision.BlocksAcceleration)
                {
                    skipReasons.Add(policyDecision.Reason
                        ?? $"Acceleration policy rule '{policyDecision.RuleId}' disabled {whisperDecision.BackendId}.");
                    return new SelectionResult(BuildCpuDecision(
                        $"Compatibility policy keeps Whisper on CPU.",
                        "whisper-cpp"), whisperDecision.BackendId);
                }
            }
            // CUDA and Vulkan failure cooldowns are keyed by a scope built from the capability
            // name and the pinned adapter, so they are tracked apart from the plain
            // "directml-onnx" key used below.
            if (whisperDecision.BackendId == "cuda" &&
                await ShouldSkipForRecentFailureAsync(
                    BuildFailureScope("cuda-nvidia", pinnedAdapter.Adapter),
                    skipReasons,
                    ct).ConfigureAwait(false))
            {
                return new SelectionResult(BuildCpuDecision(
                    "Recent CUDA acceleration failures are in cooldown.",
                    "whisper-cpp"), whisperDecision.BackendId);
            }

            if (whisperDecision.BackendId == "vulkan" &&
                await ShouldSkipForRecentFailureAsync(
                    BuildFailureScope("vulkan-cross-vendor", pinnedAdapter.Adapter),
                    skipReasons,
                    ct).ConfigureAwait(false))
            {
                return new SelectionResult(BuildCpuDecision(
                    "Recent Vulkan acceleration failures are in cooldown.",
                    "whisper-cpp"), whisperDecision.BackendId);
            }

            // Every Whisper check passed, so the decision is returned as it stands.
            return new SelectionResult(
                whisperDecision,
                whisperDecision.BackendId);
        }

        // A null validation also lands here, because null?.Passed is not true. Only a non-empty
        // error message is recorded, and it goes to failureReasons rather than skipReasons.
        if (directMlValidation?.Passed != true)
        {
            if (directMlValidation?.ErrorMessage is { Length: > 0 } validationFailure)
            {
                failureReasons.Add(validationFailure);
            }

            // Passing null validation to BuildPathDecision keeps DirectML out of the path
            // decider's options.
            return new SelectionResult(BuildPathDecision(snapshot, null), requestedBackendId);
        }

        // This first policy pass carries no model context; a second pass below adds the runtime
        // version and validation level once probe evidence exists.
        var directMlPolicyDecision = EvaluatePolicy("directml-onnx", "directml", snapshot);
        if (directMlPolicyDecision.BlocksAcceleration)
        {
            skipReasons.Add(directMlPolicyDecision.Reason
                ?? $"Acceleration policy rule '{directMlPolicyDecision.RuleId}' disabled DirectML.");
            return new SelectionResult(BuildPathDecision(snapshot, null), requestedBackendId);
        }

        if (!IsDirectMlAutomaticSelectionAllowed(snapshot.Hardware, skipReasons))
        {
            return new SelectionResult(BuildPathDecision(snapshot, null), requestedBackendId);
        }

        // The DirectML cooldown uses the bare capability id, with no adapter scope.
        if (await ShouldSkipForRecentFailureAsync("directml-onnx", skipReasons, ct).ConfigureAwait(false))
        {
            return new SelectionResult(BuildPathDecision(snapshot, null), requestedBackendId);
        }

        // A missing or failed probe returns the CPU-side decision, but a failed probe is still
        // carried in the result.
        var modelProbe = await ResolveDirectMlModelProbeAsync(mode, snapshot, skipReasons, ct)
            .ConfigureAwait(false);
        if (!IsSuccessfulDirectMlModelProbe(modelProbe))
        {
            return new SelectionResult(BuildPathDecision(snapshot, null), requestedBackendId, modelProbe);
        }

        // The file-level hash wins, and the model-level hash is the fallback.
        var expectedModelSha = _activeModel?.File.Sha256 ?? _activeModel?.Sha256;
        // The comparison ignores case, so an uppercase expected hash matches a lowercase probe
        // cache key. It is exact only when IsSha256 accepts the expected value.
        var exactModel = IsSha256(expectedModelSha)
            && string.Equals(modelProbe?.CacheKey?.ModelArtifactSha256, expectedModelSha, StringComparison.OrdinalIgnoreCase);
        // A missing sha is legacy evidence and must not claim model-inference.
        var validationLevel = exactModel ? ModelInferenceValidationLevel : null;
        var modelAwareDirectMlPolicyDecision = EvaluatePolicy(
            "directml-onnx",
            "directml",
            snapshot,
            new ProviderPolicyContext
            {
                RuntimeVersion = ResolvePolicyRuntimeVersion(snapshot.Runtime, "directml"),
                ValidationLevel = validationLevel
            });
        // A rule that applies only at the model-inference validation level can block DirectML here
        // even after the first policy pass allowed it.
        if (modelAwareDirectMlPolicyDecision.BlocksAcceleration)
        {
            skipReasons.Add(modelAwareDirectMlPolicyDecision.Reason
                ?? $"Acceleration policy rule '{modelAwareDirectMlPolicyDecision.RuleId}' disabled DirectML after model validation.");
            return new SelectionResult(BuildPathDecision(snapshot, null), requestedBackendId, modelProbe);
        }

        // Only at this point does the passing validation reach the path decider, alongside the
        // probe; provider-neutral selection may still change the result.
        var decision = BuildPathDecision(snapshot, directMlValidation, modelProbe);
        decision = await ApplyProviderNeutralSelectionAsync(snapshot, decision, skipReasons, ct)
            .ConfigureAwait(false);
        return new SelectionResult(decision, requestedBackendId, modelProbe);
    }

    /// <summary>
    /// Applies only to the "sherpa-onnx" engine and returns null for any other engine or for no
    /// model. A live probe runs only in FullValidation mode with an existing model directory;
    /// otherwise a cached result is read. A failed probe is returned after its reason is recorded,
    /// so callers still test it with IsSuccessfulDirectMlModelProbe.
    /// </summary>
    private async Task<ModelLoadProbeResult?> ResolveDirectMlModelProbeAsync(
        AccelerationStartupMode mode,
        InventorySnapshot snapshot,
        List<string> skipReasons,
        CancellationToken ct)
    {
        if (_activeModel is null ||
            !string.Equals(_activeModel.EngineId, "sherpa-onnx", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        ModelLoadProbeResult? probe;
        if (mode == AccelerationStartupMode.FullValidation &&
            !string.IsNullOrWhiteSpace(_activeModelPath) &&
            Directory.Exists(_activeModelPath))
        {
            probe = await _modelLoadProbeService.ProbeAsync(
                _activeModel,
                _activeModelPath,
                "directml",
                snapshot.Hardware,
                snapshot.Runtime,
                ct).ConfigureAwait(false);
        }
        else
        {
            probe = await _modelLoadProbeService.GetCachedResultAsync(
                _activeModel,
                "directml",
                snapshot.Hardware,
                snapshot.Runtime,
                ct).ConfigureAwait(false);
        }

        if (probe is null)
        {
            skipReasons.Add("No model-aware DirectML validation result is available for the active model.");
            return null;
        }

        if (!IsSuccessfulDirectMlModelProbe(probe))
        {
            skipReasons.Add(probe.FailureReason
                ?? "Model-aware DirectML validation did not confirm the active model on the requested provider.");
        }

        return probe;
    }

    /// <summary>
    /// Success needs completed initialization and inference with no CPU fallback, timeout,
    /// cancellation or failure category, plus the probe's engine, model id and version matching the
    /// active model. DirectML must be both requested and actually used, so a silent provider switch
    /// fails. When the active model has no hash, any probe hash is accepted here, unlike the
    /// stricter check that sets the validation level above.
    /// </summary>
    private bool IsSuccessfulDirectMlModelProbe(ModelLoadProbeResult? probe)
    {
        return probe is not null &&
            _activeModel is not null &&
            probe.InitializationSucceeded &&
            probe.InferenceSucceeded &&
            !probe.CpuFallbackOccurred &&
            !probe.TimedOut &&
            !probe.Cancelled &&
            probe.FailureCategory == BackendValidationFailureCategory.None &&
            string.Equals(probe.EngineId, _activeModel.EngineId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(probe.ModelId, _activeModel.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(probe.ModelArtifactVersion, _activeModel.Version, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(_activeModel.File.Sha256 ?? _activeModel.Sha256) ||
                string.Equals(probe.CacheKey?.ModelArtifactSha256, _activeModel.File.Sha256 ?? _activeModel.Sha256, StringComparison.OrdinalIgnoreCase)) &&
            string.Equals(probe.RequestedProviderId, "directml", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(probe.RequestedProviderId, probe.ActualProviderId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-runs policy at model-inference level only for evidence that matches the active model
    /// exactly; any other validation comes back unchanged. A blocking rule yields a copy marked
    /// failed with ValidationDisabled and the rule's reason.
    /// </summary>
    private BackendValidationResult ApplyValidatedPolicy(
        BackendValidationResult validation,
        InventorySnapshot snapshot)
    {
        if (!HasExactModelInferenceEvidence(validation))
        {
            return validation;
        }

        var requestedBackendId = validation.RequestedBackendId;
        var decision = EvaluatePolicy(validation.CapabilityId, requestedBackendId, snapshot, new ProviderPolicyContext
        {
            RuntimeVersion = ResolvePolicyRuntimeVersion(snapshot.Runtime, requestedBackendId),
            ValidationLevel = ModelInferenceValidationLevel
        });
        if (!decision.BlocksAcceleration)
        {
            return validation;
        }

        return validation with
        {
            Passed = false,
            FailureCategory = BackendValidationFailureCategory.ValidationDisabled,
            ErrorMessage = decision.Reason
                ?? $"Acceleration policy rule '{decision.RuleId}' disabled this backend after model validation."
        };
    }

    /// <summary>
    /// Requires a passing validation at the ModelLoadProbe or CorrectnessCheck stage, where the
    /// requested backend equals both the actual backend and the one mapped from the capability id.
    /// </summary>
    private bool HasExactModelInferenceEvidence(BackendValidationResult validation)
    {
        if (_activeModel is null ||
            !validation.Passed ||
            validation.FailureCategory != BackendValidationFailureCategory.None ||
            validation.ValidationStage is not (BackendValidationStage.ModelLoadProbe or BackendValidationStage.CorrectnessCheck) ||
            string.IsNullOrWhiteSpace(validation.RequestedBackendId) ||
            !string.Equals(validation.RequestedBackendId, validation.ActualBackendId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(validation.RequestedBackendId, ToRequestedBackendId(validation.CapabilityId), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var expectedModelSha = _activeModel.File.Sha256 ?? _activeModel.Sha256;
        // Each of the two stored hashes may be null, but any present one must equal the expected
        // hash, and at least one must be present for the ?? chain to match. For example, a null
        // validation hash with a matching cache-key hash passes, while two present hashes that
        // disagree fail.
        var exactArtifact = IsSha256(expectedModelSha) &&
            string.Equals(validation.CacheKey.ModelId, _activeModel.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(validation.ModelArtifactVersion ?? validation.CacheKey.ModelArtifactVersion, _activeModel.Version, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(validation.ModelArtifactSha256 ?? validation.CacheKey.ModelArtifactSha256, expectedModelSha, StringComparison.OrdinalIgnoreCase) &&
            (validation.ModelArtifactSha256 is null ||
                string.Equals(validation.ModelArtifactSha256, expectedModelSha, StringComparison.OrdinalIgnoreCase)) &&
            (validation.CacheKey.ModelArtifactSha256 is null ||
                string.Equals(validation.CacheKey.ModelArtifactSha256, expectedModelSha, StringComparison.OrdinalIgnoreCase));
        if (!exactArtifact)
        {
            return false;
        }

        // Probe-stage evidence also needs the named correctness fixture, at least two measured
        // runs and a stable transcript; 1 run, or TranscriptStable null, fails. CorrectnessCheck
        // evidence is accepted once the artifact matches.
        if (validation.ValidationStage == BackendValidationStage.ModelLoadProbe)
        {
            return string.Equals(validation.CorrectnessFixtureId, "digital-silence-stability-16khz-v2", StringComparison.Ordinal) &&
                validation.CorrectnessMeasuredRunCount >= 2 &&
                validation.TranscriptStable == true;
        }

        return true;
    }

    private string GetRequestedStartupBackendId(
        InventorySnapshot snapshot,
        BackendValidationResult? directMlValidation)
    {
        if (IsWhisperCppModel(_activeModel))
        {
            // The Whisper id is worked out without a speed result or adapter, so it can differ
            // from the backend the Whisper branch finally chooses.
            return BuildWhisperPathDecision(snapshot, null).BackendId;
        }

        return directMlValidation?.Passed == true ? "directml" : "cpu";
    }

    /// <summary>
    /// PreferSpeed is gated by the opt-in flag, and every other preference by the automatic flag.
    /// The battery rules then apply to both, and CpuOnly is refused in either case.
    /// </summary>
    private bool IsDirectMlAutomaticSelectionAllowed(
        HardwareInventory hardware,
        List<string> skipReasons)
    {
        if (_startupPreference == AccelerationPreference.PreferSpeed)
        {
            if (!_featureFlags.EnableDirectMlOptInSelection)
            {
                skipReasons.Add("DirectML opt-in selection is disabled by the current feature flags.");
                return false;
            }

            return !ShouldBatteryPolicyBlock(hardware, _startupPreference, skipReasons);
        }

        if (!_featureFlags.EnableDirectMlAutomaticSelection)
        {
            skipReasons.Add("DirectML automatic selection is disabled by the current feature flags.");
            return false;
        }

        return !ShouldBatteryPolicyBlock(hardware, _startupPreference, skipReasons) &&
               _startupPreference != AccelerationPreference.CpuOnly;
    }

    /// <summary>
    /// Rules are checked in order, and only the first match adds a reason. Battery saver blocks
    /// only when off AC power, and PreferBattery also blocks off AC. For example, PreferBattery on
    /// AC power returns false.
    /// </summary>
    private static bool ShouldBatteryPolicyBlock(
        HardwareInventory hardware,
        AccelerationPreference preference,
        List<string> reasons)
    {
        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
        {
            reasons.Add("Battery saver is active, so GPU acceleration is skipped.");
            return true;
        }

        if (preference == AccelerationPreference.CpuOnly)
        {
            reasons.Add("Acceleration preference is set to CPU only.");
            return true;
        }

        if (preference == AccelerationPreference.PreferBattery && !hardware.OnAcPower)
        {
            reasons.Add("Acceleration preference favors battery life while the device is not on AC power.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// The failure store decides using the configured cooldown and threshold; this wrapper adds a
    /// generic reason only when it says to skip.
    /// </summary>
    private async Task<bool> ShouldSkipForRecentFailureAsync(string capabilityId, List<string> reasons, CancellationToken ct)
    {
        var skip = await _failureStore.ShouldSkipAsync(
            capabilityId,
            _failureCooldown,
            _failureSkipThreshold,
            ct).ConfigureAwait(false);
        if (skip)
        {
            reasons.Add("Recent acceleration failures are in cooldown for this capability.");
        }

        return skip;
    }

    /// <summary>
    /// With no active model, the result is a CPU decision for "sherpa-onnx". Whisper models ignore
    /// both validation and probe here, and the decider receives the validation only when it passed.
    /// </summary>
    private TranscriptionPathDecision BuildPathDecision(
        InventorySnapshot snapshot,
        BackendValidationResult? directMlValidation,
        ModelLoadProbeResult? modelProbe = null)
    {
        if (_activeModel is null)
        {
            return BuildCpuDecision("No active model is available for acceleration selection.", "sherpa-onnx");
        }

        if (IsWhisperCppModel(_activeModel))
        {
            return BuildWhisperPathDecision(snapshot, null);
        }

        var decider = new WindowsTranscriptionPathDecider(directMlValidation?.Passed == true ? directMlValidation : null, modelProbe);
        return decider.Decide(
            _activeModel,
            ToHardwareInfo(snapshot.Hardware, snapshot.Runtime));
    }

    /// <summary>
    /// Needs the "reviewed-speech-corpus" evidence kind, a 64-character corpus hash and a
    /// case-insensitive match in the policy's approved list. A null list yields false, because
    /// null?.Any(...) == true is false.
    /// </summary>
    private bool IsApprovedSpeechCorpus(ProviderBenchmarkResult benchmark)
    {
        var corpusHash = benchmark.ReferenceCorpusSha256;
        return string.Equals(
                benchmark.CorrectnessEvidenceKind,
                "reviewed-speech-corpus",
                StringComparison.Ordinal) &&
            corpusHash is { Length: 64 } &&
            _accelerationPolicy.ApprovedSpeechCorpusSha256?.Any(
                approved => approved is { Length: 64 } &&
                    string.Equals(approved, corpusHash, StringComparison.OrdinalIgnoreCase)) == true;
    }

    /// <summary>
    /// Provider-level counterpart of the DirectML probe check. The provider id must match the
    /// result's provider, its requested id and its actual id; model fit must not be Blocked; and
    /// both the expected key and the probe must carry the model's hash. Unlike
    /// IsSuccessfulDirectMlModelProbe, a model with no valid SHA-256 always fails.
    /// </summary>
    private bool HasExactProviderModelInferenceEvidence(
        ProviderValidationResult validation,
        string providerId,
        ValidationCacheKey expectedKey)
    {
        if (_activeModel is null ||
            !validation.Passed ||
            validation.CpuFallbackOccurred ||
            validation.FailureCategory != BackendValidationFailureCategory.None ||
            validation.ModelFit.State == ModelProviderFitState.Blocked ||
            !string.Equals(validation.Provider.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(validation.RequestedProviderId, providerId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(validation.ActualProviderId, providerId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var expectedModelSha = _activeModel.File.Sha256 ?? _activeModel.Sha256;
        var probe = validation.ModelLoadProbe;
        return IsSha256(expectedModelSha) &&
            string.Equals(expectedKey.ModelArtifactSha256, expectedModelSha, StringComparison.OrdinalIgnoreCase) &&
            probe is not null &&
            probe.InitializationSucceeded &&
            probe.InferenceSucceeded &&
            !probe.CpuFallbackOccurred &&
            !probe.TimedOut &&
            !probe.Cancelled &&
            probe.FailureCategory == BackendValidationFailureCategory.None &&
            string.Equals(probe.EngineId, _activeModel.EngineId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(probe.ModelId, _activeModel.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(probe.ModelArtifactVersion, _activeModel.Version, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(probe.CacheKey?.ModelArtifactSha256, expectedModelSha, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(probe.RequestedProviderId, providerId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(probe.ActualProviderId, providerId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CPU is always rankable, while CUDA and Vulkan need both their detection and
    /// automatic-selection flags. Matching is case-sensitive, and unknown ids return false.
    /// </summary>
    private bool IsProviderAutomaticRankingAllowed(string providerId) => providerId switch
    {
        "cpu" => true,
        "directml" => _featureFlags.EnableDirectMlAutomaticSelection,
        "cuda" => _featureFlags.EnableCudaDetection && _featureFlags.EnableCudaAutomaticSelection,
        "vulkan" => _featureFlags.EnableVulkanDetection && _featureFlags.EnableVulkanAutomaticSelection,
        _ => false
    };

    /// <summary>
    /// Assumes _activeModel is set. The decider runs with no DirectML evidence; the speed result
    /// and then the adapter selection are layered on in that order, and the feature-flag checks run
    /// last.
    /// </summary>
    private TranscriptionPathDecision BuildWhisperPathDecision(
        InventorySnapshot snapshot,
        WhisperBackendSpeedResult? speedResult,
        WhisperAdapterResolution? adapterResolution = null)
    {
        // The empty list throws away the battery reason, so the decision carries its own summary
        // reason instead.
        if (ShouldBatteryPolicyBlock(snapshot.Hardware, _startupPreference, []))
        {
            return new TranscriptionPathDecision
            {
                EngineId = "whisper-cpp",
                BackendId = "cpu",
                PreferGpu = false,
                Reasons = ["Acceleration preference or battery policy currently keeps Whisper on CPU."],
                FallbackBackendIds = []
            };
        }

        var decision = new WindowsTranscriptionPathDecider().Decide(
            _activeModel!,
            ToHardwareInfo(snapshot.Hardware, snapshot.Runtime));
        decision = ApplyWhisperSpeedResult(snapshot, decision, speedResult);
        decision = ApplyWhisperAdapterSelection(decision, adapterResolution);
        // These flags are checked after adapter selection, so a signed policy cannot put Whisper
        // on CUDA or Vulkan while detection for that backend is disabled.
        if (decision.BackendId == "cuda" &&
            !_featureFlags.EnableCudaDetection)
        {
            return new TranscriptionPathDecision
            {
                EngineId = "whisper-cpp",
                BackendId = "cpu",
                PreferGpu = false,
                Reasons = ["CUDA detection is disabled by the current feature flags."],
                FallbackBackendIds = []
            };
        }

        if (decision.BackendId == "vulkan" &&
            !_featureFlags.EnableVulkanDetection)
        {
            return new TranscriptionPathDecision
            {
                EngineId = "whisper-cpp",
                BackendId = "cpu",
                PreferGpu = false,
                Reasons = ["Vulkan detection is disabled by the current feature flags."],
                FallbackBackendIds = []
            };
        }

        return decision;
    }

    /// <summary>
    /// Does nothing unless a policy exists and an ordinal was resolved. Adapter details come from
    /// the matched adapter first and fall back to the policy's own fields, and a reason naming the
    /// backend and ordinal is appended.
    /// </summary>
    private TranscriptionPathDecision ApplyWhisperAdapterSelection(
        TranscriptionPathDecision decision,
        WhisperAdapterResolution? resolution)
    {
        if (resolution?.Policy is null || resolution.ResolvedOrdinal is null)
        {
            return decision;
        }

        // When the policy names a different backend, that backend overrides the decision, GPU is
        // forced on and the fallbacks shrink to CPU alone.
        if (!string.Equals(decision.BackendId, resolution.BackendId, StringComparison.OrdinalIgnoreCase))
        {
            return new TranscriptionPathDecision
            {
                EngineId = "whisper-cpp",
                BackendId = resolution.BackendId ?? decision.BackendId,
                GpuDeviceId = resolution.ResolvedOrdinal,
                GpuDeviceSelectionSource = "signed-policy",
                GpuDeviceSelectionOutcome = resolution.Outcome,
                PolicySelectedAdapterName = resolution.Adapter?.Name ?? resolution.Policy.AdapterName,
                PolicySelectedAdapterVendor = resolution.Adapter?.Vendor ?? resolution.Policy.Vendor,
                PolicySelectedAdapterVendorId = resolution.Adapter?.VendorId ?? resolution.Policy.VendorId,
                PolicySelectedAdapterDeviceId = resolution.Adapter?.DeviceId ?? resolution.Policy.DeviceId,
                PreferGpu = true,
                Reasons = [
                    .. decision.Reasons,
                    $"Signed acceleration policy selected Whisper {resolution.BackendId} adapter ordinal {resolution.ResolvedOrdinal}."
                ],
                FallbackBackendIds = ["cpu"]
            };
        }

        // When the backends agree, the decision's engine, GPU preference and fallbacks stay as
        // they were, and only the device ordinal and policy details are added.
        return new TranscriptionPathDecision
        {
            EngineId = decision.EngineId,
            BackendId = decision.BackendId,
            GpuDeviceId = resolution.ResolvedOrdinal,
            GpuDeviceSelectionSource = "signed-policy",
            GpuDeviceSelectionOutcome = resolution.Outcome,
            PolicySelectedAdapterName = resolution.Adapter?.Name ?? resolution.Policy.AdapterName,
            PolicySelectedAdapterVendor = resolution.Adapter?.Vendor ?? resolution.Policy.Vendor,
            PolicySelectedAdapterVendorId = resolution.Adapter?.VendorId ?? resolution.Policy.VendorId,
            PolicySelectedAdapterDeviceId = resolution.Adapter?.DeviceId ?? resolution.Policy.DeviceId,
            PreferGpu = decision.PreferGpu,
            Reasons = [
                .. decision.Reasons,
                $"Signed acceleration policy selected Whisper {resolution.BackendId} adapter ordinal {resolution.ResolvedOrdinal}."
            ],
            FallbackBackendIds = decision.FallbackBackendIds
        };
    }
}
