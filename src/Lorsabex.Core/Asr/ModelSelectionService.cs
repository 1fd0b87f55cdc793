/*
 * Chooses a local transcription model from a catalog, using device hardware, selection settings, a
 * preferred language and an optional callback that reports installed models. Select keeps models
 * that can run locally and are not excluded, scores each one through Score, drops language
 * mismatches and ranks the rest. The top-ranked model becomes the recommendation. The download
 * policy then decides whether that model is used, an installed fallback is used instead, or manual
 * selection is required. The decision carries every ranked score with its reasons, plus the ranked
 * models other than the selected one as fallbacks.
 */
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Asr;

public sealed class ModelSelectionService : IModelSelectionService
{
    public ModelSelectionDecision Select(ModelSelectionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Manual mode returns before the catalog is read, so the decision has no recommended or
        // selected model.
        if (request.Settings.Mode == ModelSelectionMode.Manual)
        {
            return new ModelSelectionDecision
            {
                RequiredAction = ModelSelectionAction.ManualSelectionRequired,
                Reasons = ["Manual model selection is enabled."]
            };
        }

        // An empty list here is reported separately from the case where models exist but none fits
        // the language.
        var candidates = request.Models
            .Where(CanRunLocally)
            .Where(model => !request.ExcludedModelIds.Contains(model.Id))
            .ToList();
        if (candidates.Count == 0)
        {
            return new ModelSelectionDecision
            {
                RequiredAction = ModelSelectionAction.ManualSelectionRequired,
                Reasons = ["No local transcription models are available in the catalog."]
            };
        }

        var languageCode = TranscriptionLanguagePreference.Normalize(request.PreferredLanguageCode);
        // Score returns NegativeInfinity only for a language rejection, so this filter removes
        // exactly those models. Equal scores are ordered by smaller SizeBytes first. For example,
        // at a tie of 150, a 300 MB model ranks ahead of a 900 MB one.
        var ranked = candidates
            .Select(model => Score(model, request.Hardware, request.Settings, languageCode,
                request.IsModelInstalled?.Invoke(model) ?? false))
            .Where(candidate => candidate.Score > double.NegativeInfinity)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Model.SizeBytes)
            .ToList();

        if (ranked.Count == 0)
        {
            return new ModelSelectionDecision
            {
                RequiredAction = ModelSelectionAction.ManualSelectionRequired,
                Reasons = [$"No catalog model supports the preferred language '{languageCode}' for automatic setup."]
            };
        }

        // The recommendation is the best score whether or not it is installed; the installed state
        // only shifts scores.
        var recommendation = ranked[0];
        // Ranked order is kept, so FirstOrDefault below yields the best-scoring installed model.
        // Built-in models count as installed even without a callback.
        var installedCandidates = ranked.Where(candidate => IsInstalled(candidate.Model, request.IsModelInstalled)).ToList();
        var recommendationInstalled = IsInstalled(recommendation.Model, request.IsModelInstalled);
        Candidate? selected;
        ModelSelectionAction action;
        // Copying the recommendation's reasons lets the policy messages below be appended without
        // changing the candidate's own list.
        var reasons = new List<string>(recommendation.Reasons);
        if (recommendationInstalled)
        {
            selected = recommendation;
            action = ModelSelectionAction.None;
        }
        else
        {
            switch (request.Settings.DownloadPolicy)
            {
                // Only the action signals a download; nothing is fetched here.
                case ModelDownloadPolicy.AutoDownloadTrusted:
                    selected = recommendation;
                    action = ModelSelectionAction.DownloadTrustedModel;
                    break;
                // The action stays AskToDownloadModel even when an installed fallback is chosen,
                // so the caller can run the fallback while asking for approval.
                case ModelDownloadPolicy.AskBeforeDownloading:
                    selected = installedCandidates.FirstOrDefault();
                    action = ModelSelectionAction.AskToDownloadModel;
                    reasons.Add(selected is null
                        ? $"Recommended model '{recommendation.Model.DisplayName}' requires approval before download; no installed fallback is available."
                        : $"Using installed fallback '{selected.Model.DisplayName}' until download of '{recommendation.Model.DisplayName}' is approved.");
                    break;
                // With an installed model available, the action is None and the recommendation is
                // simply not used.
                case ModelDownloadPolicy.NeverAutoDownload:
                    selected = installedCandidates.FirstOrDefault();
                    action = selected is null ? ModelSelectionAction.ManualSelectionRequired : ModelSelectionAction.None;
                    reasons.Add(selected is null
                        ? "No compatible model is installed and automatic downloads are disabled."
                        : $"Using installed model '{selected.Model.DisplayName}' because automatic downloads are disabled.");
                    break;
                default:
                    selected = null;
                    action = ModelSelectionAction.ManualSelectionRequired;
                    reasons.Add("The model download policy is unsupported.");
                    break;
            }
        }

