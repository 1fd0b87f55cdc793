/*
 * Chooses a speech-recognition model for the current device from a list of model metadata and
 * detected hardware facts. The options overload first tries a low-latency streaming path when both
 * of its flags are set. Otherwise it narrows to whisper-cpp models (or all models if there are
 * none) and walks an ordered cascade of hardware rules, each handing FindByTier its own ordered
 * list of speed tiers. FindByTier returns from the first tier that has matches, ranking within it
 * by a priority score, size and name. Every exit except empty input goes through
 * LogRecommendation, which logs the rule, hardware, candidates and reasons and returns the chosen
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Hardware;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Core.Asr;

public class ModelRecommendationService : IModelRecommendationService
{
    /// <summary>
    /// Delegates to the full overload with freshly constructed options, so both branches behave the
    /// same apart from the option values.
    /// </summary>
    public ModelMetadata? GetRecommendedModel(IEnumerable<ModelMetadata> availableModels, HardwareInfo hardware)
        => GetRecommendedModel(availableModels, hardware, new ModelRecommendationOptions());

    public ModelMetadata? GetRecommendedModel(
        IEnumerable<ModelMetadata> availableModels,
        HardwareInfo hardware,
        ModelRecommendationOptions options)
    {
        // Materialised once because the list is enumerated many times below; an empty input
        // returns null without any rule being logged.
        var models = availableModels.ToList();
        if (!models.Any())
        {
            DebugLog.Log("[ModelRecommendation] No models are available. Recommendation cannot be computed.", LogSeverity.Warning, LogCategory.Engine);
            return null;
        }

        // Both flags must be true. If no streaming model fits, control falls through to the normal
        // cascade rather than returning null.
        if (options.PreferLowLatency && options.DirectMlValidated)
        {
            var lowLatencyStreamingModel = FindLowLatencyStreamingModel(models, hardware, options);
            if (lowLatencyStreamingModel is not null)
            {
                return LogRecommendation(
                    lowLatencyStreamingModel,
                    models,
                    hardware,
                    "explicit-low-latency",
                    ["PreferLowLatency was requested and a DirectML-capable streaming model fit the device."]);
            }
        }

        // Engine id is matched exactly and case-sensitively here, unlike the case-insensitive
        // sherpa-onnx check in FindLowLatencyStreamingModel.
        var candidateModels = models
            .Where(m => m.EngineId == "whisper-cpp")
            .ToList();
        var reasons = new List<string>();
        // Stays "fallback" only when no capacity rule matches and the final branch is reached.
        var selectedRuleId = "fallback";

        if (!candidateModels.Any())
        {
            candidateModels = models;
            reasons.Add("No whisper-cpp models were available, so all models were considered.");
        }
        else
        {
            reasons.Add($"Preferred whisper-cpp candidates available: {candidateModels.Count}.");
        }

        // Requires battery saver on and no AC power; either condition alone does not trigger this
        // rule.
        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
        {
            selectedRuleId = "battery-saver";
            reasons.Add("Battery saver is enabled while on battery power, so lower tiers are preferred.");
            return LogRecommendation(
                FindByTier(candidateModels, hardware, preferSelectableLanguage: true, "fast", "balanced"),
                candidateModels,
                hardware,
                selectedRuleId,
                reasons);
        }

        // Checked before the capacity rules, so a weak or low-memory system stops here even if its
        // core count or RAM would meet a higher rule.
        if (HardwareModelPolicy.IsWeakIntegratedOrLowMemorySystem(hardware))
        {
            selectedRuleId = "weak-integrated-gpu";
            reasons.Add("Low-memory or integrated GPU hardware detected; smaller multilingual models are preferred for interactive dictation.");
            return LogRecommendation(
                FindByTier(candidateModels, hardware, preferSelectableLanguage: true, "fast", "balanced"),
                candidateModels,
                hardware,
                selectedRuleId,
                reasons);
        }

        // Any single clause qualifies. A CUDA GPU with 4 GiB VRAM and 32 GiB RAM passes the second
        // clause, so studio is tried first. An 8-core CPU with 16 GiB RAM and no GPU fails every
        // clause and moves on to mid-capacity.
        if ((hardware.HasCuda && hardware.GpuVramBytes >= 6L * 1024 * 1024 * 1024) // 6GB+ VRAM with CUDA
            || (hardware.HasCuda && hardware.GpuVramBytes >= 4L * 1024 * 1024 * 1024 && hardware.TotalRamBytes >= 24L * 1024 * 1024 * 1024) // 4GB+ VRAM + 24GB+ RAM with CUDA
            || (hardware.HasCuda && hardware.TotalRamBytes >= 48L * 1024 * 1024 * 1024) // 48GB+ RAM with CUDA
            || (hardware.HasVulkan && hardware.GpuVramBytes >= 8L * 1024 * 1024 * 1024) // 8GB+ VRAM with Vulkan
            || (hardware.CpuCores >= 12 && hardware.TotalRamBytes >= 16L * 1024 * 1024 * 1024) // 12+ core CPU + 16GB RAM
            || (hardware.CpuCores >= 8 && hardware.TotalRamBytes >= 48L * 1024 * 1024 * 1024)) // 8+ core CPU + 48GB RAM
        {
            selectedRuleId = "high-capacity";
            reasons.Add("High-capacity device detected from GPU VRAM, CUDA+RAM headroom, or CPU+RAM thresholds.");
            return LogRecommendation(
                FindByTier(candidateModels, hardware, preferSelectableLanguage: false, "studio", "accurate", "balanced"),
                candidateModels,
                hardware,
                selectedRuleId,
                reasons);
        }

        // The last clause uses OR, so any device with 8 or more cores or at least 12 GiB RAM lands
        // here, for example 4 cores with 16 GiB.
        if ((hardware.HasCuda && hardware.GpuVramBytes >= 3L * 1024 * 1024 * 1024) // 3GB+ VRAM with CUDA
            || (hardware.HasVulkan && hardware.GpuVramBytes >= 4L * 1024 * 1024 * 1024) // 4GB+ VRAM with Vulkan
            || (hardware.CpuCores >= 8 || hardware.TotalRamBytes >= 12L * 1024 * 1024 * 1024)) // 8+ core CPU or 12GB+ RAM
        {
            selectedRuleId = "mid-capacity";
            reasons.Add("Mid-capacity device detected from GPU VRAM, CPU cores, or total RAM.");
            return LogRecommendation(
                FindByTier(candidateModels, hardware, preferSelectableLanguage: false, "accurate", "balanced", "fast"),
                candidateModels,
                hardware,
                selectedRuleId,
                reasons);
        }

        // Reached only with fewer than 8 cores and under 12 GiB RAM. Devices reporting 0 cores and
        // 0 RAM fail this too and fall to the final branch.
        if ((hardware.HasVulkan && hardware.GpuVramBytes >= 2L * 1024 * 1024 * 1024) // 2GB+ VRAM with Vulkan
            || (hardware.CpuCores >= 4 || hardware.TotalRamBytes >= 8L * 1024 * 1024 * 1024)) // 4+ core CPU or 8GB+ RAM
        {
            selectedRuleId = "balanced";
            reasons.Add("Moderate device detected, so balanced or fast tiers are preferred.");
            return LogRecommendation(
                FindByTier(candidateModels, hardware, preferSelectableLanguage: true, "balanced", "fast"),
                candidateModels,
                hardware,
                selectedRuleId,
                reasons);
        }

        reasons.Add("Low-capacity or partially detected device; falling back to fast or balanced tiers.");
        return LogRecommendation(
            FindByTier(candidateModels, hardware, preferSelectableLanguage: true, "fast", "balanced"),
            candidateModels,
            hardware,
            selectedRuleId,
            reasons);
    }
    /// <summary>
    /// Tiers are tried in the given order, so the first tier with any match wins even if a later
    /// tier holds a better model. If no tier matches, the first model in input order is returned
    /// whatever its tier, and the result is null only when the sequence is empty.
    /// </summary>
    private static ModelMetadata? FindByTier(
        IEnumerable<ModelMetadata> models,
        HardwareInfo hardware,
        bool preferSelectableLanguage,
        params string[] tiers)
    {
        foreach (var tier in tiers)
        {
            var matches = models
                .Where(m => string.Equals(m.SpeedTier, tier, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matches.Count > 0)
            {
                return SelectBestMatchWithinTier(matches, hardware, tier, preferSelectableLanguage);
            }
        }

        return models.FirstOrDefault();
    }

    /// <summary>
    /// Keeps sherpa-onnx models that list DirectML, fit the hardware and accept the requested
    /// language. It then picks the fastest tier, breaking ties by smallest size; unknown tiers rank
    /// last.
    /// </summary>
    private static ModelMetadata? FindLowLatencyStreamingModel(
        IEnumerable<ModelMetadata> models,
        HardwareInfo hardware,
        ModelRecommendationOptions options)
    {
        return models
            .Where(m => string.Equals(m.EngineId, "sherpa-onnx", StringComparison.OrdinalIgnoreCase))
            .Where(m => ModelSupportsProvider(m, "directml"))
            .Where(m => FitsHardware(m, hardware))
            .Where(m => SupportsLanguagePreference(m, options.LanguageCode))
            .OrderBy(m => TierRank(m.SpeedTier))
            .ThenBy(m => m.SizeBytes)
            .FirstOrDefault();
    }

    /// <summary>
    /// A model with no acceleration data never counts as supporting a provider.
    /// </summary>
    private static bool ModelSupportsProvider(ModelMetadata model, string provider)
        => model.Acceleration?.SupportedProviders.Contains(provider, StringComparer.OrdinalIgnoreCase) == true;

    /// <summary>
    /// A model without acceleration data never fits. Zero or negative values on either side count
    /// as unknown and pass: a model recommending 8 GiB RAM passes on a device reporting 0 bytes but
    /// fails on one reporting 4 GiB.
    /// </summary>
    private static bool FitsHardware(ModelMetadata model, HardwareInfo hardware)
    {
        var acceleration = model.Acceleration;
        if (acceleration is null)
        {
            return false;
        }

        var hasRequiredRam = acceleration.RecommendedRamBytes <= 0 ||
                             hardware.TotalRamBytes <= 0 ||
                             hardware.TotalRamBytes >= acceleration.RecommendedRamBytes;
        var hasRequiredVram = acceleration.RecommendedGpuMemoryBytes <= 0 ||
                              hardware.GpuVramBytes <= 0 ||
                              hardware.GpuVramBytes >= acceleration.RecommendedGpuMemoryBytes;

        return hasRequiredRam && hasRequiredVram;
    }

    /// <summary>
    /// A blank or "auto" request accepts every model, and models that auto-detect accept every
    /// request. Otherwise the code must equal the fixed language or appear in Languages, ignoring
    /// case.
    /// </summary>
    private static bool SupportsLanguagePreference(ModelMetadata model, string languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode) ||
            string.Equals(languageCode, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (model.LanguageBehavior == ModelLanguageBehavior.AutoDetectOrExplicit || model.SupportsAutoDetect)
        {
            return true;
        }

        return string.Equals(model.FixedLanguageCode, languageCode, StringComparison.OrdinalIgnoreCase)
            || model.Languages.Contains(languageCode, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null tier switches on null and falls to the default rank of 4, as does any unrecognised
    /// name.
    /// </summary>
    private static int TierRank(string tier)
    {
        return tier?.ToLowerInvariant() switch
        {
            "fast" => 0,
            "balanced" => 1,
            "accurate" => 2,
            "studio" => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Callers pass only non-empty lists, so indexing the sorted result is in range. Ordering is
    /// highest priority first, then largest size, then display name alphabetically ignoring case.
    /// </summary>
    private static ModelMetadata SelectBestMatchWithinTier(
        IReadOnlyCollection<ModelMetadata> matches,
        HardwareInfo hardware,
        string tier,
        bool preferSelectableLanguage)
    {
        if (matches.Count == 1)
        {
            return matches.First();
        }

        return matches
            .OrderByDescending(model => GetTierSpecificPriority(model, hardware, tier, preferSelectableLanguage))
            .ThenByDescending(model => model.SizeBytes)
            .ThenBy(model => model.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList()[0];
    }

    private static int GetTierSpecificPriority(ModelMetadata model, HardwareInfo hardware, string tier, bool preferSelectableLanguage)
    {
        // The bonus of 10 outweighs the base scores of 1 to 3, so in language-preferring rules any
        // AutoDetectOrExplicit model beats every other model in the tier.
        var exactnessPriority = preferSelectableLanguage && model.LanguageBehavior == ModelLanguageBehavior.AutoDetectOrExplicit
            ? 10
            : 0;

        // In the studio tier with CUDA and 24 GiB RAM, "large" models score 3, "medium" 2 and
        // others 1. Without that hardware, a large model drops to 1 and a medium model wins
        // despite its smaller size.
        if (string.Equals(tier, "studio", StringComparison.OrdinalIgnoreCase))
        {
            if (hardware.HasCuda && hardware.TotalRamBytes >= 24L * 1024 * 1024 * 1024)
            {
                if (model.Id.Contains("large", StringComparison.OrdinalIgnoreCase)
                    || model.DisplayName.Contains("Large", StringComparison.OrdinalIgnoreCase))
                {
                    return exactnessPriority + 3;
                }
            }

            if (model.Id.Contains("medium", StringComparison.OrdinalIgnoreCase)
                || model.DisplayName.Contains("Medium", StringComparison.OrdinalIgnoreCase))
            {
                return exactnessPriority + 2;
            }
        }

        return exactnessPriority + 1;
    }

    /// <summary>
    /// Emits one Info line for every recommendation, plus a Warning when nothing was selected. The
    /// model is returned unchanged so callers can wrap their return value in this call.
    /// </summary>
    private static ModelMetadata? LogRecommendation(
        ModelMetadata? selectedModel,
        IReadOnlyCollection<ModelMetadata> candidateModels,
        HardwareInfo hardware,
        string ruleId,
        IReadOnlyCollection<string> reasons)
    {
        var selectedModelText = selectedModel is null
            ? "none"
            : $"{selectedModel.Id} ({selectedModel.EngineId}/{selectedModel.SpeedTier})";
        var candidateModelText = string.Join(", ", candidateModels.Select(m => $"{m.Id}:{m.EngineId}/{m.SpeedTier}"));
        // An empty reasons list, as from the low-latency path, is shown as "none" instead of an
        // empty field.
        var reasonsText = reasons.Count == 0 ? "none" : string.Join(" | ", reasons);

        DebugLog.Log(
            $"[ModelRecommendation] Rule={ruleId}; Selected={selectedModelText}; Hardware={DescribeHardware(hardware)}; Candidates={candidateModelText}; Reasons={reasonsText}",
            LogSeverity.Info,
            LogCategory.Engine);

        if (selectedModel is null)
        {
            DebugLog.Log(
                $"[ModelRecommendation] Rule={ruleId} produced no model. The app will rely on the current/default active model.",
                LogSeverity.Warning,
                LogCategory.Engine);
        }

        return selectedModel;
    }

    /// <summary>
    /// Single-line hardware summary for the log, with memory sizes in GiB to at most two decimals.
    /// </summary>
    private static string DescribeHardware(HardwareInfo hardware)
        => $"CpuCores={hardware.CpuCores}, TotalRamGiB={ToGiB(hardware.TotalRamBytes):0.##}, Gpu='{hardware.GpuName}', Vendor='{hardware.GpuVendor}', GpuVramGiB={ToGiB(hardware.GpuVramBytes):0.##}, HasCuda={hardware.HasCuda}, HasVulkan={hardware.HasVulkan}, OnAcPower={hardware.OnAcPower}, BatterySaver={hardware.BatterySaverEnabled}";

    /// <summary>
    /// Non-positive byte counts print as 0. For example, 6442450944 bytes divides three times by
    /// 1024 to give 6.
    /// </summary>
    private static double ToGiB(long bytes)
    {
        if (bytes <= 0)
        {
            return 0;
        }

        return (double)bytes / 1024d / 1024d / 1024d;
    }
}
