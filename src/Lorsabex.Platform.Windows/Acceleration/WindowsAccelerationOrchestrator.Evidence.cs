/*
 * Turns an inventory snapshot, cached backend validation results and cached Whisper speed
 * measurements into diagnostic records and readable reasons that explain which acceleration
 * backend is active and why others are not. The helpers mostly work as independent builders:
 * capability summaries draw on applicability, provider-support and reason-cleaning helpers;
 * adapter proof state and proof reason both start from one normalized confirmation state; the CPU
 * baseline record reuses the CPU restriction checks. Instance methods read shared orchestrator
 * state such as the active model, the startup preference and the policy fields, while the static
 * ones depend only on their arguments. Only LoadRecentFailuresAsync reaches an external store, and
 * none of the builders shown write orchestrator state.
 */
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    /// <summary>
    /// Describes the CPU reference measurement used to judge GPU speedups, and says whether its
    /// numbers are trustworthy enough to drive production thresholds.
    /// </summary>
    private CpuBaselineBenchmarkDiagnostics BuildCpuBaselineBenchmarkDiagnostics(
        InventorySnapshot snapshot,
        string selectedBackendId,
        WhisperBackendSpeedResult? speedResult)
    {
        // A CPU baseline only applies to whisper.cpp models, so other engines get no record at
        // all.
        if (!IsWhisperCppModel(_activeModel))
        {
            return null!;
        }

        if (speedResult is null)
        {
            // Separates a deliberate skip from a missing measurement. With "cuda" selected on
            // hardware that qualifies as a CUDA startup candidate, the state is
            // "not-run-by-design"; any other missing result is plain "missing". In both cases the
            // record cannot feed production thresholds.
            var cudaSmokeOnly = selectedBackendId == "cuda" &&
                WindowsWhisperBackendSpeedBenchmarkService.IsCudaStartupCandidate(snapshot.Hardware, snapshot.Runtime);
            return new CpuBaselineBenchmarkDiagnostics
            {
                State = cudaSmokeOnly ? "not-run-by-design" : "missing",
                ReliabilityState = "not-measured",
                ReliabilityReason = "cpu-baseline-not-measured",
                ProductionThresholdEligible = false,
                ModelId = _activeModel?.Id,
                ErrorMessage = cudaSmokeOnly
                    ? "CUDA is selected; automatic CPU/Vulkan benchmarking is intentionally skipped during normal startup and support export."
                    : "Whisper CPU baseline benchmark has not been run for this model and hardware."
            };
        }

        // Measured numbers still count only when the process does not look CPU-restricted, because
        // a job object or narrowed affinity would slow the CPU run and inflate any GPU speedup
        // computed against it.
        var restricted = IsCpuRestrictionLikely(snapshot.Hardware);
        // The short, medium and continuous benchmark figures are copied unchanged from the speed
        // result, so this record matches whatever the speed service cached.
        return new CpuBaselineBenchmarkDiagnostics
        {
            State = "measured",
            ReliabilityState = restricted ? "constrained-process-policy" : "authoritative",
            ReliabilityReason = restricted ? BuildCpuRestrictionReason(snapshot.Hardware) : null,
            SupportSummary = restricted ? "CPU benchmark may be constrained by process policy." : null,
            ProductionThresholdEligible = !restricted,
            ModelId = speedResult.ModelId,
            MeasuredAt = speedResult.MeasuredAt,
            ProbeDurationSeconds = speedResult.ProbeDurationSeconds,
            TotalMs = speedResult.CpuTotalMs,
            InitializationMs = speedResult.CpuInitializationMs,
            ProcessingMs = speedResult.CpuProcessingMs,
            RealTimeFactor = speedResult.CpuTotalRealTimeFactor,
            ShortBenchmarkDurationSeconds = speedResult.ShortBenchmarkDurationSeconds,
            ShortBenchmarkTotalMs = speedResult.CpuShortBenchmarkMs,
            ShortBenchmarkInitializationMs = speedResult.CpuShortBenchmarkInitializationMs,
            ShortBenchmarkProcessingMs = speedResult.CpuShortBenchmarkProcessingMs,
            ShortBenchmarkRealTimeFactor = speedResult.CpuShortBenchmarkRealTimeFactor,
            MediumBenchmarkDurationSeconds = speedResult.MediumBenchmarkDurationSeconds,
            MediumBenchmarkTotalMs = speedResult.CpuMediumBenchmarkMs,
            MediumBenchmarkInitializationMs = speedResult.CpuMediumBenchmarkInitializationMs,
            MediumBenchmarkProcessingMs = speedResult.CpuMediumBenchmarkProcessingMs,
            MediumBenchmarkRealTimeFactor = speedResult.CpuMediumBenchmarkRealTimeFactor,
            ContinuousBenchmarkDurationSeconds = speedResult.ContinuousBenchmarkDurationSeconds,
            ContinuousBenchmarkTotalMs = speedResult.CpuContinuousBenchmarkMs,
            ContinuousBenchmarkInitializationMs = speedResult.CpuContinuousBenchmarkInitializationMs,
            ContinuousBenchmarkProcessingMs = speedResult.CpuContinuousBenchmarkProcessingMs,
            ContinuousBenchmarkRealTimeFactor = speedResult.CpuContinuousBenchmarkRealTimeFactor
        };
    }

    /// <summary>
    /// Explains why no accelerated backend is in use. It returns null when the decision already
    /// picked one, as judged by the watchdog's accelerated-backend check.
    /// </summary>
    private static string? BuildInactiveReason(
        TranscriptionPathDecision decision,
        string requestedBackendId,
        WhisperBackendSpeedResult? speedResult)
    {
        if (BackendRuntimePerformanceWatchdog.IsAcceleratedBackend(decision.BackendId))
        {
            return null;
        }

        // The Vulkan checks run in a fixed order: missing proof, then proof that prefers CPU, then
        // a recorded failure. A cached result that prefers CPU therefore reports its speedup ratio
        // even if it also carries a failure category. If no branch matches, control falls through
        // to the generic checks below.
        if (string.Equals(requestedBackendId, "vulkan", StringComparison.OrdinalIgnoreCase))
        {
            if (speedResult is null)
            {
                return "Vulkan is available, but Whisper Vulkan is not active because CPU-vs-Vulkan speed proof is missing.";
            }

            if (string.Equals(speedResult.PreferredBackendId, "cpu", StringComparison.OrdinalIgnoreCase))
            {
                // The "0.##" format drops trailing zeros, so a ratio of 0.8333 prints as "0.83x"
                // and 1.5 prints as "1.5x".
                return $"CPU remains active because the cached Whisper speed proof prefers CPU (Vulkan speedup {speedResult.VulkanSpeedupRatio:0.##}x).";
            }

            if (speedResult.FailureCategory != BackendValidationFailureCategory.None)
            {
                return speedResult.ErrorMessage ?? "CPU remains active because Whisper Vulkan speed proof failed.";
            }
        }

        // This is a case-insensitive substring match on the decision's own reason text, so
        // changing that wording where the decision is built would silently disable this message.
        if (decision.Reasons.Any(r => r.Contains("needs measured proof", StringComparison.OrdinalIgnoreCase)))
        {
            return "Vulkan is available, but Whisper Vulkan is not active because this GPU requires CPU-vs-Vulkan speed proof first.";
        }

        // Yields null when the decision carries no reasons.
        return decision.Reasons.FirstOrDefault();
    }

    /// <summary>
    /// Collects recent failures for the three GPU capability ids one after another, requesting at
    /// most five per capability. The merged list is ordered newest first and cut to fifteen
    /// entries.
    /// </summary>
    private async Task<IReadOnlyList<BackendFailureRecord>> LoadRecentFailuresAsync(CancellationToken ct)
    {
        var all = new List<BackendFailureRecord>();
        foreach (var capId in new[] { "directml-onnx", "cuda-nvidia", "vulkan-cross-vendor" })
        {
            var records = await _failureStore.GetRecentFailuresAsync(capId, maxCount: 5, ct: ct).ConfigureAwait(false);
            all.AddRange(records);
        }
        return all.OrderByDescending(f => f.FailedAt).Take(15).ToList();
    }

    /// <summary>
    /// A capability can be validated when it is available, installed but unvalidated, or previously
    /// failed, so failed capabilities stay eligible for another attempt. A null capability or any
    /// other status gives false.
    /// </summary>
    private static bool CanValidateCapability(AccelerationCapability? capability)
    {
        return capability?.Status is AccelerationStatus.Available
            or AccelerationStatus.InstalledButUnvalidated
            or AccelerationStatus.FailedValidation;
    }

    /// <summary>
    /// BuildSelectionReasons compares against the exact "preference-prefer-speed" label, so
    /// renaming these labels changes which reason text is emitted.
    /// </summary>
    private string GetRequestSource() =>
        _startupPreference switch
        {
            AccelerationPreference.PreferSpeed => "preference-prefer-speed",
            AccelerationPreference.PreferBattery => "preference-prefer-battery",
            AccelerationPreference.CpuOnly => "preference-cpu-only",
            _ => "automatic"
        };

    /// <summary>
    /// Evidence exists only when the backend id maps to a capability id and a validation result is
    /// stored under that key; otherwise the result is null.
    /// </summary>
    private static BackendSelectionEvidence? BuildSelectionEvidence(
        string backendId,
        IReadOnlyDictionary<string, BackendValidationResult> validationResults)
    {
        var capabilityId = ToCapabilityId(backendId);
        if (capabilityId is null || !validationResults.TryGetValue(capabilityId, out var validation))
        {
            return null;
        }

        return new BackendSelectionEvidence
        {
            CapabilityId = capabilityId,
            ValidationPassed = validation.Passed,
            ValidationStage = validation.ValidationStage,
            ValidatedAt = validation.ValidatedAt,
            ProviderName = validation.ProviderName
        };
    }

    /// <summary>
    /// Copies the decision's reasons before appending, so the decision's own list is left
    /// untouched.
    /// </summary>
    private static IReadOnlyList<string> BuildSelectionReasons(
        TranscriptionPathDecision decision,
        string requestSource,
        BackendSelectionEvidence? evidence)
    {
        var reasons = decision.Reasons.ToList();
        reasons.Add(requestSource == "preference-prefer-speed"
            ? "CUDA or GPU activation was explicitly requested by the Prefer speed acceleration preference; automatic-selection flags do not govern this opt-in path."
            : $"Backend request source: {requestSource}.");
        // ValidationPassed is compared against true and false explicitly, so a null evidence
        // object adds no evidence line at all.
        if (evidence?.ValidationPassed == true)
        {
            reasons.Add($"Activation evidence: {evidence.CapabilityId} passed {evidence.ValidationStage} validation" +
                (string.IsNullOrWhiteSpace(evidence.ProviderName) ? "." : $" using {evidence.ProviderName}."));
        }
        else if (evidence?.ValidationPassed == false)
        {
            reasons.Add($"Activation evidence: {evidence.CapabilityId} failed {evidence.ValidationStage} validation.");
        }

        return reasons;
    }

    /// <summary>
    /// A stored provenance takes precedence. Otherwise a provenance is synthesized: "built-in" with
    /// no policy loaded, a default action of Allow when the policy or its default action is absent,
    /// and no cached policy marked as used.
    /// </summary>
    private AccelerationPolicyProvenance BuildPolicyProvenance() =>
        _accelerationPolicyProvenance ?? (new AccelerationPolicyProvenance
        {
            Source = _accelerationPolicy is null ? "built-in" : "unspecified-trusted-source",
            PolicyVersion = null,
            SchemaVersion = _accelerationPolicy?.SchemaVersion,
            DefaultAction = _accelerationPolicy?.DefaultAction ?? AccelerationPolicyActions.Allow,
            WasCachedPolicyUsed = false
        });

    /// <summary>
    /// Builds one capability row that merges detection-time status with any cached validation
    /// result for it.
    /// </summary>
    private static CapabilityDiagnosticsSummary BuildCapabilityDiagnostics(
        AccelerationCapability capability,
        BackendValidationResult? validation,
        string selectedBackendId,
        Lorsabex.Core.Asr.Models.ModelMetadata activeModel)
    {
        // A validation result overrides the detected status. For example, a capability detected as
        // InstalledButUnvalidated with a passed validation reports Available, while DetectedStatus
        // keeps the original value.
        var status = validation is null
            ? capability.Status
            : validation.Passed ? AccelerationStatus.Available : AccelerationStatus.FailedValidation;
        var applicability = ResolveActiveModelApplicability(capability, activeModel);
        var validationState = validation is null ? "not-run" : validation.Passed ? "passed" : "failed";
        // Pending-validation wording is stripped from detection reasons because validation outcome
        // is reported separately, and reasons left blank after stripping are dropped.
        var detectionReasons = capability.Reasons
            .Select(RemoveValidationPendingText)
            .Where(reason => !string.IsNullOrWhiteSpace(reason))
            .ToList();
        var validationReasons = new List<string>();
        var summary = capability.StatusSummary;
        string? notValidatedReason = null;

        // Validation outcome also replaces the capability's status summary, so a failed validation
        // surfaces its error text as the summary.
        if (validation is { Passed: true })
        {
            validationReasons.Add($"Cached {validation.ValidationStage} validation passed at {validation.ValidatedAt:O}.");
            summary = $"Validated and ready ({validation.ValidationStage}).";
        }
        else if (validation is { Passed: false })
        {
            var error = validation.ErrorMessage ?? "Backend validation failed.";
            validationReasons.Add(error);
            summary = "Validation failed: " + error;
        }
        else if (capability.Status == AccelerationStatus.InstalledButUnvalidated)
        {
            // A not-validated reason is set only when there is no validation result and detection
            // said InstalledButUnvalidated. Vulkan left unvalidated while CUDA is selected is
            // labelled as skipped rather than not run.
            notValidatedReason = capability.BackendId == "vulkan" && selectedBackendId == "cuda"
                ? "inactive-backend-skipped"
                : "validation-not-run";
        }

        return new CapabilityDiagnosticsSummary
        {
            CapabilityId = capability.CapabilityId,
            DisplayName = capability.DisplayName,
            Vendor = capability.Vendor,
            BackendId = capability.BackendId,
            Status = status,
            DetectedStatus = capability.Status,
            ProviderAvailable = IsProviderAvailable(status),
            ValidationState = validationState,
            NotValidatedReason = notValidatedReason,
            ActiveModelApplicability = applicability.Applicability,
            ActiveModelApplicabilityReason = applicability.Reason,
            CanInstallFromApp = capability.CanInstallFromApp,
            MissingComponents = capability.MissingComponents,
            Reasons = detectionReasons.Concat(validationReasons).ToList(),
            DetectionReasons = detectionReasons,
            ValidationReasons = validationReasons,
            StatusSummary = summary
        };
    }

    /// <summary>
    /// Decides whether a capability can serve the active model's engine. The rules are checked in
    /// order: DirectML against Sherpa/ONNX or Whisper first, then whisper.cpp families, then
    /// Sherpa/ONNX CPU fallback. Any other engine, including DirectML paired with an unrecognized
    /// engine, ends as "unknown".
    /// </summary>
    private static (string Applicability, string Reason) ResolveActiveModelApplicability(
        AccelerationCapability capability,
        Lorsabex.Core.Asr.Models.ModelMetadata activeModel)
    {
        if (activeModel is null)
        {
            return ("unknown", "No active model was available when diagnostics were collected.");
        }

        if (string.Equals(capability.CapabilityId, "directml-onnx", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(activeModel.EngineId, "sherpa-onnx", StringComparison.OrdinalIgnoreCase))
            {
                // DirectML counts as applicable for a Sherpa/ONNX model only when the model lists
                // "directml" among its supported providers.
                return ModelSupportsProvider(activeModel, "directml")
                    ? ("applicable", "DirectML can accelerate the active Sherpa/ONNX model when validation and model-fit gates pass.")
                    : ("not-applicable", "The active Sherpa/ONNX model does not declare DirectML provider support.");
            }
            if (string.Equals(activeModel.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase))
            {
                return ("not-applicable", "DirectML is available for ONNX/Sherpa models; the active Whisper model uses CUDA, Vulkan, or CPU through whisper.cpp.");
            }
        }

        if (string.Equals(activeModel.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(capability.CapabilityId, "cuda-nvidia", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(capability.CapabilityId, "vulkan-cross-vendor", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(capability.CapabilityId, "cpu-baseline", StringComparison.OrdinalIgnoreCase)
                ? ("applicable", "This backend can serve the active Whisper model when runtime and policy gates pass.")
                : ("not-applicable", "The active Whisper model is not served by this provider family.");
        }

        if (string.Equals(activeModel.EngineId, "sherpa-onnx", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(capability.CapabilityId, "cpu-baseline", StringComparison.OrdinalIgnoreCase)
                ? ("applicable", "CPU is the fallback execution path for the active Sherpa/ONNX model.")
                : ("not-applicable", "The active Sherpa/ONNX model is not served by this provider family.");
        }

        return ("unknown", $"No provider applicability rule is defined for active model engine '{activeModel.EngineId}'.");
    }

    /// <summary>
    /// A model with no acceleration metadata, or an empty provider list, supports no provider;
    /// names are compared case-insensitively.
    /// </summary>
    private static bool ModelSupportsProvider(Lorsabex.Core.Asr.Models.ModelMetadata model, string provider)
    {
        var supported = model.Acceleration?.SupportedProviders;
        return supported is { Count: > 0 } && supported.Contains(provider, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same statuses that allow validation, so a capability that failed validation still
    /// counts as having a provider present.
    /// </summary>
    private static bool IsProviderAvailable(AccelerationStatus status) =>
        status is AccelerationStatus.InstalledButUnvalidated or AccelerationStatus.Available or AccelerationStatus.FailedValidation;

    /// <summary>
    /// The order of the two replacements matters. "Vulkan loader detected Validation pending."
    /// becomes "Vulkan loader detected." through the first replacement, while a reason that is only
    /// "Validation pending." becomes empty after the second replacement and trim, and the caller
    /// then drops it.
    /// </summary>
    private static string RemoveValidationPendingText(string reason) =>
        reason.Replace(" Validation pending.", ".", StringComparison.OrdinalIgnoreCase)
            .Replace("Validation pending.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();

    /// <summary>
    /// Fills in a confirmation state when the runtime reported Unknown. A known adapter name means
    /// Inferred; without one, a smoke-inference validation means NotAttempted, and any other stage
    /// means Inferred.
    /// </summary>
    private static RuntimeAdapterConfirmationState NormalizeAdapterConfirmationState(BackendValidationResult validation)
    {
        if (validation.RuntimeAdapterConfirmationState != RuntimeAdapterConfirmationState.Unknown)
        {
            return validation.RuntimeAdapterConfirmationState;
        }

        if (!string.IsNullOrWhiteSpace(validation.AdapterName))
        {
            return RuntimeAdapterConfirmationState.Inferred;
        }

        return validation.ValidationStage == BackendValidationStage.SmokeInference
            ? RuntimeAdapterConfirmationState.NotAttempted
            : RuntimeAdapterConfirmationState.Inferred;
    }

    private static string ResolveAdapterBindingProofState(BackendValidationResult validation)
    {
        // Maps the normalized state to a proof label. The default arm only applies to states the
        // explicit arms do not list, and falls back on whether validation passed.
        var state = NormalizeAdapterConfirmationState(validation);
        return state switch
        {
            RuntimeAdapterConfirmationState.Confirmed => "proven",
            RuntimeAdapterConfirmationState.Mismatch => "mismatch",
            RuntimeAdapterConfirmationState.Failed => "failed",
            RuntimeAdapterConfirmationState.NotAttempted => "not-attempted",
            RuntimeAdapterConfirmationState.Inferred => "inferred",
            _ => validation.Passed ? "inferred" : "unknown"
        };
    }

    private static string ResolveAdapterBindingProofReason(BackendValidationResult validation)
    {
        var state = NormalizeAdapterConfirmationState(validation);
        // The candidate adapter name takes precedence over the runtime-reported name when
        // describing inferred bindings.
        var candidate = validation.CandidateAdapterName ?? validation.AdapterName;
        return state switch
        {
            RuntimeAdapterConfirmationState.Confirmed when !string.IsNullOrWhiteSpace(validation.AdapterName) =>
                $"Runtime confirmed adapter '{validation.AdapterName}'.",
            RuntimeAdapterConfirmationState.Inferred when !string.IsNullOrWhiteSpace(candidate) =>
                $"Runtime did not expose exact adapter identity; binding is inferred from candidate adapter '{candidate}' and backend confirmation.",
            RuntimeAdapterConfirmationState.Inferred =>
                "Runtime did not expose exact adapter identity; backend activation is confirmed but adapter binding is not proven.",
            RuntimeAdapterConfirmationState.NotAttempted =>
                "Adapter binding confirmation was not attempted for this validation.",
            RuntimeAdapterConfirmationState.Mismatch =>
                "Runtime adapter identity did not match the candidate adapter.",
            RuntimeAdapterConfirmationState.Failed =>
                "Runtime adapter identity query failed.",
            _ => validation.Passed
                ? "Backend validation passed, but exact adapter binding proof was not available."
                : "Backend validation did not pass, so adapter binding proof is unavailable."
        };
    }

    /// <summary>
    /// Any one of three signals is enough: the process runs inside a job object, the process
    /// affinity covers fewer cores than the system has active, or the process sees fewer processors
    /// than the machine reports. Counts that are null or zero are ignored, so unknown data never
    /// flags a restriction. For example, an affinity of 4 with 8 active cores is restricted.
    /// </summary>
    private static bool IsCpuRestrictionLikely(HardwareInventory hardware)
    {
        return hardware.CpuProcessInJob == true ||
            (hardware.CpuProcessAffinityLogicalCores is > 0 &&
             hardware.CpuSystemActiveLogicalCores is > 0 &&
             hardware.CpuProcessAffinityLogicalCores.Value < hardware.CpuSystemActiveLogicalCores.Value) ||
            (hardware.CpuProcessVisibleLogicalCores is > 0 &&
             hardware.CpuLogicalCores > hardware.CpuProcessVisibleLogicalCores.Value);
    }

    /// <summary>
    /// Uses the same three conditions as IsCpuRestrictionLikely, so the two must change together.
    /// Matching labels are joined, for example "process-job-object-or-process-affinity", and the
    /// result is null when none match.
    /// </summary>
    private static string? BuildCpuRestrictionReason(HardwareInventory hardware)
    {
        var reasons = new List<string>();
        if (hardware.CpuProcessInJob == true)
        {
            reasons.Add("process-job-object");
        }
        if (hardware.CpuProcessAffinityLogicalCores is > 0 &&
            hardware.CpuSystemActiveLogicalCores is > 0 &&
            hardware.CpuProcessAffinityLogicalCores.Value < hardware.CpuSystemActiveLogicalCores.Value)
        {
            reasons.Add("process-affinity");
        }
        if (hardware.CpuProcessVisibleLogicalCores is > 0 &&
            hardware.CpuLogicalCores > hardware.CpuProcessVisibleLogicalCores.Value)
        {
            reasons.Add("process-visible-processor-count");
        }

        return reasons.Count == 0 ? null : string.Join("-or-", reasons);
    }

    /// <summary>
    /// Describes how fast the active backend is relative to CPU, for whisper.cpp models only.
    /// </summary>
    private ActiveBackendPerformanceEvidence? BuildPerformanceEvidence(string activeBackendId, WhisperBackendSpeedResult? speedResult)
    {
        if (!IsWhisperCppModel(_activeModel))
        {
            return null;
        }

        if (speedResult is not null)
        {
            // Cached factors exist only for Vulkan and CPU, so an active "cuda" backend with a
            // speed result reports "not-available" and no factor. A speedup ratio is reported only
            // when Vulkan is active.
            var activeFactor = activeBackendId switch
            {
                "vulkan" => speedResult.VulkanTotalRealTimeFactor,
                "cpu" => speedResult.CpuTotalRealTimeFactor,
                _ => null
            };
            var speedup = activeBackendId == "vulkan" ? speedResult.VulkanSpeedupRatio : (double?)null;
            return new ActiveBackendPerformanceEvidence
            {
                BackendId = activeBackendId,
                ModelId = _activeModel?.Id,
                BenchmarkEvidenceState = activeFactor is null ? "not-available" : "measured",
                CpuBaselineState = "measured",
                ActiveBackendRealTimeFactor = activeFactor,
                SpeedupVsCpu = speedup,
                Reason = activeFactor is null
                    ? $"No cached performance benchmark exists for active backend {activeBackendId}."
                    : null
            };
        }

        // Without a speed result, CUDA is treated as needing no benchmark because it is selected
        // through smoke validation; every other backend reports the evidence as missing.
        var cudaUsesRealModelSmokeOnly = activeBackendId == "cuda";
        return new ActiveBackendPerformanceEvidence
        {
            BackendId = activeBackendId,
            ModelId = _activeModel?.Id,
            BenchmarkEvidenceState = cudaUsesRealModelSmokeOnly ? "not-required-for-selection" : "not-available",
            CpuBaselineState = cudaUsesRealModelSmokeOnly ? "not-run-by-design" : "missing",
            Reason = cudaUsesRealModelSmokeOnly
                ? "CUDA startup uses real-model smoke validation and intentionally does not run automatic CPU/Vulkan benchmarks."
                : "No matching cached benchmark evidence is available."
        };
    }

    /// <summary>
    /// Adds one candidate row per backend family for each inventory adapter. An NVIDIA adapter
    /// yields CUDA, Vulkan and DirectML rows, and every other adapter yields Vulkan and DirectML
    /// rows, so one NVIDIA and one Intel adapter produce five rows.
    /// </summary>
    private static IReadOnlyList<BackendCandidateDiagnosticsSummary> BuildBackendCandidates(InventorySnapshot snapshot)
    {
        var candidates = new List<BackendCandidateDiagnosticsSummary>();
        foreach (var adapter in snapshot.Hardware.GpuAdapters)
        {
            if (string.Equals(adapter.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase))
            {
                // CUDA eligibility needs all four runtime components; ToHardwareInfo applies the
                // same test for HasCuda.
                candidates.Add(BuildBackendCandidate(
                    "cuda-nvidia",
                    "cuda",
                    adapter,
                    snapshot.Runtime.NvCudaPresent && snapshot.Runtime.CudartPresent && snapshot.Runtime.CublasPresent && snapshot.Runtime.CublasLtPresent,
                    "NVIDIA adapter eligible for CUDA when driver and app-private runtime components are present."));
            }

            candidates.Add(BuildBackendCandidate(
                "vulkan-cross-vendor",
                "vulkan",
                adapter,
                snapshot.Runtime.SystemVulkanPresent,
                "Inventory adapter is a Vulkan candidate; the current binding chooses the runtime device automatically."));

            candidates.Add(BuildBackendCandidate(
                "directml-onnx",
                "directml",
                adapter,
                adapter.SupportsDx12 && HasDirectMlRuntime(snapshot.Runtime) && snapshot.Runtime.OnnxRuntimeDirectMlPackagePresent,
                "DX12-capable inventory adapter is a DirectML candidate; this is not per-adapter validation proof."));
        }

        return candidates;
    }

    /// <summary>
    /// An ineligible candidate keeps the same reason text with a "Not currently eligible: " prefix.
    /// Every row is marked inventory-only, because no adapter is validated individually.
    /// </summary>
    private static BackendCandidateDiagnosticsSummary BuildBackendCandidate(
        string capabilityId,
        string backendId,
        HardwareAdapter adapter,
        bool candidate,
        string reason)
    {
        return new BackendCandidateDiagnosticsSummary
        {
            CapabilityId = capabilityId,
            BackendId = backendId,
            AdapterName = adapter.Name,
            Vendor = adapter.Vendor,
            VendorId = adapter.VendorId,
            DeviceId = adapter.DeviceId,
            Candidate = candidate,
            Reason = candidate ? reason : "Not currently eligible: " + reason,
            ValidationState = "not-run-per-adapter",
            CandidateOnly = true,
            ValidationScope = "inventory-only"
        };
    }

    /// <summary>
    /// Flattens the inventory into the core hardware description. Without a primary GPU, the name
    /// and vendor fall back to placeholder text and dedicated VRAM to zero, while the nullable GPU
    /// fields stay null.
    /// </summary>
    private static Lorsabex.Core.Hardware.HardwareInfo ToHardwareInfo(HardwareInventory hardware, RuntimeInventory runtime)
    {
        var gpu = hardware.PrimaryGpu;
        return new Lorsabex.Core.Hardware.HardwareInfo
        {
            CpuName = hardware.CpuName,
            CpuCores = hardware.CpuLogicalCores,
            GpuName = gpu?.Name ?? "Unknown GPU",
            GpuVendor = gpu?.Vendor ?? "Unknown",
            GpuVramBytes = gpu?.DedicatedVramBytes ?? 0,
            GpuSharedSystemMemoryBytes = gpu?.SharedSystemMemoryBytes,
            IsIntegratedGpu = gpu?.IsIntegrated,
            GpuIntegrationClassificationSource = gpu?.IntegrationClassificationSource,
            GpuIntegrationClassificationConfidence = gpu?.IntegrationClassificationConfidence,
            AvailableRamBytes = hardware.AvailableRamBytes,
            HasCuda = runtime.NvCudaPresent && runtime.CudartPresent && runtime.CublasPresent && runtime.CublasLtPresent,
            HasVulkan = runtime.SystemVulkanPresent,
            HasDirectMl = HasDirectMlRuntime(runtime) && runtime.OnnxRuntimeDirectMlPackagePresent,
            TotalRamBytes = hardware.TotalRamBytes,
            OnAcPower = hardware.OnAcPower,
            BatterySaverEnabled = hardware.BatterySaverEnabled
        };
    }

    /// <summary>
    /// Derives three labels from just the AC-power and battery-saver flags, since no thermal sensor
    /// is read. For example, battery power with saver on gives "battery", "battery-saver" and
    /// "constrained-by-battery-saver".
    /// </summary>
    private static PowerThermalDiagnosticsSummary BuildPowerThermalDiagnostics(HardwareInventory hardware)
    {
        var powerSource = hardware.OnAcPower ? "ac-power" : "battery";
        var powerProfile = hardware.OnAcPower
            ? hardware.BatterySaverEnabled ? "plugged-in-battery-saver" : "plugged-in"
            : hardware.BatterySaverEnabled ? "battery-saver" : "battery";
        var thermalProxy = hardware.OnAcPower
            ? hardware.BatterySaverEnabled ? "battery-saver-on-ac" : "unconstrained-ac-power"
            : hardware.BatterySaverEnabled ? "constrained-by-battery-saver" : "battery-power";

        return new PowerThermalDiagnosticsSummary
        {
            OnAcPower = hardware.OnAcPower,
            BatterySaverEnabled = hardware.BatterySaverEnabled,
            PowerSource = powerSource,
            PowerProfile = powerProfile,
            ThermalProxy = thermalProxy,
            ThermalSensorDataAvailable = false,
            SignalSource = "windows-power-status"
        };
    }
}
