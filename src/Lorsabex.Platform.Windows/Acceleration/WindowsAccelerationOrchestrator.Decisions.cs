/*
 * Decision helpers behind the orchestrator's acceleration choices. BuildInventorySnapshot captures
 * hardware, runtime and capabilities once, and every other helper reads that snapshot.
 * EvaluatePolicy checks the acceleration policy against each candidate adapter, and
 * ResolveWhisperAdapterSelection uses it to pin a whisper-cpp GPU adapter. The pinned adapter and
 * the active model go into validation cache keys, which load cached validation and speed results.
 * ApplyWhisperSpeedResult and the diagnostics builder then use those results to keep or change a
 * transcription path. All of them share the feature flags, the policy, _activeModel, _appVersion
 * and _rolloutIdentity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator
{
	/// <summary>
	/// Turns a policy rule into one concrete GPU adapter and backend. Every outcome that is not
	/// Resolved carries a reason string, so callers can report why no adapter was pinned.
	/// </summary>
	private WhisperAdapterResolution ResolveWhisperAdapterSelection(InventorySnapshot snapshot)
	{
		if (!_featureFlags.EnableWhisperPolicyAdapterSelection)
		{
			return WhisperAdapterResolution.Disabled();
		}

		// Both policies are always evaluated, but CUDA comes first in the array. If both carry an
		// adapter selection, the CUDA one wins.
		var cudaDecision = EvaluatePolicy("cuda-nvidia", "cuda", snapshot);
		var vulkanDecision = EvaluatePolicy("vulkan-cross-vendor", "vulkan", snapshot);
		var policyDecision = new[] { cudaDecision, vulkanDecision }
			.FirstOrDefault(d => d.WhisperAdapterSelection is not null);

		if (policyDecision?.WhisperAdapterSelection is null)
		{
			return WhisperAdapterResolution.None();
		}

		var policy = policyDecision.WhisperAdapterSelection!;
		var backendId = string.IsNullOrWhiteSpace(policy.BackendId)
			? (string.Equals(policyDecision.Action, "allowBackend", StringComparison.OrdinalIgnoreCase) ? policyDecision.WhisperAdapterSelection!.BackendId : null)
			: policy.BackendId;
		// When the step above yields null, the vendor decides the backend. For example, "NVIDIA
		// Corporation" gives cuda, while any other vendor, or a null vendor, gives vulkan.
		backendId ??= policy.Vendor?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) == true ? "cuda" : "vulkan";

		if (backendId is not ("cuda" or "vulkan"))
		{
			return WhisperAdapterResolution.Unresolved(
				policyDecision,
				policy,
				backendId,
				"Policy-selected Whisper adapter used an unsupported backend.");
		}

		// CUDA needs all four runtime components. Missing any single one, such as cuBLASLt alone,
		// leaves the selection unresolved.
		if (backendId == "cuda"
			&& (!snapshot.Runtime.NvCudaPresent || !snapshot.Runtime.CudartPresent || !snapshot.Runtime.CublasPresent || !snapshot.Runtime.CublasLtPresent))
		{
			return WhisperAdapterResolution.Unresolved(
				policyDecision,
				policy,
				backendId,
				"Policy-selected CUDA adapter is not available because CUDA runtime components are missing.");
		}

		if (backendId == "vulkan" && !snapshot.Runtime.SystemVulkanPresent)
		{
			return WhisperAdapterResolution.Unresolved(
				policyDecision,
				policy,
				backendId,
				"Policy-selected Vulkan adapter is not available because the Vulkan runtime is missing.");
		}

		// The index is the adapter's position in GpuAdapters. It becomes the ResolvedOrdinal that
		// ResolveSelectedWhisperGpuDeviceId hands back as the device id.
		var matches = snapshot.Hardware.GpuAdapters
			.Select((adapter, index) => (adapter, index))
			.Where(candidate => MatchesWhisperAdapterPolicy(policy, candidate.adapter))
			.ToList();

		// Exactly one match is required. Blank policy fields act as wildcards, so a rule that sets
		// only Vendor on a machine with two GPUs from that vendor matches both and stays
		// unresolved.
		if (matches.Count != 1)
		{
			var reason = matches.Count == 0
				? "Policy-selected Whisper adapter was not found in current GPU inventory."
				: "Policy-selected Whisper adapter matched multiple current GPU inventory entries.";
			return WhisperAdapterResolution.Unresolved(policyDecision, policy, backendId, reason);
		}

		return WhisperAdapterResolution.Resolved(policyDecision, policy, backendId, matches[0].adapter, matches[0].index);
	}

	private static bool MatchesWhisperAdapterPolicy(WhisperAdapterSelectionPolicy policy, HardwareAdapter adapter)
	{
		return MatchesPolicyField(policy.AdapterName, adapter.Name)
			&& MatchesPolicyField(policy.Vendor, adapter.Vendor)
			&& MatchesPolicyField(policy.VendorId, adapter.VendorId)
			&& MatchesPolicyField(policy.DeviceId, adapter.DeviceId)
			&& MatchesPolicyField(policy.DriverVersion, adapter.DriverVersion);
	}

	/// <summary>
	/// A blank expected value matches anything. Otherwise both sides are trimmed and compared
	/// ignoring case, so " nvidia " equals "NVIDIA", while a set expected value never matches a
	/// null actual value.
	/// </summary>
	private static bool MatchesPolicyField(string? expected, string? actual)
	{
		return string.IsNullOrWhiteSpace(expected)
			|| string.Equals(expected.Trim(), actual?.Trim(), StringComparison.OrdinalIgnoreCase);
	}

	private static string? BuildFailureScope(string capabilityId, HardwareAdapter? adapter)
	{
		if (adapter is null)
		{
			return capabilityId;
		}

		// The identity uses VendorId over Vendor and DeviceId over Name. For example, VendorId
		// "V1", DeviceId "D2" and driver "3.0" give "cuda-nvidia|adapter:V1|D2|3.0". A null driver
		// leaves the last segment empty.
		string adapterIdentity = $"{adapter.VendorId ?? adapter.Vendor}|{adapter.DeviceId ?? adapter.Name}|{adapter.DriverVersion}";
		return $"{capabilityId}|adapter:{adapterIdentity}";
	}

	/// <summary>
	/// Applies only to a speed result for the active model, matched by exact ordinal id. It also
	/// needs a system Vulkan runtime and a primary GPU; otherwise the incoming decision is returned
	/// unchanged.
	/// </summary>
	private TranscriptionPathDecision ApplyWhisperSpeedResult(
		InventorySnapshot snapshot,
		TranscriptionPathDecision decision,
		WhisperBackendSpeedResult? speedResult)
	{
		if (_activeModel?.Id is null
			|| speedResult is null
			|| !string.Equals(speedResult.ModelId, _activeModel.Id, StringComparison.Ordinal))
		{
			return decision;
		}

		if (!snapshot.Runtime.SystemVulkanPresent || snapshot.Hardware.PrimaryGpu is null)
		{
			return decision;
		}

		// A qualifying Vulkan proof replaces any incoming decision, including a CUDA one. It keeps
		// the earlier reasons and adds CPU as the fallback.
		if (IsProductionEligibleVulkanSpeedProof(speedResult))
		{
			var vulkanReasons = decision.Reasons.ToList();
			// The ratio is shown with at most two decimals, so 1.237 appears as "1.24x".
			vulkanReasons.Add($"Cached Whisper speed check prefers Vulkan ({speedResult.VulkanSpeedupRatio:0.##}x faster than CPU).");
			return new TranscriptionPathDecision
			{
				EngineId = "whisper-cpp",
				BackendId = "vulkan",
				PreferGpu = true,
				Reasons = vulkanReasons,
				FallbackBackendIds = new[] { "cpu" }
			};
		}

		// A completed, failure-free campaign that prefers CPU only downgrades a decision that was
		// already Vulkan. A CUDA or CPU decision passes through untouched.
		if (speedResult.CampaignState == WhisperBenchmarkCampaignState.Completed
			&& speedResult.FailureCategory == BackendValidationFailureCategory.None
			&& string.Equals(speedResult.PreferredBackendId, "cpu", StringComparison.OrdinalIgnoreCase)
			&& decision.BackendId == "vulkan")
		{
			var cpuReasons = decision.Reasons.ToList();
			cpuReasons.Add($"Cached Whisper speed check prefers CPU over Vulkan (Vulkan speedup {speedResult.VulkanSpeedupRatio:0.##}x).");
			return new TranscriptionPathDecision
			{
				EngineId = "whisper-cpp",
				BackendId = "cpu",
				PreferGpu = false,
				Reasons = cpuReasons,
				FallbackBackendIds = Array.Empty<string>()
			};
		}

		return decision;
	}

	private static bool IsProductionEligibleVulkanSpeedProof(WhisperBackendSpeedResult speedResult)
	{
		// Both conditions must hold: the result must name Vulkan as preferred, and the benchmark
		// service's own eligibility check must pass.
		return string.Equals(speedResult.PreferredBackendId, "vulkan", StringComparison.OrdinalIgnoreCase)
			&& WindowsWhisperBackendSpeedBenchmarkService.IsProductionEligibleVulkanSpeedProof(speedResult);
	}

	/// <summary>
	/// The engine defaults to sherpa-onnx unless a caller names another one.
	/// </summary>
	private static TranscriptionPathDecision BuildCpuDecision(string reason, string engineId = "sherpa-onnx")
	{
		return new TranscriptionPathDecision
		{
			EngineId = engineId,
			BackendId = "cpu",
			PreferGpu = false,
			Reasons = new[] { reason },
			FallbackBackendIds = Array.Empty<string>()
		};
	}

	private static bool IsWhisperCppModel(ModelMetadata? model)
	{
		return string.Equals(model?.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase);
	}

	private static AccelerationActivationResult BuildActivationResult(
		string capabilityId,
		string requestedBackendId,
		string activeBackendId,
		bool activated,
		BackendValidationResult? validation,
		IReadOnlyList<string> reasons,
		AccelerationPolicyDecision? policyDecision = null)
	{
		// UsedFallback is true only when activation failed and the active backend is cpu. A CPU
		// decision is attached only for cpu, using the first reason or default text, and the
		// result is logged before it is returned.
		var result = new AccelerationActivationResult
		{
			RequestedCapabilityId = capabilityId,
			RequestedBackendId = requestedBackendId,
			ActiveBackendId = activeBackendId,
			Activated = activated,
			UsedFallback = !activated && activeBackendId == "cpu",
			ValidationResult = validation,
			SelectedBackendDecision = activeBackendId == "cpu"
				? BuildCpuDecision(reasons.FirstOrDefault() ?? "CPU transcription remains active.")
				: null,
			PolicyDecision = policyDecision,
			Reasons = reasons
		};

		LogActivationResult(result);
		return result;
	}

	private static string ToRequestedBackendId(string capabilityId)
	{
		// Unknown capability ids map to cpu, whereas ToCapabilityId maps unknown backends to null.
		// This means "cpu" does not round-trip between the two.
		return capabilityId switch
		{
			"directml-onnx" => "directml",
			"cuda-nvidia" => "cuda",
			"vulkan-cross-vendor" => "vulkan",
			_ => "cpu"
		};
	}

	private static string? ToCapabilityId(string backendId)
	{
		return backendId switch
		{
			"directml" => "directml-onnx",
			"cuda" => "cuda-nvidia",
			"vulkan" => "vulkan-cross-vendor",
			_ => null
		};
	}

	/// <summary>
	/// Yields the first decision that matches across the candidate adapters. Failing that, it
	/// yields the evaluator's unmatched decision for the first candidate.
	/// </summary>
	private AccelerationPolicyDecision EvaluatePolicy(
		string capabilityId,
		string backendId,
		InventorySnapshot snapshot,
		ProviderPolicyContext? verifiedProviderContext = null)
	{
		if (!_featureFlags.EnableRemoteAccelerationPolicy)
		{
			return new AccelerationPolicyDecision
			{
				Matched = false,
				Action = "allow",
				Reason = "Remote acceleration policy is disabled by feature flags."
			};
		}

		// A known policy source without a rule set yields that source's default action, instead of
		// calling the evaluator with a null policy.
		if (_accelerationPolicy is null && _accelerationPolicyProvenance is not null)
		{
			return new AccelerationPolicyDecision
			{
				Matched = false,
				Action = _accelerationPolicyProvenance.DefaultAction,
				Reason = $"{FormatPolicySource(_accelerationPolicyProvenance.Source)} acceleration policy contained no acceleration rule set; default action {_accelerationPolicyProvenance.DefaultAction} applied."
			};
		}

		var providerContext = verifiedProviderContext ?? new ProviderPolicyContext
		{
			RuntimeVersion = ResolvePolicyRuntimeVersion(snapshot.Runtime, backendId)
		};
		// The schema version is forced to 11 even when the caller passed a verified context with
		// another value.
		providerContext = providerContext with { ValidationCacheSchemaVersion = 11 };
		var candidateAdapters = GetPolicyCandidateAdapters(snapshot.Hardware, backendId).ToList();

		// GetPolicyCandidateAdapters never returns an empty sequence, so this loop runs at least
		// once. When there is no adapter, it runs with a single null.
		foreach (var candidate in candidateAdapters)
		{
			var decision = AccelerationCompatibilityPolicyEvaluator.Evaluate(
				_accelerationPolicy,
				capabilityId,
				backendId,
				snapshot.Hardware,
				_appVersion,
				_activeModel,
				providerContext,
				candidate,
				_rolloutIdentity);
			if (decision.Matched)
			{
				return decision;
			}
		}

		// When nothing matched, one more evaluation against the first candidate (possibly null)
		// produces the unmatched decision to return.
		return AccelerationCompatibilityPolicyEvaluator.Evaluate(
			_accelerationPolicy,
			capabilityId,
			backendId,
			snapshot.Hardware,
			_appVersion,
			_activeModel,
			providerContext,
			candidateAdapters.FirstOrDefault(),
			_rolloutIdentity);
	}

	private static string? ResolvePolicyRuntimeVersion(RuntimeInventory runtime, string backendId)
	{
		// CUDA prefers the cudart version over the driver's nvcuda version, and DirectML prefers
		// its own version over ONNX Runtime's. Other backends send no runtime version.
		return backendId switch
		{
			"cuda" => runtime.CudartVersion ?? runtime.NvCudaVersion,
			"directml" => runtime.DirectMlVersion ?? runtime.OnnxRuntimeVersion,
			_ => null
		};
	}

	private static IEnumerable<HardwareAdapter?> GetPolicyCandidateAdapters(HardwareInventory hardware, string backendId)
	{
		// CUDA keeps only adapters whose Vendor equals "NVIDIA", ignoring case. Vulkan and
		// DirectML consider every GPU, and any other backend considers the primary GPU alone.
		IEnumerable<HardwareAdapter> candidates = backendId switch
		{
			"cuda" => hardware.GpuAdapters.Where(static adapter => string.Equals(adapter.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase)),
			"vulkan" or "directml" => hardware.GpuAdapters,
			_ => hardware.PrimaryGpu is null ? Array.Empty<HardwareAdapter>() : new[] { hardware.PrimaryGpu }
		};

		if (!candidates.Any())
		{
			// A single null candidate lets the evaluator still run rules that need no adapter.
			return new HardwareAdapter?[] { null };
		}

		return candidates.Cast<HardwareAdapter?>();
	}

	private static string FormatPolicySource(string source)
	{
		// Any source other than the three named ones is labelled "Trusted" in reason text.
		return source switch
		{
			"cache" => "Cached",
			"remote" => "Remote",
			"bundled" => "Bundled",
			_ => "Trusted"
		};
	}

	private IReadOnlyList<PolicyDecisionEntry> BuildPolicyDecisions(InventorySnapshot snapshot)
	{
		// Produces one entry for each non-CPU capability, in snapshot order, each with its own
		// policy evaluation.
		return snapshot.Capabilities
			.Where(static capability => capability.BackendId != "cpu")
			.Select(capability => new PolicyDecisionEntry(
				capability.CapabilityId,
				capability.BackendId,
				EvaluatePolicy(capability.CapabilityId, capability.BackendId, snapshot)))
			.ToList();
	}

	private InventorySnapshot BuildInventorySnapshot()
	{
		// Runtime is read after hardware, and capabilities are derived from both, so the snapshot
		// is consistent within itself.
		var hardware = _hardwareInventoryService.GetInventory();
		var runtime = _runtimeInventoryService.GetInventory();
		var capabilities = _capabilityProvider.GetCapabilities(hardware, runtime);
		return new InventorySnapshot(hardware, runtime, capabilities);
	}

	/// <summary>
	/// The selected adapter is part of the key, so pinning a different adapter reads a different
	/// cache entry.
	/// </summary>
	private ValidationCacheKey BuildValidationCacheKey(InventorySnapshot snapshot, string? capabilityId = null)
	{
		var baseKey = ValidationCacheKey.Build(
			_appVersion,
			snapshot.Hardware,
			snapshot.Runtime,
			ResolveSelectedWhisperAdapter(snapshot, capabilityId));

		// Model id, version and hash are added only for whisper-cpp with the CUDA or Vulkan
		// capability. DirectML keys, and keys built without a capability, stay model-independent.
		if (!IsWhisperCppModel(_activeModel)
			|| capabilityId is not ("cuda-nvidia" or "vulkan-cross-vendor"))
		{
			return baseKey;
		}

		return baseKey with
		{
			ModelId = _activeModel!.Id,
			ModelArtifactVersion = _activeModel.Version,
			ModelArtifactSha256 = _activeModel.File.Sha256 ?? _activeModel.Sha256
		};
	}

	/// <summary>
	/// Returns the pinned adapter only when the policy resolved to an adapter and its backend maps
	/// to the requested capability. A null capabilityId accepts either backend.
	/// </summary>
	private HardwareAdapter? ResolveSelectedWhisperAdapter(InventorySnapshot snapshot, string? capabilityId = null)
	{
		if (!IsWhisperCppModel(_activeModel))
		{
			return null;
		}

		var resolution = ResolveWhisperAdapterSelection(snapshot);
		if (resolution.Policy is null
			|| resolution.Adapter is null
			|| (capabilityId is not null
				&& !string.Equals(ToCapabilityId(resolution.BackendId ?? string.Empty), capabilityId, StringComparison.OrdinalIgnoreCase)))
		{
			return null;
		}

		return resolution.Adapter;
	}

	/// <summary>
	/// Uses the same filter as ResolveSelectedWhisperAdapter but returns the adapter's index in
	/// GpuAdapters.
	/// </summary>
	private int? ResolveSelectedWhisperGpuDeviceId(InventorySnapshot snapshot, string? capabilityId = null)
	{
		if (!IsWhisperCppModel(_activeModel))
		{
			return null;
		}

		var resolution = ResolveWhisperAdapterSelection(snapshot);
		return resolution.Policy is not null
			&& resolution.ResolvedOrdinal.HasValue
			&& (capabilityId is null || string.Equals(ToCapabilityId(resolution.BackendId ?? string.Empty), capabilityId, StringComparison.OrdinalIgnoreCase))
			? resolution.ResolvedOrdinal
			: null;
	}

	private async Task<Dictionary<string, BackendValidationResult?>> LoadCachedValidationResultsAsync(
		InventorySnapshot snapshot,
		CancellationToken cancellationToken)
	{
		// Keys ignore case, and capabilities with no cached result get no key at all rather than a
		// null value.
		var results = new Dictionary<string, BackendValidationResult?>(StringComparer.OrdinalIgnoreCase);
		// The DirectML flag gates all three loads. With it off, no CUDA or Vulkan results load,
		// even when their detection flags are on.
		if (!_featureFlags.EnableDirectMlValidation)
		{
			return results;
		}

		var directMlKey = BuildValidationCacheKey(snapshot, "directml-onnx");
		var directMlResult = await _validationService.GetCachedResultAsync("directml-onnx", directMlKey, cancellationToken).ConfigureAwait(false);
		if (directMlResult is not null)
		{
			results["directml-onnx"] = directMlResult;
		}

		if (_featureFlags.EnableCudaDetection)
		{
			var cudaKey = BuildValidationCacheKey(snapshot, "cuda-nvidia");
			var cudaResult = await _validationService.GetCachedResultAsync("cuda-nvidia", cudaKey, cancellationToken).ConfigureAwait(false);
			if (cudaResult is not null)
			{
				results["cuda-nvidia"] = cudaResult;
			}
		}

		if (_featureFlags.EnableVulkanDetection)
		{
			var vulkanKey = BuildValidationCacheKey(snapshot, "vulkan-cross-vendor");
			var vulkanResult = await _validationService.GetCachedResultAsync("vulkan-cross-vendor", vulkanKey, cancellationToken).ConfigureAwait(false);
			if (vulkanResult is not null)
			{
				results["vulkan-cross-vendor"] = vulkanResult;
			}
		}

		return results;
	}

	private async Task<WhisperBackendSpeedResult?> LoadCachedWhisperSpeedResultAsync(
		InventorySnapshot snapshot,
		CancellationToken cancellationToken)
	{
		if (_activeModel?.Id is null || !IsWhisperCppModel(_activeModel))
		{
			return null;
		}

		// Built without a capability, so the key holds whichever adapter the policy pinned and
		// carries no model fields. The model id is passed to the store separately.
		var cacheKey = BuildValidationCacheKey(snapshot);
		return await _whisperSpeedStore.GetCachedResultAsync(_activeModel.Id, cacheKey, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Checks run in order: a non-whisper model gives null, a missing Vulkan runtime or a CUDA
	/// startup candidate gives not-applicable, a missing result gives missing, and only then is the
	/// result classified.
	/// </summary>
	private WhisperSpeedProofDiagnostics? BuildWhisperSpeedProofDiagnostics(
		InventorySnapshot snapshot,
		WhisperBackendSpeedResult? speedResult)
	{
		if (!IsWhisperCppModel(_activeModel))
		{
			return null;
		}

		if (!snapshot.Runtime.SystemVulkanPresent)
		{
			return new WhisperSpeedProofDiagnostics
			{
				State = "not-applicable",
				ModelId = _activeModel?.Id,
				ErrorMessage = "Vulkan runtime is not present."
			};
		}

		if (WindowsWhisperBackendSpeedBenchmarkService.IsCudaStartupCandidate(snapshot.Hardware, snapshot.Runtime))
		{
			return new WhisperSpeedProofDiagnostics
			{
				State = "not-applicable",
				ModelId = _activeModel?.Id,
				ErrorMessage = "CUDA selected; Vulkan proof skipped."
			};
		}

		if (speedResult is null)
		{
			return new WhisperSpeedProofDiagnostics
			{
				State = "missing",
				ModelId = _activeModel?.Id,
				ErrorMessage = "Whisper CPU-vs-Vulkan speed proof has not been run for this model and hardware."
			};
		}

		// Timed out ranks above failed, and any other incomplete state or any failure category
		// counts as failed. Passing with a Vulkan preference also needs a speedup of at least
		// 1.10, so a Vulkan-preferred result at 1.05 reports passed-prefers-cpu.
		string state = speedResult.CampaignState == WhisperBenchmarkCampaignState.TimedOut
			? "timed-out"
			: speedResult.CampaignState != WhisperBenchmarkCampaignState.Completed
				|| speedResult.FailureCategory != BackendValidationFailureCategory.None
				? "failed"
				: string.Equals(speedResult.PreferredBackendId, "vulkan", StringComparison.OrdinalIgnoreCase)
					&& speedResult.VulkanSpeedupRatio >= 1.10
					? "passed-prefers-vulkan"
					: "passed-prefers-cpu";

		// ModelId here comes from the speed result rather than the active model. The remaining
		// fields are copied one for one.
		return new WhisperSpeedProofDiagnostics
		{
			State = state,
			ModelId = speedResult.ModelId,
			MeasuredAt = speedResult.MeasuredAt,
			ProbeDurationSeconds = speedResult.ProbeDurationSeconds,
			CpuTotalMs = speedResult.CpuTotalMs,
			CpuInitializationMs = speedResult.CpuInitializationMs,
			CpuProcessingMs = speedResult.CpuProcessingMs,
			CpuTotalRealTimeFactor = speedResult.CpuTotalRealTimeFactor,
			VulkanTotalMs = speedResult.VulkanTotalMs,
			VulkanInitializationMs = speedResult.VulkanInitializationMs,
			VulkanProcessingMs = speedResult.VulkanProcessingMs,
			VulkanTotalRealTimeFactor = speedResult.VulkanTotalRealTimeFactor,
			ShortBenchmarkDurationSeconds = speedResult.ShortBenchmarkDurationSeconds,
			CpuShortBenchmarkMs = speedResult.CpuShortBenchmarkMs,
			CpuShortBenchmarkInitializationMs = speedResult.CpuShortBenchmarkInitializationMs,
			CpuShortBenchmarkProcessingMs = speedResult.CpuShortBenchmarkProcessingMs,
			CpuShortBenchmarkRealTimeFactor = speedResult.CpuShortBenchmarkRealTimeFactor,
			VulkanShortBenchmarkMs = speedResult.VulkanShortBenchmarkMs,
			VulkanShortBenchmarkInitializationMs = speedResult.VulkanShortBenchmarkInitializationMs,
			VulkanShortBenchmarkProcessingMs = speedResult.VulkanShortBenchmarkProcessingMs,
			VulkanShortBenchmarkRealTimeFactor = speedResult.VulkanShortBenchmarkRealTimeFactor,
			MediumBenchmarkDurationSeconds = speedResult.MediumBenchmarkDurationSeconds,
			CpuMediumBenchmarkMs = speedResult.CpuMediumBenchmarkMs,
			CpuMediumBenchmarkInitializationMs = speedResult.CpuMediumBenchmarkInitializationMs,
			CpuMediumBenchmarkProcessingMs = speedResult.CpuMediumBenchmarkProcessingMs,
			CpuMediumBenchmarkRealTimeFactor = speedResult.CpuMediumBenchmarkRealTimeFactor,
			VulkanMediumBenchmarkMs = speedResult.VulkanMediumBenchmarkMs,
			VulkanMediumBenchmarkInitializationMs = speedResult.VulkanMediumBenchmarkInitializationMs,
			VulkanMediumBenchmarkProcessingMs = speedResult.VulkanMediumBenchmarkProcessingMs,
			VulkanMediumBenchmarkRealTimeFactor = speedResult.VulkanMediumBenchmarkRealTimeFactor,
			ContinuousBenchmarkDurationSeconds = speedResult.ContinuousBenchmarkDurationSeconds,
			CpuContinuousBenchmarkMs = speedResult.CpuContinuousBenchmarkMs,
			CpuContinuousBenchmarkInitializationMs = speedResult.CpuContinuousBenchmarkInitializationMs,
			CpuContinuousBenchmarkProcessingMs = speedResult.CpuContinuousBenchmarkProcessingMs,
			CpuContinuousBenchmarkRealTimeFactor = speedResult.CpuContinuousBenchmarkRealTimeFactor,
			VulkanContinuousBenchmarkMs = speedResult.VulkanContinuousBenchmarkMs,
			VulkanContinuousBenchmarkInitializationMs = speedResult.VulkanContinuousBenchmarkInitializationMs,
			VulkanContinuousBenchmarkProcessingMs = speedResult.VulkanContinuousBenchmarkProcessingMs,
			VulkanContinuousBenchmarkRealTimeFactor = speedResult.VulkanContinuousBenchmarkRealTimeFactor,
			PreferredBackendId = speedResult.PreferredBackendId,
			VulkanSpeedupRatio = speedResult.VulkanSpeedupRatio,
			VulkanRuntimeAdapterDiagnostic = speedResult.VulkanRuntimeAdapterDiagnostic,
			ErrorMessage = speedResult.ErrorMessage,
			FailureCategory = speedResult.FailureCategory,
			CampaignState = speedResult.CampaignState,
			FixtureResults = speedResult.FixtureResults
		};
	}
}
