/*
 * Installs catalog-described acceleration components into a per-component directory under an
 * install root, checking every file by size and SHA-256. RepairAsync checks what is already on
 * disk and chooses the cheapest path. If the files are valid, it only rewrites the manifest when
 * needed. Otherwise it wipes the directory, then tries a bundled copy, then falls back to
 * InstallAsync. InstallAsync downloads to a temporary file, checks the package hash, stages the
 * declared files into a staging folder, verifies each one, moves them into place and writes a JSON
 * manifest. Each run logs per-phase timings, HTTP details and a failure category.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Diagnostics;
namespace Lorsabex.Platform.Windows.Acceleration;
public sealed class WindowsAccelerationComponentInstallService : IAccelerationComponentInstallService
{
    /// <summary>
    /// Indentation only affects the manifest written here; reading uses default options, which
    /// still match because the anonymous manifest type keeps the same property names as
    /// InstallManifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Root of prebuilt component copies used only by repair; each component sits under its
    /// DestinationSubdirectory, mirroring the install layout.
    /// </summary>
    private readonly string _bundledComponentRoot;

    public WindowsAccelerationComponentInstallService(
        HttpClient httpClient,
        string? installRoot = null,
        string? bundledComponentRoot = null)
    {
        _httpClient = httpClient;
        // Null arguments fall back to the platform defaults from WindowsRuntimeComponentPaths.
        InstallRoot = installRoot ?? WindowsRuntimeComponentPaths.DefaultInstallRoot;
        _bundledComponentRoot = bundledComponentRoot ?? WindowsRuntimeComponentPaths.BundledComponentRoot;
    }

    /// <summary>
    /// Every component directory is resolved beneath this root through GetInstallDirectory.
    /// </summary>
    public string InstallRoot { get; }

    /// <summary>
    /// Hashes every declared file on each call, so the cost grows with component size; both files
    /// and manifest must pass.
    /// </summary>
    public bool IsInstalled(AccelerationComponentCatalogEntry component)
    {
        var assessment = AssessInstalledComponent(component);
        return assessment.FilesValid && assessment.ManifestValid;
    }

    /// <summary>
    /// Runs the download policy check before touching disk, so a catalog entry with a bad URI
    /// scheme, hash length or path fails even when the files are already present.
    /// </summary>
    public async Task<AccelerationComponentInstallResult> RepairAsync(
        AccelerationComponentCatalogEntry component,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        ValidateDownloadPolicy(component);
        var installDir = GetInstallDirectory(component);
        var assessment = AssessInstalledComponent(component);
        // Valid files mean no download at all; a missing or stale manifest is the only thing left
        // to fix.
        if (assessment.FilesValid)
        {
            var expectedInstalledFiles = GetExpectedInstalledFiles(component, installDir);
            var alreadyInstalled = new AccelerationComponentInstallResult
            {
                ComponentId = component.ComponentId,
                Installed = true,
                InstallDirectory = installDir,
                InstalledAt = assessment.InstalledAt ?? DateTimeOffset.UtcNow,
                InstalledFiles = expectedInstalledFiles
            };

            if (!assessment.ManifestValid)
            {
                await WriteInstallManifestAsync(component, alreadyInstalled, ct).ConfigureAwait(false);
            }

            return alreadyInstalled;
        }

        // Deletes the whole install directory, manifest included, and recreates it empty, so
        // neither the bundle restore nor the download sees leftover files; any failure here
        // surfaces as IOException.
        CleanupPartialInstall(installDir);

        // Null means the bundle directory is absent or at least one bundled file fails its size or
        // hash check.
        var restored = await TryRestoreFromBundledPayloadAsync(component, installDir, ct).ConfigureAwait(false);
        if (restored is not null)
        {
            return restored;
        }

        // InstallAsync repeats the policy check and recreates the directory that cleanup just
        // made.
        return await InstallAsync(component, progress, ct).ConfigureAwait(false);
    }

    public async Task<AccelerationComponentInstallResult> InstallAsync(
        AccelerationComponentCatalogEntry component,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        ValidateDownloadPolicy(component);
        // Phase timings start at zero and are set only as each phase finishes. A hash mismatch
        // therefore logs nonzero download and verification times but zero staging and commit
        // times.
        var operation = Stopwatch.StartNew();
        long downloadElapsedMs = 0;
        long verificationElapsedMs = 0;
        long stagingElapsedMs = 0;
        long commitElapsedMs = 0;
        // Shared with DownloadAsync, which fills in HTTP status, headers and byte counts, so a
        // failure log shows whatever the response had revealed before the error.
        var downloadDiagnostics = AccelerationComponentDownloadDiagnostics.From(component);

        var installDir = GetInstallDirectory(component);
        Directory.CreateDirectory(installDir);

        // Both the temporary download and the staging folder live inside the install directory and
        // are removed in the finally block whatever the outcome.
        var downloadPath = Path.Combine(installDir, component.ComponentId + ".download");
        var stagingDir = Path.Combine(installDir, ".staging");

        try
        {
            DebugLog.LogDiagnostic(
                "acceleration_component_download_started",
                $"[AccelerationInstall] Downloading {component.ComponentId}.",
                LogSeverity.Info,
                LogCategory.Engine,
                "AccelerationComponentInstallService",
                properties: AddDownloadDiagnostics(new Dictionary<string, object?>
                {
                    ["componentId"] = component.ComponentId,
                    ["capabilityId"] = component.CapabilityId,
                    ["version"] = component.Version,
                    ["sizeBytes"] = component.SizeBytes
                }, downloadDiagnostics));

            var downloadStopwatch = Stopwatch.StartNew();
            await DownloadAsync(component, downloadPath, progress, downloadDiagnostics, ct).ConfigureAwait(false);
            downloadStopwatch.Stop();
            downloadElapsedMs = downloadStopwatch.ElapsedMilliseconds;

            var verificationStopwatch = Stopwatch.StartNew();
            // Checks the whole package against the catalog hash before anything is extracted or
            // copied.
            var hashValid = VerifySha256(downloadPath, component.Sha256);
            verificationStopwatch.Stop();
            verificationElapsedMs = verificationStopwatch.ElapsedMilliseconds;
            if (!hashValid)
            {
                throw new InvalidDataException($"SHA-256 verification failed for {component.ComponentId}.");
            }

            // Clears staging left by an earlier interrupted run so stale files cannot be committed
            // alongside new ones.
            if (Directory.Exists(stagingDir))
            {
                Directory.Delete(stagingDir, recursive: true);
            }

            Directory.CreateDirectory(stagingDir);

            var stagingStopwatch = Stopwatch.StartNew();
            // Both branches verify each staged file's size and own hash, on top of the package
            // hash already checked.
            if (component.IsArchive)
            {
                ExtractSelectedFiles(component, downloadPath, stagingDir);
            }
            else
            {
                StageSingleFile(component, downloadPath, stagingDir);
            }
            stagingStopwatch.Stop();
            stagingElapsedMs = stagingStopwatch.ElapsedMilliseconds;

            var commitStopwatch = Stopwatch.StartNew();
            // Files move into the install directory only after every one has passed verification
            // in staging.
            var installedFiles = CommitStagedFiles(component, stagingDir, installDir);
            commitStopwatch.Stop();
            commitElapsedMs = commitStopwatch.ElapsedMilliseconds;

            var result = new AccelerationComponentInstallResult
            {
                ComponentId = component.ComponentId,
                Installed = true,
                InstallDirectory = installDir,
                InstalledAt = DateTimeOffset.UtcNow,
                InstalledFiles = installedFiles
            };

            // On this path the manifest is written only after all files are committed, so its
            // presence follows a complete commit.
            await WriteInstallManifestAsync(component, result, ct).ConfigureAwait(false);
            operation.Stop();
            DebugLog.LogDiagnostic(
                "acceleration_component_download_completed",
                $"[AccelerationInstall] Installed {component.ComponentId}.",
                LogSeverity.Info,
                LogCategory.Engine,
                "AccelerationComponentInstallService",
                result: "installed",
                properties: AddDownloadDiagnostics(new Dictionary<string, object?>
                {
                    ["componentId"] = component.ComponentId,
                    ["capabilityId"] = component.CapabilityId,
                    ["installDirectory"] = installDir,
                    ["downloadElapsedMs"] = downloadElapsedMs,
                    ["verificationElapsedMs"] = verificationElapsedMs,
                    ["stagingElapsedMs"] = stagingElapsedMs,
                    ["commitElapsedMs"] = commitElapsedMs,
                    ["totalElapsedMs"] = operation.ElapsedMilliseconds,
                    ["downloadThroughputBytesPerSecond"] = CalculateThroughput(component.SizeBytes, downloadElapsedMs),
                    ["installedFileCount"] = installedFiles.Count
                }, downloadDiagnostics));
            return result;
        }
        catch (Exception ex)
        {
            operation.Stop();
            DebugLog.LogDiagnostic(
                "acceleration_component_download_failed",
                $"[AccelerationInstall] Failed to install {component.ComponentId}: {ex.Message}",
                LogSeverity.Error,
                LogCategory.Engine,
                "AccelerationComponentInstallService",
                result: "failed",
                properties: AddDownloadDiagnostics(new Dictionary<string, object?>
                {
                    ["componentId"] = component.ComponentId,
                    ["capabilityId"] = component.CapabilityId,
                    ["errorMessage"] = ex.Message,
                    ["exceptionType"] = ex.GetType().Name,
                    ["downloadElapsedMs"] = downloadElapsedMs,
                    ["verificationElapsedMs"] = verificationElapsedMs,
                    ["stagingElapsedMs"] = stagingElapsedMs,
                    ["commitElapsedMs"] = commitElapsedMs,
                    ["totalElapsedMs"] = operation.ElapsedMilliseconds,
                    ["failureCategory"] = ClassifyFailure(ex)
                }, downloadDiagnostics));
            // Rethrows the original exception after logging, keeping its type and stack for the
            // caller.
            throw;
        }
        finally
        {
            // These helpers swallow their own errors so cleanup cannot replace the exception being
            // rethrown.
            TryDeleteFile(downloadPath);
            TryDeleteDirectory(stagingDir);
        }
    }

    private async Task DownloadAsync(
        AccelerationComponentCatalogEntry component,
        string downloadPath,
        IProgress<double>? progress,
        AccelerationComponentDownloadDiagnostics diagnostics,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, component.DownloadUri);
        // ResponseHeadersRead returns once headers arrive, so the body streams to disk in chunks
        // instead of being buffered whole in memory.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // Recorded before the status check so a failing response still appears in the failure log.
        diagnostics.HttpStatusCode = (int)response.StatusCode;
        diagnostics.HttpReasonPhrase = response.ReasonPhrase;
        diagnostics.AcceptRanges = response.Headers.AcceptRanges.Count == 0
            ? null
            : string.Join(",", response.Headers.AcceptRanges);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Component download failed with HTTP {(int)response.StatusCode} ({response.StatusCode}).",
                null,
                response.StatusCode);
        }

        var contentLength = response.Content.Headers.ContentLength;
        diagnostics.ResponseContentLengthBytes = contentLength;
        // Checked only when the server sends Content-Length; responses without it rely on the byte
        // count check after the loop.
        if (contentLength.HasValue && contentLength.Value != component.SizeBytes)
        {
            throw new InvalidDataException(
                $"Unexpected content length for {component.ComponentId}: {contentLength.Value} bytes.");
        }

        await using var input = await response.Content
            .ReadAsStreamAsync(ct)
            .ConfigureAwait(false);

        await using var output = new FileStream(
            downloadPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            useAsync: true);

        // The 128 KiB read buffer matches the FileStream buffer size.
        var buffer = new byte[128 * 1024];
        long totalRead = 0;
        int read;

        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);

            totalRead += read;
            diagnostics.DownloadedBytes = totalRead;
            // Skips progress when the expected size is zero, avoiding division by zero. The value
            // is clamped, so 150 bytes read of an expected 100 reports 1.0 until the final size
            // check throws.
            if (component.SizeBytes > 0)
            {
                progress?.Report(Math.Min(1.0, totalRead / (double)component.SizeBytes));
            }
        }

        // Example: expected 1000 bytes, stream ends at 900; the "download size" message is later
        // classified as byte_count_mismatch.
        if (totalRead != component.SizeBytes)
        {
            throw new InvalidDataException(
                $"Unexpected download size for {component.ComponentId}: {totalRead} bytes.");
        }
    }

    /// <summary>
    /// Bytes per second, rounded. For example, 10,000,000 bytes in 2,500 ms gives 10,000,000 / 2.5
    /// = 4,000,000. The result is null when either input is zero or negative.
    /// </summary>
    private static long? CalculateThroughput(long bytes, long elapsedMs) =>
        bytes <= 0 || elapsedMs <= 0
            ? null
            : (long)Math.Round(bytes / (elapsedMs / 1000.0), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Adds to and returns the same dictionary so call sites can build the property bag inline;
    /// existing keys with these names are overwritten.
    /// </summary>
    private static Dictionary<string, object?> AddDownloadDiagnostics(
        Dictionary<string, object?> properties,
        AccelerationComponentDownloadDiagnostics diagnostics)
    {
        properties["downloadScheme"] = diagnostics.Scheme;
        properties["downloadHost"] = diagnostics.Host;
        properties["downloadPath"] = diagnostics.Path;
        properties["isLorsabexControlledHost"] = diagnostics.IsLorsabexControlledHost;
        properties["expectedSizeBytes"] = diagnostics.ExpectedSizeBytes;
        properties["httpStatusCode"] = diagnostics.HttpStatusCode;
        properties["httpReasonPhrase"] = diagnostics.HttpReasonPhrase;
        properties["responseContentLengthBytes"] = diagnostics.ResponseContentLengthBytes;
        properties["downloadedBytes"] = diagnostics.DownloadedBytes;
        properties["acceptRanges"] = diagnostics.AcceptRanges;
        return properties;
    }

    /// <summary>
    /// Arms are tried top-down. Specific status codes come before the generic http_error, and
    /// socket causes are examined only for requests without a status. The InvalidDataException
    /// categories depend on message text thrown in this class, so rewording those messages changes
    /// the category. TaskCanceledException covers both HttpClient timeouts and token cancellation.
    /// </summary>
    private static string ClassifyFailure(Exception exception) => exception switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } => "not_found",
        HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => "policy_or_auth_forbidden",
        HttpRequestException { StatusCode: HttpStatusCode.ProxyAuthenticationRequired } => "proxy_auth_required",
        HttpRequestException { StatusCode: not null } => "http_error",
        HttpRequestException { InnerException: System.Net.Sockets.SocketException socket } =>
            socket.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.NoData => "dns_failure",
                System.Net.Sockets.SocketError.TimedOut => "network_timeout",
                System.Net.Sockets.SocketError.ConnectionRefused => "connection_refused",
                _ => "network_error"
            },
        TaskCanceledException => "timeout_or_cancelled",
        InvalidDataException invalid when invalid.Message.Contains("SHA-256", StringComparison.OrdinalIgnoreCase) =>
            "integrity_hash_mismatch",
        InvalidDataException invalid when invalid.Message.Contains("content length", StringComparison.OrdinalIgnoreCase) ||
                                          invalid.Message.Contains("download size", StringComparison.OrdinalIgnoreCase) =>
            "byte_count_mismatch",
        InvalidDataException => "package_validation_failed",
        IOException => "local_file_access",
        UnauthorizedAccessException => "local_file_access",
        _ => "unknown"
    };

    /// <summary>
    /// Only entries named in component.Files are extracted; other archive entries are ignored. Each
    /// file lands at its RelativeInstallPath, not at its archive name, so the archive layout never
    /// decides where files are written.
    /// </summary>
    private static void ExtractSelectedFiles(
        AccelerationComponentCatalogEntry component,
        string archivePath,
        string stagingDir)
    {
        using var archive = ZipFile.OpenRead(archivePath);

        foreach (var file in component.Files)
        {
            // Matching is case-insensitive after normalizing, so "bin\x.dll" and "/bin/x.dll" both
            // become "bin/x.dll"; the first matching entry wins.
            var entry = archive.Entries.FirstOrDefault(e =>
                NormalizeArchivePath(e.FullName).Equals(
                    NormalizeArchivePath(file.SourcePath),
                    StringComparison.OrdinalIgnoreCase));

            if (entry is null)
            {
                throw new InvalidDataException(
                    $"Required component file missing from archive: {file.SourcePath}");
            }

            var destination = ResolveInstallPath(stagingDir, file.RelativeInstallPath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);

            var info = new FileInfo(destination);
            // The length check comes first because it is cheap and skips hashing a file that is
            // obviously wrong.
            if (info.Length != file.SizeBytes || !VerifySha256(destination, file.Sha256))
            {
                throw new InvalidDataException(
                    $"Verification failed for extracted file: {file.RelativeInstallPath}");
            }
        }
    }

    private static void StageSingleFile(
        AccelerationComponentCatalogEntry component,
        string downloadPath,
        string stagingDir)
    {
        // A plain download maps to exactly one declared file. It is copied rather than moved
        // because the download file is deleted in the finally block anyway.
        if (component.Files.Count != 1)
        {
            throw new InvalidDataException(
                "Non-archive components must declare exactly one installed file.");
        }

        var file = component.Files[0];
        var destination = ResolveInstallPath(stagingDir, file.RelativeInstallPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(downloadPath, destination, overwrite: true);

        var info = new FileInfo(destination);
        if (info.Length != file.SizeBytes || !VerifySha256(destination, file.Sha256))
        {
            throw new InvalidDataException(
                $"Verification failed for staged file: {file.RelativeInstallPath}");
        }
    }

    /// <summary>
    /// Returns full paths in component.Files order, the same paths GetExpectedInstalledFiles
    /// produces, so the manifest matches what assessment later expects.
    /// </summary>
    private static IReadOnlyList<string> CommitStagedFiles(
        AccelerationComponentCatalogEntry component,
        string stagingDir,
        string installDir)
    {
        var installedFiles = new List<string>();

        foreach (var file in component.Files)
        {
            var source = ResolveInstallPath(stagingDir, file.RelativeInstallPath);
            var destination = ResolveInstallPath(installDir, file.RelativeInstallPath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // Deletes first because File.Move without overwrite throws when the destination
            // exists.
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }

            File.Move(source, destination);
            installedFiles.Add(destination);
        }

        return installedFiles;
    }

    /// <summary>
    /// Verifies every bundled file before copying any, so a partly bad bundle returns null and
    /// leaves the freshly emptied install directory untouched. Files are copied, leaving the bundle
    /// intact for later repairs.
    /// </summary>
    private async Task<AccelerationComponentInstallResult?> TryRestoreFromBundledPayloadAsync(
        AccelerationComponentCatalogEntry component,
        string installDir,
        CancellationToken ct)
    {
        // ResolveInstallPath also throws if DestinationSubdirectory would leave the bundled root.
        var bundledDir = ResolveInstallPath(_bundledComponentRoot, component.DestinationSubdirectory);
        if (!Directory.Exists(bundledDir))
        {
            return null;
        }

        foreach (var file in component.Files)
        {
            var source = ResolveInstallPath(bundledDir, file.RelativeInstallPath);
            if (!File.Exists(source)
                || new FileInfo(source).Length != file.SizeBytes
                || !VerifySha256(source, file.Sha256))
            {
                return null;
            }
        }

        Directory.CreateDirectory(installDir);

        var installedFiles = new List<string>();
        foreach (var file in component.Files)
        {
            var source = ResolveInstallPath(bundledDir, file.RelativeInstallPath);
            var destination = ResolveInstallPath(installDir, file.RelativeInstallPath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, overwrite: true);
            installedFiles.Add(destination);
        }

        var result = new AccelerationComponentInstallResult
        {
            ComponentId = component.ComponentId,
            Installed = true,
            InstallDirectory = installDir,
            InstalledAt = DateTimeOffset.UtcNow,
            InstalledFiles = installedFiles
        };

        await WriteInstallManifestAsync(component, result, ct).ConfigureAwait(false);
        DebugLog.LogDiagnostic(
            "acceleration_component_repair_completed",
            $"[AccelerationInstall] Restored {component.ComponentId} from bundled payload.",
            LogSeverity.Info,
            LogCategory.Engine,
            "AccelerationComponentInstallService",
            result: "restored_from_bundle",
            properties: new Dictionary<string, object?>
            {
                ["componentId"] = component.ComponentId,
                ["capabilityId"] = component.CapabilityId,
                ["installDirectory"] = installDir
            });

        return result;
    }

    /// <summary>
    /// Overwrites component-install.json in the install directory. Display name, vendor and license
    /// are written for readers of the file, but only id, capability, version, timestamp and file
    /// list are read back by InstallManifest.
    /// </summary>
    private async Task WriteInstallManifestAsync(
        AccelerationComponentCatalogEntry component,
        AccelerationComponentInstallResult result,
        CancellationToken ct)
    {
        var manifestPath = Path.Combine(result.InstallDirectory, "component-install.json");
        var manifest = new
        {
            ComponentId = component.ComponentId,
            CapabilityId = component.CapabilityId,
            DisplayName = component.DisplayName,
            Vendor = component.Vendor,
            Version = component.Version,
            LicenseName = component.LicenseName,
            LicenseUri = component.LicenseUri?.ToString(),
            result.InstalledAt,
            result.InstalledFiles
        };

        await using var stream = new FileStream(
            manifestPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            useAsync: true);

        await JsonSerializer.SerializeAsync(stream, manifest, JsonOpts, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws, rather than returning a path, when DestinationSubdirectory is absolute or resolves
    /// outside InstallRoot.
    /// </summary>
    private string GetInstallDirectory(AccelerationComponentCatalogEntry component) =>
        ResolveInstallPath(InstallRoot, component.DestinationSubdirectory);

    /// <summary>
    /// All stops at the first missing or mismatched file, and the manifest is checked only when
    /// every file passes. The manifest must match id, capability and version case-insensitively and
    /// list the same full paths. For example, two expected files against a manifest listing three
    /// fails on the count.
    /// </summary>
    private InstallAssessment AssessInstalledComponent(AccelerationComponentCatalogEntry component)
    {
        var installDir = GetInstallDirectory(component);
        var filesValid = component.Files.All(file =>
        {
            var path = ResolveInstallPath(installDir, file.RelativeInstallPath);
            return File.Exists(path) &&
                new FileInfo(path).Length == file.SizeBytes &&
                VerifySha256(path, file.Sha256);
        });

        if (!filesValid)
        {
            return new InstallAssessment(false, false, null);
        }

        var manifest = TryReadInstallManifest(installDir);
        if (manifest is null)
        {
            return new InstallAssessment(true, false, null);
        }

        var expectedFiles = GetExpectedInstalledFiles(component, installDir);
        // A null file list counts as empty, which passes only for a component that declares no
        // files.
        var manifestFiles = manifest.InstalledFiles ?? Array.Empty<string>();
        var manifestValid =
            string.Equals(manifest.ComponentId, component.ComponentId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(manifest.CapabilityId, component.CapabilityId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(manifest.Version, component.Version, StringComparison.OrdinalIgnoreCase) &&
            expectedFiles.Count == manifestFiles.Count &&
            expectedFiles.All(expected => manifestFiles.Any(actual =>
                string.Equals(Path.GetFullPath(actual), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)));

        // The timestamp is returned even when the manifest fails validation, and RepairAsync
        // reuses it for the rewritten manifest.
        return new InstallAssessment(true, manifestValid, manifest.InstalledAt);
    }

    /// <summary>
    /// Any read or JSON failure returns null, which callers treat the same as a missing manifest.
    /// </summary>
    private static InstallManifest? TryReadInstallManifest(string installDir)
    {
        var path = Path.Combine(installDir, "component-install.json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<InstallManifest>(stream);
        }
        catch
        {
            return null;
        }
    }

    private static IReadOnlyList<string> GetExpectedInstalledFiles(
        AccelerationComponentCatalogEntry component,
        string installDir) =>
        component.Files
            .Select(file => ResolveInstallPath(installDir, file.RelativeInstallPath))
            .ToList();

    /// <summary>
    /// Wraps any delete or create failure in one IOException with the original as inner exception.
    /// </summary>
    private static void CleanupPartialInstall(string installDir)
    {
        try
        {
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, recursive: true);
            }

            Directory.CreateDirectory(installDir);
        }
        catch (Exception ex)
        {
            throw new IOException("Failed to clean corrupt acceleration component files.", ex);
        }
    }

    /// <summary>
    /// FilesValid false always comes with ManifestValid false and a null timestamp.
    /// </summary>
    private sealed record InstallAssessment(
        bool FilesValid,
        bool ManifestValid,
        DateTimeOffset? InstalledAt);

    /// <summary>
    /// Holds only the subset of the written manifest that assessment compares.
    /// </summary>
    private sealed record InstallManifest
    {
        public string? ComponentId { get; init; }
        public string? CapabilityId { get; init; }
        public string? Version { get; init; }
        public DateTimeOffset? InstalledAt { get; init; }
        public IReadOnlyList<string>? InstalledFiles { get; init; }
    }

    /// <summary>
    /// URI fields are fixed at creation; the HTTP fields are set during the download and stay null
    /// or zero when no response arrives, for example after a DNS failure.
    /// </summary>
    private sealed class AccelerationComponentDownloadDiagnostics
    {
        public string Scheme { get; private init; } = "";
        public string Host { get; private init; } = "";
        public string Path { get; private init; } = "";
        public bool IsLorsabexControlledHost { get; private init; }
        public long ExpectedSizeBytes { get; private init; }
        public int? HttpStatusCode { get; set; }
        public string? HttpReasonPhrase { get; set; }
        public long? ResponseContentLengthBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public string? AcceptRanges { get; set; }

        /// <summary>
        /// Splits DownloadUri into scheme, host and path and records the expected size, ready for
        /// logging before any request is made.
        /// </summary>
        public static AccelerationComponentDownloadDiagnostics From(AccelerationComponentCatalogEntry component)
        {
            var uri = component.DownloadUri;
            return new AccelerationComponentDownloadDiagnostics
            {
                Scheme = uri.Scheme,
                Host = uri.Host,
                Path = uri.AbsolutePath,
                IsLorsabexControlledHost = IsLorsabexHost(uri.Host),
                ExpectedSizeBytes = component.SizeBytes
            };
        }

        /// <summary>
        /// Case-insensitive host comparison; the suffix test includes the leading dot, so a host
        /// that only ends with the same letters without a dot does not match.
        /// </summary>
        private static bool IsLorsabexHost(string host) =>
            host.Equals("updates.lorsabex.example", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("models.lorsabex.example", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".lorsabex.example", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Runs before any network or disk work, so a bad catalog entry fails fast with
    /// InvalidOperationException. The length test of 64 equals the hex length of a 32-byte SHA-256
    /// digest.
    /// </summary>
    private static void ValidateDownloadPolicy(AccelerationComponentCatalogEntry component)
    {
        if (component.DownloadUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Acceleration components must be downloaded over HTTPS.");
        }

        if (string.IsNullOrWhiteSpace(component.Sha256) || component.Sha256.Length != 64)
        {
            throw new InvalidOperationException("Acceleration components must declare a SHA-256 hash.");
        }

        foreach (var file in component.Files)
        {
            if (string.IsNullOrWhiteSpace(file.Sha256) || file.Sha256.Length != 64)
            {
                throw new InvalidOperationException("Every installed component file must declare a SHA-256 hash.");
            }

            // Resolved against a fixed root only for the exceptions it throws; the result is
            // discarded. This rejects absolute paths and paths that climb out with "..".
            ResolveInstallPath(@"C:\LorsabexComponentPolicyRoot", file.RelativeInstallPath);
        }
    }

    /// <summary>
    /// Example: root C:\r with "a\..\..\x" resolves to C:\x, which does not start with "C:\r\", so
    /// it throws. Appending the separator stops C:\r2\x from passing as inside C:\r. A result equal
    /// to the root itself is allowed.
    /// </summary>
    private static string ResolveInstallPath(string root, string relativePath)
    {
        if (Path.IsPathFullyQualified(relativePath))
        {
            throw new InvalidOperationException("Component file paths must be relative.");
        }

        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (!fullPath.StartsWith(
                fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Component file path escapes the install directory.");
        }

        return fullPath;
    }

    /// <summary>
    /// Turns backslashes into forward slashes and strips leading slashes so archive names and
    /// catalog paths compare alike.
    /// </summary>
    private static string NormalizeArchivePath(string path) =>
        path.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so the case-insensitive comparison accepts catalog
    /// hashes in either case; the whole file is read to compute the digest.
    /// </summary>
    private static bool VerifySha256(string filePath, string expectedSha256)
    {
        using var stream = File.OpenRead(filePath);
        var hash = System.Security.Cryptography.SHA256.HashData(stream);
        return string.Equals(
            Convert.ToHexString(hash),
            expectedSha256,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Best-effort removal used from finally; errors are ignored so cleanup never masks the install
    /// outcome.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Best-effort recursive removal of the staging folder, with the same ignore-all-errors rule as
    /// TryDeleteFile.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }
}
