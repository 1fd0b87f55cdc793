/*
 * Loads a JSON model manifest once, when the catalog is built, and then serves the resulting list
 * and lookups by id. Control runs from the constructor into LoadManifest. LoadManifest
 * deserializes the file and passes each entry through ApprovedModelEndpointMigration.Apply. Apply
 * repoints download addresses for a fixed set of whisper-cpp models. Entries that ModelRuntimeGate
 * does not mark as visible are then dropped, and the rest are sorted. A missing or unreadable
 * manifest leaves the catalog empty rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorsabex.Core.Asr;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorsabex.Core.Asr.Models;

public class FileModelCatalog : IModelCatalog
{
    private readonly string _manifestPath;
    /// <summary>
    /// Starts empty, so GetModels yields nothing until a manifest parses; a successful load
    /// replaces the whole list.
    /// </summary>
    private List<ModelMetadata> _models = [];
    private readonly JsonSerializerOptions _jsonOptions;

    public FileModelCatalog(string manifestPath)
    {
        _manifestPath = manifestPath;
        // Property names bind regardless of case, and enum values are read from their string
        // names.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
        // The manifest is read only here, so later edits to the file are not picked up by this
        // instance.
        LoadManifest();
    }

    public IEnumerable<ModelMetadata> GetModels() => _models;

    /// <summary>
    /// Matching is delegated to ModelTaxonomy; the first hit in sorted order wins, and null means
    /// no match.
    /// </summary>
    public ModelMetadata? GetModelById(string id) =>
        _models.FirstOrDefault(m => ModelTaxonomy.ModelMatchesStoredId(m, id));

    private void LoadManifest()
    {
        try
        {
            if (!File.Exists(_manifestPath))
            {
                return;
            }

            var json = File.ReadAllText(_manifestPath);
            var manifest = JsonSerializer.Deserialize<ModelManifest>(json, _jsonOptions);

            if (manifest?.Models != null)
            {
                // Orders of zero or below map to int.MaxValue, so they sort after every positive
                // one; family orders 2, 0, 1 come out as 1, 2, 0. Ties fall to DisplayOrder, then
                // to a case-insensitive name.
                _models = manifest.Models
                    .Select(ApprovedModelEndpointMigration.Apply)
                    .Where(ModelRuntimeGate.IsRuntimeVisible)
                    .OrderBy(model => model.ModelFamilyDisplayOrder <= 0 ? int.MaxValue : model.ModelFamilyDisplayOrder)
                    .ThenBy(model => model.DisplayOrder <= 0 ? int.MaxValue : model.DisplayOrder)
                    .ThenBy(model => model.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure is only logged, and the list keeps its earlier (empty)
            // value.
            Console.WriteLine($"Error loading model manifest: {ex.Message}");
        }
    }

    private class ModelManifest
    {
        public string ManifestVersion { get; set; } = "1.0";
        public List<ModelMetadata> Models { get; set; } = [];
    }
}

internal static class ApprovedModelEndpointMigration
{
    private const string LorsabexModelHost = "models.vendor.example";

    /// <summary>The model mirror's base address (setting LORSABEX_MODEL_BASE_URL); unset, the maker's host.</summary>
    public const string BaseUrlEnvironmentVariable = "LORSABEX_MODEL_BASE_URL";

    /// <summary>
    /// Ordinal keys: a model id must match its table entry exactly, including case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ApprovedWhisperArtifacts =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["whisper-tiny-en"] = "ggml-tiny.en.bin",
            ["whisper-base-en"] = "ggml-base.en.bin",
            ["whisper-tiny-multilingual-q5_1"] = "ggml-tiny-q5_1.bin",
            ["whisper-base-multilingual-q5_1"] = "ggml-base-q5_1.bin",
            ["whisper-small-en"] = "ggml-small.en.bin",
            ["whisper-small-multilingual-q5_1"] = "ggml-small-q5_1.bin",
            ["whisper-medium-en"] = "ggml-medium.en.bin",
            ["whisper-large-v3-turbo"] = "ggml-large-v3-turbo.bin",
        };

    public static ModelMetadata Apply(ModelMetadata model)
    {
        if (!IsApprovedLegacyWhisperModel(model, out var artifactFileName))
        {
            return model;
        }

        // The trailing slash is trimmed so joining paths does not double it; a blank mirror falls
        // back to the built-in host.
        var mirror = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable)?.TrimEnd('/');
        var baseUrl = $"{(string.IsNullOrWhiteSpace(mirror) ? $"https://{LorsabexModelHost}" : mirror)}/{model.EngineId}/{model.Id}/{model.Version}";
        return model with
        {
            File = model.File with
            {
                Url = $"{baseUrl}/{artifactFileName}",
                MetadataUrl = $"{baseUrl}/model.json",
                LicenseUrl = $"{baseUrl}/LICENSE.txt",
                NoticeUrl = $"{baseUrl}/NOTICE.txt"
            }
        };
    }

    /// <summary>
    /// Qualifies only for engine "whisper-cpp", a listed id, an absolute Url, and a host of
    /// huggingface.co or one of its subdomains.
    /// </summary>
    private static bool IsApprovedLegacyWhisperModel(ModelMetadata model, out string artifactFileName)
    {
        artifactFileName = string.Empty;
        if (!string.Equals(model.EngineId, "whisper-cpp", StringComparison.Ordinal) ||
            !ApprovedWhisperArtifacts.TryGetValue(model.Id, out var approvedFileName) ||
            string.IsNullOrWhiteSpace(approvedFileName) ||
            !Uri.TryCreate(model.File.Url, UriKind.Absolute, out var sourceUrl))
        {
            return false;
        }

        artifactFileName = approvedFileName;
        return sourceUrl.Host.Equals("huggingface.co", StringComparison.OrdinalIgnoreCase) ||
            sourceUrl.Host.EndsWith(".huggingface.co", StringComparison.OrdinalIgnoreCase);
    }
}
