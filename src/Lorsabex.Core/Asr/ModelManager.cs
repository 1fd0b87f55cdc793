/*
 * Keeps track of the active model from a catalog and routes recommendation, automatic selection,
 * download, import and deletion through the injected services. Whether a model counts as installed
 * is decided by asking the path resolver for a path. Runtime resolution adds source context to
 * that path and logs each distinct outcome once per instance through a shared dedup dictionary.
 * Downloads and imports both resolve again afterwards, and only when the model resolves are its
 * other installed versions removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Hardware;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Core.Asr;

public class ModelManager
{
    private readonly IModelCatalog _catalog;
    private readonly IModelInstallService _installService;
    private readonly IModelRecommendationService _recommendationService;
    private readonly IModelSelectionService _selectionService;
    private readonly IModelPathResolver _modelPathResolver;
    /// <summary>
    /// Set by the constructor from the catalog and afterwards only through the ActiveModel setter,
    /// which raises ActiveModelChanged.
    /// </summary>
    private ModelMetadata? _activeModel;

    public event EventHandler<ModelMetadata?>? ActiveModelChanged;
    /// <summary>
    /// Holds the keys of resolution outcomes already logged; the byte value is ignored. Comparison
    /// is ordinal, so keys that differ only in case are logged separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _reportedResolutionOutcomes =
        new(StringComparer.Ordinal);

    public ModelManager(
        IModelCatalog catalog,
        IModelInstallService installService,
        IModelRecommendationService recommendationService,
        IModelPathResolver? modelPathResolver = null,
        IModelSelectionService? selectionService = null)
    {
        _catalog = catalog;
        _installService = installService;
        _recommendationService = recommendationService;
        _selectionService = selectionService ?? new ModelSelectionService();
        // The default resolver is built on the same install service, so install state and path
        // lookups come from one source.
        _modelPathResolver = modelPathResolver ?? new ModelPathResolver(installService);

        // Default to first built-in model or first available
        var models = _catalog.GetModels().ToList();
        // Takes the first built-in model in catalog order, otherwise the first model of any kind;
        // the result is null for an empty catalog.
        _activeModel = models.FirstOrDefault(m => m.IsBuiltIn) ?? models.FirstOrDefault();
    }

    public IEnumerable<ModelMetadata> AvailableModels => _catalog.GetModels();

    public ModelMetadata? ActiveModel
    {
        get => _activeModel;
        set
        {
            // No event is raised when the new value is the same artifact as the current one. The
            // inner null check also keeps a null-to-null assignment silent.
            if (!ModelArtifactIdentity.IsSame(_activeModel, value))
            {
                if (_activeModel is not null || value is not null)
                {
                    _activeModel = value;
                    ActiveModelChanged?.Invoke(this, _activeModel);
                }
            }
        }
    }

    public ModelMetadata? GetRecommendedModel(HardwareInfo hardware)
    {
        return _recommendationService.GetRecommendedModel(AvailableModels, hardware);
    }

    public ModelMetadata? GetRecommendedModel(
        HardwareInfo hardware,
        ModelRecommendationOptions options)
    {
        return _recommendationService.GetRecommendedModel(AvailableModels, hardware, options);
    }

    public ModelSelectionDecision EvaluateAutomaticSelection(
        HardwareInfo hardware,
        AutoModelSelectionSettings settings,
        string preferredLanguageCode,
        IReadOnlySet<string>? excludedModelIds = null)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        ArgumentNullException.ThrowIfNull(settings);

        // The model list is copied at call time. A null language becomes "auto", and a missing
        // exclusion set becomes an empty case-insensitive set. IsModelAvailable is passed as a
        // delegate so the selection service checks installation through the same resolver.
        return _selectionService.Select(new ModelSelectionRequest
        {
            Models = AvailableModels.ToList(),
            Hardware = hardware,
            Settings = settings,
            PreferredLanguageCode = preferredLanguageCode ?? "auto",
            IsModelInstalled = IsModelAvailable,
            ExcludedModelIds = excludedModelIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        });
    }

    public string? GetModelPath(string modelId)
    {
        var resolution = GetModelPathResolution(modelId);
        return resolution?.Path;
    }

    public ModelPathResolution? GetModelPathResolution(string modelId)
    {
        var model = _catalog.GetModelById(modelId);
        return model is not null ? GetModelPathResolution(model) : null;
    }

    public ModelRuntimeResolution? GetModelRuntimeResolution(string modelId)
    {
        var model = _catalog.GetModelById(modelId);
        return model is not null ? GetModelRuntimeResolution(model) : null;
    }

    public async Task<string?> EnsureModelAvailableAsync(ModelMetadata model, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var resolution = await EnsureModelRuntimeAvailableAsync(model, progress, ct).ConfigureAwait(false);
        return resolution?.Path;
    }

    public async Task<ModelRuntimeResolution?> EnsureModelRuntimeAvailableAsync(ModelMetadata model, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);

        // When the model already resolves, it is returned without any download.
        var resolution = GetModelRuntimeResolution(model);
        if (resolution != null)
        {
            return resolution;
        }

        // With no URL there is nothing to fetch, so an unresolved model yields null.
        if (string.IsNullOrEmpty(model.File.Url))
        {
            return null;
        }

        await _installService.DownloadModelAsync(model, progress, ct).ConfigureAwait(false);

        // Resolves again after the download, and deletes other versions only if the new one
        // resolves. If the download leaves nothing resolvable, the older versions are kept.
        var updatedResolution = GetModelRuntimeResolution(model);
        if (updatedResolution != null)
        {
            _installService.DeleteOtherModelVersions(model);
        }

        return updatedResolution;
    }

    public bool IsModelAvailable(ModelMetadata model)
    {
        // A model is available exactly when the resolver returns a path. No runtime resolution is
        // done here, so nothing is logged.
        return GetModelPath(model) != null;
    }

    public async Task<string?> ImportModelAsync(ModelMetadata model, string sourceFilePath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        await _installService.ImportModelAsync(model, sourceFilePath, progress, ct).ConfigureAwait(false);

        // As in the download path, other versions are removed only once the imported model
        // resolves.
        var path = GetModelPath(model);
        if (path != null)
        {
            _installService.DeleteOtherModelVersions(model);
        }

        return path;
    }

    public ModelMetadata? GetBestInstalledFallbackModel(ModelMetadata? recommendedModel = null)
    {
        var installedModels = _catalog.GetModels()
            .Where(IsModelAvailable)
            .ToList();

        if (installedModels.Count == 0)
        {
            return null;
        }

        // The recommended model is matched by Id, ignoring case, and only among installed models.
        // If it is not installed, the ranking below decides.
        if (recommendedModel is not null)
        {
            var matchingRecommendedModel = installedModels.FirstOrDefault(model =>
                string.Equals(model.Id, recommendedModel.Id, StringComparison.OrdinalIgnoreCase));

            if (matchingRecommendedModel is not null)
            {
                return matchingRecommendedModel;
            }
        }

        // Built-in models sort first because true ranks above false in descending order. Next
        // comes speed tier, then size with sizes of zero or less treated as largest, then
        // DisplayOrder. Example: among non-built-in models, "fast" with size 0 beats "Balanced" at
        // 100 MB, because tier rank 0 is compared before size.
        return installedModels
            .OrderByDescending(model => model.IsBuiltIn)
            .ThenBy(model => GetSpeedTierRank(model.SpeedTier))
            .ThenBy(model => model.SizeBytes <= 0 ? long.MaxValue : model.SizeBytes)
            .ThenBy(model => model.DisplayOrder)
            .FirstOrDefault();
    }

    public bool IsModelUpdateAvailable(ModelMetadata model)
    {
        // An update is reported only when the current version does not resolve but some installed
        // version differs from model.Version. Example: Version "2" unresolved and installed ["1"]
        // gives true, while installed ["2"] gives false.
        var installed = GetModelPath(model) != null;
        if (installed)
        {
            return false;
        }

        var oldVersions = _installService.GetInstalledModelVersions(model) ?? Array.Empty<string>();
        return oldVersions.Any(ver => !string.Equals(ver, model.Version, StringComparison.OrdinalIgnoreCase));
    }

    public bool CanDeleteModel(ModelMetadata model)
    {
        // A model can be deleted only when the install service reports a non-empty path that
        // exists as a file or a directory.
        var path = _installService.GetInstalledModelPath(model);
        return !string.IsNullOrEmpty(path)
            && (File.Exists(path) || Directory.Exists(path));
    }

    public bool DeleteModel(ModelMetadata model)
    {
        if (!CanDeleteModel(model))
        {
            return false;
        }

        // The path is read before deletion, and success means that path no longer exists on disk
        // afterwards.
        var path = _installService.GetInstalledModelPath(model);
        _installService.DeleteModel(model);
        return path is not null
            && !File.Exists(path)
            && !Directory.Exists(path);
    }

    private string? GetModelPath(ModelMetadata model)
    {
        return GetModelPathResolution(model)?.Path;
    }

    private ModelPathResolution? GetModelPathResolution(ModelMetadata model)
    {
        return _modelPathResolver.Resolve(model);
    }

    private ModelRuntimeResolution? GetModelRuntimeResolution(ModelMetadata model)
    {
        // Each call reports its outcome, either "unavailable" with no path or "available" with the
        // source taken from the model and its resolution.
        var resolution = _modelPathResolver.Resolve(model);
        if (resolution is null)
        {
            ReportResolution(model, "unavailable", "unavailable");
            return null;
        }

        var source = ModelRuntimeSourceContext.From(model, resolution);
        ReportResolution(model, source.ModelSource, "available");
        return new ModelRuntimeResolution(resolution, source);
    }

    private void ReportResolution(
        ModelMetadata model,
        string source,
        string outcome)
    {
        // The key joins engine, id, version, source and outcome with '|'. Each distinct
        // combination is logged only the first time, and TryAdd returns false on repeats from any
        // thread.
        var key = string.Join(
            '|',
            model.EngineId, model.Id, model.Version, source, outcome);
        if (!_reportedResolutionOutcomes.TryAdd(key, 0))
        {
            return;
        }

        DebugLog.LogDiagnostic(
            "model_resolution_completed",
            $"[ModelManager] Model resolution completed for '{model.Id}' with outcome '{outcome}'.",
            LogSeverity.Info,
            LogCategory.Engine,
            "ModelManager",
            outcome,
            properties: new Dictionary<string, object?>
            {
                ["model_id"] = model.Id,
                ["engine_id"] = model.EngineId,
                ["model_version"] = model.Version,
                ["model_source"] = source,
                ["resolution_outcome"] = outcome
            });
    }

    private static int GetSpeedTierRank(string? speedTier)
    {
        // The tier is trimmed and lowercased before matching, so " Realtime " ranks 0. A null or
        // unrecognised tier ranks 3, after every named tier.
        return speedTier?.Trim().ToLowerInvariant() switch
        {
            "fast" or "realtime" => 0,
            "balanced" => 1,
            "accurate" or "accuracy" or "studio" => 2,
            _ => 3
        };
    }
}
