/*
 * Finds a model installed in a shared, machine-wide folder and returns its runtime path only after
 * the folder layout, the sidecar files and the artifact hash all agree with the model's metadata.
 * GetValidatedModelPath runs the checks from cheapest to costliest: TryGetPaths builds and
 * confines the paths, then existence checks run, ValidateSidecars reads model.json, and
 * ValidateArtifact hashes the file. Hash verdicts are cached per full path and reused while the
 * file's length, write time and expected hash stay the same. Each validated artifact is logged as
 * detected once per instance, and failures return null and are logged with a category string.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorsabex.Core.Asr.Models;

public sealed class MachineWideModelProbe : IMachineWideModelProbe
{
    private readonly string _baseModelsPath;
    /// <summary>
    /// Keyed by full artifact path, ignoring case; it holds failing verdicts as well as passing
    /// ones, so an unchanged bad file is not hashed again.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashValidationCacheEntry> _hashValidationCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set of artifact paths already logged as detected; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _detectedArtifacts = new(StringComparer.OrdinalIgnoreCase);

    public MachineWideModelProbe(string? baseModelsPath = null)
    {
        // With no path given, the default is a models folder under the common application data
        // folder, which is C:\ProgramData on Windows.
        _baseModelsPath = baseModelsPath ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorsabex", "models");
    }

    public string? GetValidatedModelPath(ModelMetadata model)
    {
        ArgumentNullException.ThrowIfNull(model);

        try
        {
            if (!TryGetPaths(model, out var versionDirectory, out var artifactPath, out var runtimePath, out var failureCategory))
            {
                LogValidationFailure(model, failureCategory);
                return null;
            }

            // A missing version folder means the model simply isn't installed machine-wide, so
            // unlike the checks below this case returns null without logging a failure.
            if (!Directory.Exists(versionDirectory))
            {
                return null;
            }

            if (!File.Exists(artifactPath))
            {
                LogValidationFailure(model, "machine_wide_missing_artifact");
                return null;
            }

            // For archives the returned path is a folder named after the model Id, and that folder
            // must exist next to the archive file.
            if (model.File.IsArchive && !Directory.Exists(runtimePath))
            {
                LogValidationFailure(model, "machine_wide_invalid_layout");
                return null;
            }

            // Sidecars are checked before the artifact, so the full-file hash is only computed for
            // a folder whose model.json already agrees with the metadata.
            if (!ValidateSidecars(model, versionDirectory, out failureCategory))
            {
                LogValidationFailure(model, failureCategory);
                return null;
            }

            if (!ValidateArtifact(model, artifactPath, out failureCategory))
            {
                LogValidationFailure(model, failureCategory);
                return null;
            }

            LogDetection(model, artifactPath);
            // Returns the extracted folder for archives and the artifact file itself otherwise, as
            // chosen in TryGetPaths.
            return runtimePath;
        }
        catch (UnauthorizedAccessException)
        {
            // Access errors here, and any other I/O error in the next handler, are both reported
            // under the permission-denied category.
            LogValidationFailure(model, "machine_wide_permission_denied");
            return null;
        }
        catch (IOException)
        {
            LogValidationFailure(model, "machine_wide_permission_denied");
            return null;
        }
        catch (JsonException)
        {
            // A model.json that is not valid JSON throws from JsonDocument.Parse in
            // ValidateSidecars and ends up here, where it is reported as an invalid layout.
            LogValidationFailure(model, "machine_wide_invalid_layout");
            return null;
        }
    }

    private bool TryGetPaths(
        ModelMetadata model,
        out string versionDirectory,
        out string artifactPath,
        out string runtimePath,
        out string? failureCategory)
    {
        versionDirectory = string.Empty;
        artifactPath = string.Empty;
        runtimePath = string.Empty;
        failureCategory = null;

        // The artifact name comes from the download URL or falls back to Id + ".bin". It is
        // checked like the folder names because it is also joined onto the path.
        var artifactFileName = GetArtifactFileName(model);
        // Each segment must be a single plain name. A value such as "..", "a/b" or one with
        // invalid file-name characters stops here, before any path is built.
        if (!IsSafePathSegment(model.EngineId) ||
            !IsSafePathSegment(model.Id) ||
            !IsSafePathSegment(model.Version) ||
            !IsSafePathSegment(artifactFileName))
        {
            failureCategory = "machine_wide_invalid_layout";
            return false;
        }

        versionDirectory = Path.GetFullPath(Path.Combine(_baseModelsPath, model.EngineId, model.Id, model.Version));
        // Trimming the separators and then adding one back turns both "...\models" and
        // "...\models\" into the same prefix. The trailing separator also keeps a sibling folder
        // such as "...\models2" from matching.
        var rootPath = Path.GetFullPath(_baseModelsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        // A second guard after GetFullPath: the resolved version folder must still sit under the
        // base folder.
        if (!versionDirectory.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            failureCategory = "machine_wide_invalid_layout";
            return false;
        }

        artifactPath = Path.Combine(versionDirectory, artifactFileName);
        // Example: for model Id "m1", an archive gives <version>\m1, while a non-archive gives
        // <version>\<artifact file name>.
        runtimePath = model.File.IsArchive
            ? Path.Combine(versionDirectory, model.Id)
            : artifactPath;
        return true;
    }

    private static bool ValidateSidecars(ModelMetadata model, string versionDirectory, out string? failureCategory)
    {
        failureCategory = null;
        // All three sidecar files must exist, but only model.json is read.
        var metadataPath = Path.Combine(versionDirectory, "model.json");
        if (!File.Exists(metadataPath) ||
            !File.Exists(Path.Combine(versionDirectory, "LICENSE.txt")) ||
            !File.Exists(Path.Combine(versionDirectory, "NOTICE.txt")))
        {
            failureCategory = "machine_wide_missing_sidecar";
            return false;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(metadataPath));
        var root = document.RootElement;
        // The file-level hash takes precedence over the model-level one. With neither there is
        // nothing to compare, so the layout is rejected.
        var expectedSha = model.File.Sha256 ?? model.Sha256;
        // Each listed property must be present, must be a JSON string and must match ignoring
        // case; a missing or numeric property fails the check.
        if (string.IsNullOrWhiteSpace(expectedSha) ||
            !HasExpectedString(root, "modelId", model.Id) ||
            !HasExpectedString(root, "engineId", model.EngineId) ||
            !HasExpectedString(root, "version", model.Version) ||
            !HasExpectedString(root, "artifact", GetArtifactFileName(model)) ||
            !HasExpectedString(root, "sha256", expectedSha))
        {
            failureCategory = "machine_wide_invalid_layout";
            return false;
        }

        return true;
    }

    private bool ValidateArtifact(ModelMetadata model, string artifactPath, out string? failureCategory)
    {
        failureCategory = null;
        var expectedSha = model.File.Sha256 ?? model.Sha256;
        if (string.IsNullOrWhiteSpace(expectedSha))
        {
            failureCategory = "machine_wide_invalid_layout";
            return false;
        }

        var info = new FileInfo(artifactPath);
        // A size of zero or less in the metadata skips this check. A length mismatch is reported
        // as a hash mismatch without the file being read.
        if (model.SizeBytes > 0 && info.Length != model.SizeBytes)
        {
            failureCategory = "machine_wide_hash_mismatch";
            return false;
        }

        var cacheKey = info.FullName;
        // A cached verdict is reused only when the length, the last write time and the expected
        // hash all equal the current values. Any change, such as the file being replaced, forces a
        // new hash.
        if (_hashValidationCache.TryGetValue(cacheKey, out var cached) &&
            cached.Length == info.Length &&
            cached.LastWriteTimeUtcTicks == info.LastWriteTimeUtc.Ticks &&
            string.Equals(cached.ExpectedSha256, expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            if (!cached.IsValid)
            {
                failureCategory = "machine_wide_hash_mismatch";
                return false;
            }

            return true;
        }

        // ComputeSha256 returns lowercase hex and the comparison ignores case, so an uppercase
        // expected hash in the metadata also matches.
        var actualSha = ComputeSha256(artifactPath);
        var isValid = string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase);
        // The verdict is stored even when it is false, and it replaces any older entry for the
        // same path.
        _hashValidationCache[cacheKey] = new HashValidationCacheEntry(
            info.Length,
            info.LastWriteTimeUtc.Ticks,
            expectedSha,
            isValid);
        if (!isValid)
        {
            failureCategory = "machine_wide_hash_mismatch";
        }

        return isValid;
    }

    private void LogDetection(ModelMetadata model, string artifactPath)
    {
        // TryAdd fails for a path that has already been logged, so repeated lookups of the same
        // model log detection only once per probe instance. Failures, by contrast, are logged
        // every time.
        if (!_detectedArtifacts.TryAdd(artifactPath, 0))
        {
            return;
        }

        Lorsabex.Core.Diagnostics.DebugLog.LogDiagnostic(
            "machine_wide_model_detected",
            $"[MachineWideModelProbe] Validated machine-wide model '{model.Id}'.",
            Lorsabex.Core.Diagnostics.LogSeverity.Info,
            Lorsabex.Core.Diagnostics.LogCategory.Engine,
            "MachineWideModelProbe",
            "available",
            properties: BuildDiagnosticProperties(model, "machine-wide"));
    }

    private static void LogValidationFailure(ModelMetadata model, string? failureCategory)
    {
        Lorsabex.Core.Diagnostics.DebugLog.LogDiagnostic(
            "machine_wide_model_validation_failed",
            $"[MachineWideModelProbe] Ignored machine-wide model '{model.Id}' because validation failed ({failureCategory}).",
            Lorsabex.Core.Diagnostics.LogSeverity.Warning,
            Lorsabex.Core.Diagnostics.LogCategory.Engine,
            "MachineWideModelProbe",
            "ignored",
            properties: BuildDiagnosticProperties(model, "machine-wide", failureCategory));
    }

    private static Dictionary<string, object?> BuildDiagnosticProperties(ModelMetadata model, string source, string? failureCategory = null)
    {
        // source and isArchive are always added; failureCategory is added only when it has text.
        var properties = new Dictionary<string, object?>
        {
            ["modelId"] = model.Id,
            ["engineId"] = model.EngineId,
            ["version"] = model.Version,
            ["source"] = source,
            ["isArchive"] = model.File.IsArchive
        };

        if (!string.IsNullOrWhiteSpace(failureCategory))
        {
            properties["failureCategory"] = failureCategory;
        }

        return properties;
    }

    private static bool HasExpectedString(JsonElement root, string propertyName, string expectedValue)
    {
        // The comparison ignores case, so "Model-A" in model.json matches the Id "model-a".
        return root.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.String &&
            string.Equals(value.GetString(), expectedValue, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSafePathSegment(string? value)
    {
        // Path.GetFileName returns only the last segment, so any value that contains a directory
        // separator differs from its result and is rejected.
        return !string.IsNullOrWhiteSpace(value) &&
            !string.Equals(value, ".", StringComparison.Ordinal) &&
            !string.Equals(value, "..", StringComparison.Ordinal) &&
            string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal) &&
            value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    private static string GetArtifactFileName(ModelMetadata model)
    {
        if (!string.IsNullOrWhiteSpace(model.File.Url) &&
            Uri.TryCreate(model.File.Url, UriKind.Absolute, out var uri))
        {
            var fileName = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }

        return model.Id + ".bin";
    }

    private static string ComputeSha256(string filePath)
    {
        // The file is streamed through SHA-256 rather than loaded into memory whole.
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Records a file's length and write time together with the expected hash it was checked
    /// against and the resulting verdict.
    /// </summary>
    private sealed record HashValidationCacheEntry(
        long Length,
        long LastWriteTimeUtcTicks,
        string ExpectedSha256,
        bool IsValid);
}
