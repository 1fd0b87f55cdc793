using System.IO.Compression;
using System.Security.Cryptography;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Installs models into the per-user cache (<c>%LOCALAPPDATA%\Lorsabex\models\{engine}\{model}\{version}</c>,
/// the machine-wide layout): downloads over HTTPS or imports a local file, and keeps the artifact only when
/// its size and SHA-256 match the catalog. Archives are extracted to a folder named after the model.
/// </summary>
public sealed class ModelInstallService : IModelInstallService
{
    private const int BufferSize = 81920;
    private readonly HttpClient _httpClient;
    private readonly string _modelsRoot;
    private readonly IIncidentLifecycleManager? _incidentLifecycleManager;

    public ModelInstallService(
        HttpClient httpClient,
        string? modelsRoot = null,
        IIncidentLifecycleManager? incidentLifecycleManager = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _modelsRoot = modelsRoot ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorsabex", "models");
        _incidentLifecycleManager = incidentLifecycleManager;
    }

    public async Task DownloadModelAsync(ModelMetadata model, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!Uri.TryCreate(model.File.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException($"Model '{model.Id}' has no HTTPS download address.");
        }

        try
        {
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var totalBytes = model.SizeBytes > 0 ? model.SizeBytes : response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await InstallAsync(model, source, totalBytes, progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException)
        {
            DebugLog.LogDiagnostic(
                "model_download_failed",
                $"[ModelInstallService] Download of model '{model.Id}' failed: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Error,
                LogCategory.Engine,
                nameof(ModelInstallService),
                "failure",
                "MODEL-DOWNLOAD-001");
            if (_incidentLifecycleManager != null)
            {
                await _incidentLifecycleManager.RecordFailureAsync(
                    IncidentFailureClass.ServiceConnectivity,
                    "model_download_failed",
                    LogSeverity.Error,
                    "MODEL-DOWNLOAD-001",
                    $"Model '{model.Id}' could not be downloaded: {ex.Message}",
                    dedupeKey: $"model-download:{model.Id}").ConfigureAwait(false);
            }

            throw;
        }
    }

    public async Task ImportModelAsync(ModelMetadata model, string sourceFilePath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        await using var source = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        await InstallAsync(model, source, source.Length, progress, ct).ConfigureAwait(false);
    }

    public bool IsModelInstalled(ModelMetadata model)
    {
        var path = GetInstalledModelPath(model);
        return File.Exists(path) || Directory.Exists(path);
    }

    public string GetInstalledModelPath(ModelMetadata model)
    {
        var versionDirectory = GetVersionDirectory(model);
        return model.File.IsArchive
            ? Path.Combine(versionDirectory, model.Id)
            : Path.Combine(versionDirectory, GetArtifactFileName(model));
    }

    public IReadOnlyList<string> GetInstalledModelVersions(ModelMetadata model)
    {
        var modelDirectory = GetModelDirectory(model);
        return Directory.Exists(modelDirectory)
            ? Directory.GetDirectories(modelDirectory).Select(Path.GetFileName).OfType<string>().ToList()
            : [];
    }

    public void DeleteOtherModelVersions(ModelMetadata model)
    {
        foreach (var version in GetInstalledModelVersions(model))
        {
            if (!string.Equals(version, model.Version, StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(Path.Combine(GetModelDirectory(model), version), recursive: true);
            }
        }
    }

    public void DeleteModel(ModelMetadata model)
    {
        var versionDirectory = GetVersionDirectory(model);
        if (Directory.Exists(versionDirectory))
        {
            Directory.Delete(versionDirectory, recursive: true);
        }
    }

    private async Task InstallAsync(ModelMetadata model, Stream source, long totalBytes, IProgress<double>? progress, CancellationToken ct)
    {
        var expectedSha256 = model.File.Sha256 ?? model.Sha256;
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            throw new InvalidDataException($"Model '{model.Id}' has no SHA-256 checksum to verify it against.");
        }

        var versionDirectory = GetVersionDirectory(model);
        var createsVersionDirectory = !Directory.Exists(versionDirectory);
        Directory.CreateDirectory(versionDirectory);
        var artifactPath = Path.Combine(versionDirectory, GetArtifactFileName(model));
        var partialPath = artifactPath + ".part";
        try
        {
            long written = 0;
            using (var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                await using (var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                {
                    var buffer = new byte[BufferSize];
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        sha256.AppendData(buffer, 0, read);
                        await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        written += read;
                        if (totalBytes > 0)
                        {
                            progress?.Report(Math.Min(1, written / (double)totalBytes));
                        }
                    }
                }

                if (model.SizeBytes > 0 && written != model.SizeBytes)
                {
                    throw new InvalidDataException($"Model '{model.Id}' is {written} bytes; the catalog expects {model.SizeBytes}.");
                }

                var actualSha256 = Convert.ToHexString(sha256.GetHashAndReset());
                if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Model '{model.Id}' failed its SHA-256 check.");
                }
            }

            File.Move(partialPath, artifactPath, overwrite: true);
            if (model.File.IsArchive)
            {
                ZipFile.ExtractToDirectory(artifactPath, GetInstalledModelPath(model), overwriteFiles: true);
            }

            progress?.Report(1);
        }
        catch when (createsVersionDirectory)
        {
            Directory.Delete(versionDirectory, recursive: true);
            throw;
        }
        finally
        {
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
    }

    private string GetModelDirectory(ModelMetadata model) =>
        Path.Combine(_modelsRoot, SafeSegment(model.EngineId), SafeSegment(model.Id));

    private string GetVersionDirectory(ModelMetadata model) =>
        Path.Combine(GetModelDirectory(model), SafeSegment(model.Version));

    private static string GetArtifactFileName(ModelMetadata model)
    {
        if (Uri.TryCreate(model.File.Url, UriKind.Absolute, out var uri))
        {
            var fileName = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return SafeSegment(fileName);
            }
        }

        return SafeSegment(model.Id + ".bin");
    }

    private static string SafeSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value is "." or ".." ||
            Path.GetFileName(value) != value || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException($"'{value}' cannot name a model folder or file.");
        }

        return value;
    }
}