        // Fallbacks are compared by id ignoring case. When nothing is selected, the recommendation
        // itself stays in this list.
        var fallbacks = ranked
            .Where(candidate => selected is null ||
                !string.Equals(candidate.Model.Id, selected.Model.Id, StringComparison.OrdinalIgnoreCase))
            .Select(candidate => candidate.Model)
            .ToList();

        Diagnostics.DebugLog.Log(
            $"[ModelSelection] Recommended={recommendation.Model.Id}; Selected={selected?.Model.Id ?? "none"}; Action={action}; " +
            $"Score={recommendation.Score:0.##}; Reasons={string.Join(" | ", reasons)}",
            Diagnostics.LogSeverity.Info,
            Diagnostics.LogCategory.Engine);

        return new ModelSelectionDecision
        {
            RecommendedModel = recommendation.Model,
            SelectedModel = selected?.Model,
            RequiredAction = action,
            Reasons = reasons,
            RankedCandidates = ranked
                .Select(candidate => new ModelCandidateScore
                {
                    ModelId = candidate.Model.Id,
                    Score = candidate.Score,
                    Reasons = candidate.Reasons
                })
                .ToList(),
            Fallbacks = fallbacks
        };
    }

    /// <summary>
    /// With a null callback, only built-in models count as installed.
    /// </summary>
    private static bool IsInstalled(ModelMetadata model, Func<ModelMetadata, bool>? isModelInstalled)
        => model.IsBuiltIn || isModelInstalled?.Invoke(model) == true;

    /// <summary>
    /// A null RuntimeAvailability passes the probe check. The engine id must be one of three
    /// values, compared ignoring case.
    /// </summary>
    private static bool CanRunLocally(ModelMetadata model)
        => ModelRuntimeGate.IsRuntimeVisible(model) &&
           model.RuntimeAvailability?.RequiresRuntimeProbe != true &&
           (string.Equals(model.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(model.EngineId, "sherpa-onnx", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(model.EngineId, "gemma-transformers", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The score sums the language, tier quality, tier latency, hardware-fit and installed terms,
    /// weighted by priority. For example, with BestQuality, an installed "accurate" model with
    /// language 25 and fit 24 scores 96 + 50 + 48 + 18 + 8 = 220.
    /// </summary>
    private static Candidate Score(
        ModelMetadata model,
        Hardware.HardwareInfo hardware,
        AutoModelSelectionSettings settings,
        string languageCode,
        bool isInstalled)
    {
        var reasons = new List<string>();
        var languageScore = ScoreLanguage(model, languageCode, reasons);
        if (languageScore < 0)
            return new Candidate(model, double.NegativeInfinity, reasons);

        var quality = TierQuality(model.SpeedTier);
        var latency = TierLatency(model.SpeedTier);
        var hardwareFit = ScoreHardwareFit(model, hardware, reasons);
        // Eight points favour models that need no download.
        var installedBonus = isInstalled || model.IsBuiltIn ? 8 : 0;

        // The default arm gives every term a weight of 2. It covers any priority not listed here.
        var priorityScore = settings.Priority switch
        {
            AutoModelPriority.BestQuality => (quality * 3) + (languageScore * 2) + (hardwareFit * 2) + latency + installedBonus,
            AutoModelPriority.Fastest => (latency * 3) + (hardwareFit * 2) + (languageScore * 2) + quality + installedBonus,
            AutoModelPriority.LowestResourceUsage => (hardwareFit * 3) + (latency * 2) + (languageScore * 2) + quality + installedBonus,
            _ => (quality * 2) + (languageScore * 2) + (hardwareFit * 2) + (latency * 2) + installedBonus
        };

        var score = priorityScore;
        // Models that are neither installed nor built-in lose DownloadPenalty points, so an
        // installed model wins close rankings.
        if (!isInstalled && !model.IsBuiltIn)
        {
            score -= DownloadPenalty(model, hardware);
            reasons.Add("Model will be downloaded automatically because it is the best fit for this device.");
        }

        reasons.Add($"Tier '{model.SpeedTier}' matched priority '{settings.Priority}'.");
        return new Candidate(model, score, reasons);
    }

    /// <summary>
    /// Returns 25 for selectable or auto-detect models, 22 for a fixed-language match, and 15 for
    /// any other model when the code is "auto". It returns -1 to reject; Score treats only a
    /// negative value as rejection.
    /// </summary>
    private static double ScoreLanguage(ModelMetadata model, string languageCode, List<string> reasons)
    {
        if (languageCode == "auto")
        {
            if (model.LanguageBehavior == ModelLanguageBehavior.AutoDetectOrExplicit || model.SupportsAutoDetect)
            {
                reasons.Add("Selectable or auto-detect language support fits first-run setup.");
                return 25;
            }

            return 15;
        }

        if (model.LanguageBehavior == ModelLanguageBehavior.AutoDetectOrExplicit || model.SupportsAutoDetect)
        {
            reasons.Add($"Selectable language support covers '{languageCode}'.");
            return 25;
        }

        // A fixed-language model matches on either FixedLanguageCode or its Languages list,
        // ignoring case.
        if (string.Equals(model.FixedLanguageCode, languageCode, StringComparison.OrdinalIgnoreCase) ||
            model.Languages.Contains(languageCode, StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add($"Fixed language model matches '{languageCode}'.");
            return 22;
        }

        reasons.Add($"Rejected because it does not support preferred language '{languageCode}'.");
        return -1;
    }

    /// <summary>
    /// Fit starts at 20, is adjusted for RAM, weak hardware and GPU support, and is clamped at
    /// zero. For example, a "studio" model on a weak system below its recommended RAM gives 20 - 14
    /// - 20 = -14, which becomes 0.
    /// </summary>
    private static double ScoreHardwareFit(ModelMetadata model, Hardware.HardwareInfo hardware, List<string> reasons)
    {
        double fit = 20;
        var acceleration = model.Acceleration;
        // The RAM check is skipped when either value is missing or zero, leaving fit unchanged.
        if (acceleration?.RecommendedRamBytes > 0 && hardware.TotalRamBytes > 0)
        {
            if (hardware.TotalRamBytes < acceleration.RecommendedRamBytes)
            {
                fit -= 14;
                reasons.Add("Model is heavier than recommended for available RAM.");
            }
            else
            {
                fit += 4;
            }
        }

        if (HardwareModelPolicy.IsWeakIntegratedOrLowMemorySystem(hardware))
        {
            var penalty = model.SpeedTier?.ToLowerInvariant() switch
            {
                "studio" => 20,
                "accurate" => 16,
                "balanced" => 6,
                _ => 0
            };
            fit -= penalty;
            if (penalty > 0)
                reasons.Add("Weak or low-memory hardware favors smaller interactive models.");
        }

        // The bonus only needs the device and the model to share the CUDA-or-Vulkan family, not
        // the same provider. A null Acceleration gets no bonus.
        if ((hardware.HasCuda || hardware.HasVulkan) &&
            model.Acceleration?.SupportedProviders.Any(provider =>
                provider.Equals("cuda", StringComparison.OrdinalIgnoreCase) ||
                provider.Equals("vulkan", StringComparison.OrdinalIgnoreCase)) == true)
        {
            fit += 4;
            reasons.Add("Model supports the available GPU acceleration family.");
        }

        return Math.Max(0, fit);
    }

    /// <summary>
    /// Quality and latency run in opposite orders across tiers. An unknown or null tier gets the
    /// middle values 18 and 20.
    /// </summary>
    private static double TierQuality(string? tier) => tier?.ToLowerInvariant() switch
    {
        "studio" => 40,
        "accurate" => 32,
        "balanced" => 24,
        "fast" => 14,
        _ => 18
    };

    private static double TierLatency(string? tier) => tier?.ToLowerInvariant() switch
    {
        "fast" => 35,
        "balanced" => 28,
        "accurate" => 18,
        "studio" => 10,
        _ => 20
    };

    /// <summary>
    /// Size is converted to MiB and the bounds are strict. For example, 600 MiB gives 4 and 700 MiB
    /// gives 8; the penalty rises to 12 when battery saver is on and the device is not on AC power.
    /// </summary>
    private static double DownloadPenalty(ModelMetadata model, Hardware.HardwareInfo hardware)
    {
        var sizeMiB = model.SizeBytes / 1024d / 1024d;
        var penalty = sizeMiB switch
        {
            > 1500 => 12,
            > 600 => 8,
            > 200 => 4,
            _ => 1
        };
        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
            penalty += 4;
        return penalty;
    }

    /// <summary>
    /// Reasons hold the human-readable explanation of the score that is copied into the decision's
    /// RankedCandidates.
    /// </summary>
    private sealed record Candidate(
        ModelMetadata Model,
        double Score,
        IReadOnlyList<string> Reasons);
}
