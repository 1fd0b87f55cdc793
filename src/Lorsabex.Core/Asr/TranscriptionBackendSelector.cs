/*
 * Picks the transcription engine and compute backend (CPU, CUDA, Vulkan or DirectML) for a model
 * from reported hardware, and logs that choice. Decide routes on the model's engine id to one of
 * three per-engine paths. Each path collects human-readable reasons as it goes and returns a
 * TranscriptionPathDecision with a backend id, a GPU preference and an ordered fallback list. The
 * Sherpa path also depends on DirectML validation and model-load probe results given to the
 * constructor, so these must exist before the decider is built. The diagnostics class turns a
 * decision, or a later fallback, into a structured log event.
 */
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Hardware;

namespace Lorsabex.Core.Asr;

/// <summary>
/// Static helpers that turn backend choices into structured diagnostic events with a shared
/// component name and the Engine category.
/// </summary>
public static class TranscriptionBackendDiagnostics
{
    /// <summary>
    /// Flattens the lists into single strings before logging. For example, fallbacks ["vulkan",
    /// "cpu"] become "vulkan -&gt; cpu", and an empty list becomes "none". modelId is logged as
    /// null when the caller omits it.
    /// </summary>
    public static void LogSelected(TranscriptionPathDecision decision, string? modelId = null)
    {
        var fallback = decision.FallbackBackendIds.Count > 0
            ? string.Join(" -> ", decision.FallbackBackendIds)
            : "none";
        var reasons = decision.Reasons.Count > 0
            ? string.Join(" | ", decision.Reasons)
            : "No additional reasoning.";

        DebugLog.LogDiagnostic(
            "transcription_backend_selected",
            $"[TranscriptionBackend] Selected {decision.EngineId}/{decision.BackendId}.",
            LogSeverity.Info,
            LogCategory.Engine,
            component: "TranscriptionBackend",
            result: "selected",
            properties: new Dictionary<string, object?>
            {
                ["modelId"] = modelId,
                ["engineId"] = decision.EngineId,
                ["backendId"] = decision.BackendId,
                ["preferGpu"] = decision.PreferGpu,
                ["fallbackBackendIds"] = fallback,
                ["reasons"] = reasons
            });
    }

    /// <summary>
    /// Logs at Warning severity when a requested backend is abandoned. All four arguments are
    /// passed through unchanged as event properties.
    /// </summary>
    public static void LogFallback(
        string engineId,
        string requestedBackendId,
        string fallbackBackendId,
        string reason)
    {
        DebugLog.LogDiagnostic(
            "transcription_backend_fallback",
            $"[TranscriptionBackend] Falling back from {requestedBackendId} to {fallbackBackendId}.",
            LogSeverity.Warning,
            LogCategory.Engine,
            component: "TranscriptionBackend",
            result: "fallback",
            properties: new Dictionary<string, object?>
            {
                ["engineId"] = engineId,
                ["requestedBackendId"] = requestedBackendId,
                ["fallbackBackendId"] = fallbackBackendId,
                ["reason"] = reason
            });
    }
}

/// <summary>
/// Immutable outcome of a path decision. Only EngineId and BackendId must be set at construction.
/// The two lists default to empty arrays when they are not set.
/// </summary>
public sealed class TranscriptionPathDecision
{
    public required string EngineId { get; init; }

    public required string BackendId { get; init; }

    /// <summary>
    /// Every decision built in this file sets this to true for cuda, vulkan and directml, and to
    /// false for cpu.
    /// </summary>
    public bool PreferGpu { get; init; }

    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Ordered backends to try after BackendId. LogSelected renders them in this order.
    /// </summary>
    public IReadOnlyList<string> FallbackBackendIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Concrete GPU adapter selected by deterministic startup policy, when
    /// that path exists. Null means automatic device selection is in effect
    /// or the decision is CPU-only.
    /// </summary>
    public int? GpuDeviceId { get; init; }

    /// <summary>
    /// This and the adapter fields below are never assigned by the decider in this file, so its
    /// decisions leave them null.
    /// </summary>
    public string? GpuDeviceSelectionSource { get; init; }

    public string? GpuDeviceSelectionOutcome { get; init; }

    public string? PolicySelectedAdapterName { get; init; }

    public string? PolicySelectedAdapterVendor { get; init; }

    public string? PolicySelectedAdapterVendorId { get; init; }

    public string? PolicySelectedAdapterDeviceId { get; init; }
}

/// <summary>
/// Windows decider whose only state is two optional DirectML results captured at construction. They
/// cannot be changed afterward, so newer validation or probe data requires a new instance.
/// </summary>
public sealed class WindowsTranscriptionPathDecider : ITranscriptionPathDecider
{
    /// <summary>
    /// Null means no validation result was supplied, which the Sherpa path reports differently from
    /// a failed validation.
    /// </summary>
    private readonly BackendValidationResult? _directMlValidation;
    /// <summary>
    /// While this is null, MeetsModelFit never returns true, so Sherpa cannot select DirectML.
    /// </summary>
    private readonly ModelLoadProbeResult? _directMlModelProbe;

    /// <summary>
    /// Leaves both DirectML results null, so Sherpa models always get CPU from this instance.
    /// </summary>
    public WindowsTranscriptionPathDecider()
    {
    }

    /// <summary>
    /// Supplies validation without a probe. As with the parameterless form, Sherpa still falls back
    /// to CPU at the model-fit step.
    /// </summary>
    public WindowsTranscriptionPathDecider(BackendValidationResult? directMlValidation)
    {
        _directMlValidation = directMlValidation;
    }

    public WindowsTranscriptionPathDecider(
        BackendValidationResult? directMlValidation,
        ModelLoadProbeResult? directMlModelProbe)
    {
        _directMlValidation = directMlValidation;
        _directMlModelProbe = directMlModelProbe;
    }

    /// <summary>
    /// The engine id is compared by exact, case-sensitive equality. A null model, or any id other
    /// than the two checked, takes the Whisper path.
    /// </summary>
    public TranscriptionPathDecision Decide(ModelMetadata? model, HardwareInfo hardware)
    {
        if (model?.EngineId == "gemma-transformers")
        {
            return DecideGemmaPath(model, hardware);
        }

        if (model?.EngineId == "sherpa-onnx")
        {
            return DecideSherpaPath(model, hardware);
        }

        return DecideWhisperPath(model, hardware);
    }

    /// <summary>
    /// Checks run in order: battery saver, then CUDA plus the memory gate, then CPU. Battery saver
    /// forces CPU only when the machine is not on AC power.
    /// </summary>
    private static TranscriptionPathDecision DecideGemmaPath(ModelMetadata model, HardwareInfo hardware)
    {
        var reasons = new List<string>();

        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
        {
            reasons.Add("Battery saver is enabled, so the Gemma runner stays on CPU.");
            return BuildGemmaDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
        }

        // Compared against reported dedicated VRAM. A value equal to the gate passes. An
        // unreported value of 0 fails, so Gemma stays on CPU.
        const long gemmaGpuSafetyGateBytes = 13958643712;
        var hasOfficialCudaGpuGate = hardware.GpuVramBytes >= gemmaGpuSafetyGateBytes;

        if (hardware.HasCuda && hasOfficialCudaGpuGate)
        {
            reasons.Add(
                "CUDA is available and dedicated GPU memory meets the Gemma " +
                $"{FormatGiB(gemmaGpuSafetyGateBytes)} safety gate.");
            return BuildGemmaDecision("cuda", preferGpu: true, reasons, new[] { "cpu" });
        }

        // Runs only on the CPU outcome and records why GPU was refused: CUDA without enough
        // memory, DirectML present but unsupported by this runner, or no GPU backend at all.
        if (hardware.HasCuda)
        {
            reasons.Add(
                $"Gemma GPU activation requires at least {FormatGiB(gemmaGpuSafetyGateBytes)} of reported dedicated GPU memory; CPU fallback is selected.");
        }
        else if (hardware.HasDirectMl)
        {
            reasons.Add("DirectML is detected, but this bundled Gemma runner currently supports CUDA acceleration only; CPU fallback is selected.");
        }
        else
        {
            reasons.Add("No supported Gemma GPU backend is available; CPU fallback is selected.");
        }

        return BuildGemmaDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
    }

    /// <summary>
    /// Builds a Gemma decision from the arguments without checking them.
    /// </summary>
    private static TranscriptionPathDecision BuildGemmaDecision(
        string backendId,
        bool preferGpu,
        IReadOnlyList<string> reasons,
        IReadOnlyList<string> fallbackBackendIds)
    {
        return new TranscriptionPathDecision
        {
            EngineId = "gemma-transformers",
            BackendId = backendId,
            PreferGpu = preferGpu,
            Reasons = reasons,
            FallbackBackendIds = fallbackBackendIds
        };
    }

    /// <summary>
    /// The order matters: battery saver, then CUDA (fallbacks vulkan then cpu), then Vulkan
    /// (fallback cpu), then CPU. Because CUDA returns first, the CUDA check inside
    /// ShouldBlockAutomaticWhisperVulkan is never true when called from here.
    /// </summary>
    private static TranscriptionPathDecision DecideWhisperPath(ModelMetadata? model, HardwareInfo hardware)
    {
        var reasons = new List<string>();

        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
        {
            reasons.Add("Battery saver is enabled, so the app stays on CPU to reduce drain and thermal load.");
            return BuildDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
        }

        if (hardware.HasCuda)
        {
            reasons.Add("CUDA runtime is available on the selected GPU.");
            return BuildDecision("cuda", preferGpu: true, reasons, new[] { "vulkan", "cpu" });
        }

        // Vulkan also needs an identified GPU. A blank or placeholder name or vendor sends Whisper
        // to CPU.
        if (hardware.HasVulkan && HasGpuForVulkan(hardware))
        {
            if (ShouldBlockAutomaticWhisperVulkan(model, hardware))
            {
                reasons.Add("Vulkan is present, but this integrated or low-memory GPU profile needs measured proof before automatic Whisper acceleration.");
                return BuildDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
            }

            reasons.Add($"Using Vulkan because a non-CUDA {hardware.GpuVendor} GPU is available.");
            return BuildDecision("vulkan", preferGpu: true, reasons, new[] { "cpu" });
        }

        reasons.Add("No validated GPU backend is available, so Whisper will run on CPU.");
        return BuildDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
    }

    /// <summary>
    /// The only choices here are DirectML or CPU. DirectML requires, in order, passed validation, a
    /// declared directml provider, model fit and the timing threshold. The first failing step adds
    /// its reasons and returns CPU, so later checks add no reasons in that case.
    /// </summary>
    private TranscriptionPathDecision DecideSherpaPath(ModelMetadata? model, HardwareInfo hardware)
    {
        var reasons = new List<string>();

        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
        {
            reasons.Add("Battery saver is enabled; Sherpa-ONNX stays on CPU to reduce drain and thermal load.");
            return BuildSherpaDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
        }

        if (_directMlValidation?.Passed == true)
        {
            if (!ModelSupportsProvider(model, "directml"))
            {
                reasons.Add("DirectML validated, but this model does not declare DirectML support; using CPU.");
                return BuildSherpaDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
            }

            if (!MeetsModelFit(model, hardware, _directMlModelProbe, reasons))
            {
                return BuildSherpaDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
            }

            if (!MeetsValidationThresholds(model, _directMlValidation, reasons))
            {
                return BuildSherpaDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
            }

            reasons.Add("DirectML backend validated; using GPU acceleration for Sherpa-ONNX.");
            if (_directMlValidation.AdapterName != null)
            {
                reasons.Add($"Validated on: {_directMlValidation.AdapterName}");
            }
            return BuildSherpaDecision("directml", preferGpu: true, reasons, new[] { "cpu" });
        }

        // Explains the CPU choice. A failed validation includes its error message. Detected but
        // unvalidated DirectML is reported as pending.
        if (_directMlValidation != null && !_directMlValidation.Passed)
        {
            reasons.Add($"DirectML validation failed ({_directMlValidation.ErrorMessage}); using CPU.");
        }
        else if (hardware.HasDirectMl)
        {
            reasons.Add("DirectML detected but not yet validated; using CPU until validation completes.");
        }
        else
        {
            reasons.Add("No validated GPU backend available for Sherpa-ONNX; using CPU.");
        }

        return BuildSherpaDecision("cpu", preferGpu: false, reasons, Array.Empty<string>());
    }

    /// <summary>
    /// A null or empty provider list counts as unsupported. Matching ignores case, so "DirectML" in
    /// metadata matches "directml".
    /// </summary>
    private static bool ModelSupportsProvider(ModelMetadata? model, string provider)
    {
        var supported = model?.Acceleration?.SupportedProviders;
        return supported != null
            && supported.Count > 0
            && supported.Contains(provider, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only when an acceleration profile exists, the fit is not Blocked, no measured
    /// probe is still required, and a probe result is present. Every outcome appends at least one
    /// reason.
    /// </summary>
    private static bool MeetsModelFit(
        ModelMetadata? model,
        HardwareInfo hardware,
        ModelLoadProbeResult? modelProbe,
        List<string> reasons)
    {
        var profile = model?.Acceleration;
        if (profile == null)
        {
            reasons.Add("No acceleration profile is available for this model; using CPU.");
            return false;
        }

        // RAM below the recommendation only adds an advisory reason and never fails the check. It
        // is skipped when either value is 0 or negative.
        if (profile.RecommendedRamBytes > 0
            && hardware.TotalRamBytes > 0
            && hardware.TotalRamBytes < profile.RecommendedRamBytes)
        {
            reasons.Add(
                $"Model recommends at least {FormatGiB(profile.RecommendedRamBytes)} RAM for DirectML; " +
                $"detected {FormatGiB(hardware.TotalRamBytes)}. This is advisory unless the bounded provider probe or system-safety budget fails.");
        }

        // Map the runtime HardwareInfo GPU signals into a minimal
        // HardwareAdapter so the fit evaluator can run.
        var adapter = new HardwareAdapter
        {
            Name = hardware.GpuName,
            Vendor = hardware.GpuVendor,
            IsIntegrated = hardware.IsIntegratedGpu ?? (hardware.GpuIntegrationClassificationSource is null ? false : (bool?)null),
            IntegrationClassificationSource = hardware.GpuIntegrationClassificationSource,
            IntegrationClassificationConfidence = hardware.GpuIntegrationClassificationConfidence,
            DedicatedVramBytes = hardware.GpuVramBytes,
            SharedSystemMemoryBytes = hardware.GpuSharedSystemMemoryBytes,
            SupportsDx12 = hardware.HasDirectMl
        };

        // The budget combines adapter memory with total and available system RAM, so it can vary
        // between calls on the same machine.
        var budget = GpuMemoryBudgetCalculator.Calculate(
            adapter,
            hardware.TotalRamBytes,
            hardware.AvailableRamBytes);

        // model is non-null here because a non-null profile was read from it above. The file-level
        // hash is used first, and the model-level hash only when the file hash is null.
        var fit = ModelProviderFitEvaluator.Evaluate(
            profile.RecommendedGpuMemoryBytes,
            budget,
            modelProbe,
            new ModelLoadProbeExpectation
            {
                EngineId = model!.EngineId,
                ModelId = model.Id,
                ModelArtifactVersion = model.Version,
                ModelArtifactSha256 = model.File.Sha256 ?? model.Sha256,
                RequestedProviderId = "directml"
            });

        // Added even when the fit passes, so the decision records the budget and recommendation
        // behind it.
        reasons.Add(
            $"DirectML model fit is {FormatFitState(fit.State)}: {fit.Reason} " +
            $"Conservative budget {FormatGiB(fit.ConservativeBudgetBytes)}; recommendation {FormatGiB(fit.RecommendedMemoryBytes)}.");

        if (fit.State == ModelProviderFitState.Blocked)
        {
            return false;
        }

        if (fit.RequiresMeasuredProbe)
        {
            reasons.Add("Automatic activation is deferred until a bounded model load and inference probe completes.");
            return false;
        }

        if (modelProbe is null)
        {
            reasons.Add("Automatic DirectML activation requires a bounded load and inference probe for the selected model.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// A separate check from MeetsModelFit; it returns true only when validation time is within the
    /// model's tiny-inference threshold.
    /// </summary>
    private static bool MeetsValidationThresholds(ModelMetadata? model, BackendValidationResult validation, List<string> reasons)
    {
        var profile = model?.Acceleration;
        if (profile == null)
        {
            reasons.Add("No acceleration profile is available for this model; using CPU.");
            return false;
        }

        // Clamps the threshold to at least 1 ms. A profile value of 0 becomes 1, so a 2 ms
        // validation fails and an exactly 1 ms one passes.
        var thresholdMs = Math.Max(1L, profile.TinyInferenceThresholdMs);
        if (validation.DurationMs > thresholdMs)
        {
            reasons.Add(
                $"DirectML validation took {validation.DurationMs} ms, above this model's {thresholdMs} ms threshold; using CPU.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Zero or negative sizes print "0 GiB". Otherwise the value is divided by 1024 three times and
    /// shown with at most one decimal, so 1610612736 prints "1.5 GiB".
    /// </summary>
    private static string FormatGiB(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 GiB";
        }

        return $"{bytes / 1024d / 1024d / 1024d:0.#} GiB";
    }

    /// <summary>
    /// Builds a Sherpa-ONNX decision from the arguments without checking them.
    /// </summary>
    private static TranscriptionPathDecision BuildSherpaDecision(
        string backendId,
        bool preferGpu,
        IReadOnlyList<string> reasons,
        IReadOnlyList<string> fallbackBackendIds)
    {
        return new TranscriptionPathDecision
        {
            EngineId = "sherpa-onnx",
            BackendId = backendId,
            PreferGpu = preferGpu,
            Reasons = reasons,
            FallbackBackendIds = fallbackBackendIds
        };
    }

    /// <summary>
    /// Rejects blank names and the placeholder values "Unknown GPU" and "Unknown", ignoring case.
    /// </summary>
    private static bool HasGpuForVulkan(HardwareInfo hardware)
    {
        return !string.IsNullOrWhiteSpace(hardware.GpuName)
            && !hardware.GpuName.Equals("Unknown GPU", StringComparison.OrdinalIgnoreCase)
            && !hardware.GpuVendor.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blocks Vulkan for Intel integrated GPUs, for RAM below the model's recommendation, or when
    /// VRAM is low and known system RAM is also limited. For example, VRAM of 2147483648 with
    /// 8589934592 bytes of RAM blocks. Unreported RAM (0) never counts as limited.
    /// </summary>
    private static bool ShouldBlockAutomaticWhisperVulkan(ModelMetadata? model, HardwareInfo hardware)
    {
        if (hardware.HasCuda)
        {
            return false;
        }

        var lowVramConstrained = hardware.GpuVramBytes <= 0
            || hardware.GpuVramBytes <= 2147483648L;
        var limitedSystemRam = hardware.TotalRamBytes > 0
            && hardware.TotalRamBytes < 12884901888L;
        // A missing profile makes the nullable comparison false, so the dereference of
        // model.Acceleration after it only runs when the profile exists.
        var recommendedRamConstrained = model?.Acceleration?.RecommendedRamBytes > 0
            && hardware.TotalRamBytes > 0
            && hardware.TotalRamBytes < model.Acceleration.RecommendedRamBytes;

        return IsIntelIntegratedGpu(hardware)
            || recommendedRamConstrained
            || (lowVramConstrained && limitedSystemRam);
    }

    /// <summary>
    /// "Intel" must appear in the vendor or the name. Then UHD or Iris in the name, or VRAM at or
    /// below 2147483648, marks the GPU as integrated. An Intel GPU with more VRAM and neither word
    /// is not treated as integrated.
    /// </summary>
    private static bool IsIntelIntegratedGpu(HardwareInfo hardware)
    {
        if (!hardware.GpuVendor.Contains("Intel", StringComparison.OrdinalIgnoreCase)
            && !hardware.GpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return hardware.GpuName.Contains("UHD", StringComparison.OrdinalIgnoreCase)
            || hardware.GpuName.Contains("Iris", StringComparison.OrdinalIgnoreCase)
            || hardware.GpuVramBytes <= 2147483648L;
    }

    /// <summary>
    /// Builds a whisper-cpp decision from the arguments without checking them.
    /// </summary>
    private static TranscriptionPathDecision BuildDecision(
        string backendId,
        bool preferGpu,
        IReadOnlyList<string> reasons,
        IReadOnlyList<string> fallbackBackendIds)
    {
        return new TranscriptionPathDecision
        {
            EngineId = "whisper-cpp",
            BackendId = backendId,
            PreferGpu = preferGpu,
            Reasons = reasons,
            FallbackBackendIds = fallbackBackendIds
        };
    }

    /// <summary>
    /// Any state other than the two named ones, including future values, is shown as "blocked".
    /// </summary>
    private static string FormatFitState(ModelProviderFitState state) => state switch
    {
        ModelProviderFitState.Supported => "supported",
        ModelProviderFitState.SupportedWithWarning => "supported-with-warning",
        _ => "blocked"
    };
}
