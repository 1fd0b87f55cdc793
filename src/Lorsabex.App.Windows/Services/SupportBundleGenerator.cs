/*
 * Packages diagnostics into a zip support bundle: in-memory log entries and incidents, an optional
 * model description, optional acceleration diagnostics JSON, a user note, crash files, and log
 * files copied from disk. CreateDetailedAsync writes each generated file into a fresh temp staging
 * folder and copies the existing files alongside them. It records every relative path it adds,
 * zips the folder into the output directory, and then deletes the staging folder whether or not
 * the build succeeded. CreatePreview lists the files a bundle would contain without writing
 * anything, using the same note normalization, five-artifact cap and events*.jsonl scan.
 * CreateAsync only forwards to CreateDetailedAsync and returns the zip path.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.App.Windows.Services;

public sealed class SupportBundleGenerator
{
    /// <summary>
    /// Web defaults give camelCase property names. The same indented options are used for the
    /// manifest, incidents, each recent event and the re-serialized acceleration diagnostics.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// CreateDetailedAsync has already finished its work when it returns, so this await only
    /// unwraps the result and drops the bundle id and file list.
    /// </summary>
    public async Task<string> CreateAsync(
        string outputDirectory,
        string textLogPath,
        string errorLogPath,
        IEnumerable<LogEntry> recentLogs,
        IEnumerable<IncidentRecord> recentIncidents,
        ModelMetadata? activeModel = null,
        string? accelerationDiagnosticsJson = null,
        string? userNote = null,
        IEnumerable<CrashArtifact>? crashArtifacts = null)
    {
        var result = await CreateDetailedAsync(
            outputDirectory,
            textLogPath,
            errorLogPath,
            recentLogs,
            recentIncidents,
            activeModel,
            accelerationDiagnosticsJson,
            userNote,
            crashArtifacts);

        return result.BundlePath;
    }

    /// <summary>
    /// The method is not async, so all file and zip work runs on the caller's thread. The
    /// ArgumentException and any rethrown failure are thrown directly from the call rather than
    /// stored in the returned task.
    /// </summary>
    public Task<SupportBundleCreationResult> CreateDetailedAsync(
        string outputDirectory,
        string textLogPath,
        string errorLogPath,
        IEnumerable<LogEntry> recentLogs,
        IEnumerable<IncidentRecord> recentIncidents,
        ModelMetadata? activeModel = null,
        string? accelerationDiagnosticsJson = null,
        string? userNote = null,
        IEnumerable<CrashArtifact>? crashArtifacts = null)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException("Support bundle output directory is required.", nameof(outputDirectory));
        }

        // Creating the output directory first lets ZipFile write the archive without a
        // missing-folder error.
        Directory.CreateDirectory(outputDirectory);

        var supportBundleId = Guid.NewGuid().ToString("N");
        var createdAtUtc = DateTimeOffset.UtcNow;
        // The name joins the UTC time to the second with the first 8 of the 32 hex digits of the
        // hyphen-free GUID. Two bundles made in the same second therefore still get different
        // names unless those 8 digits match.
        var bundleBaseName = $"Lorsabex_Support_Bundle_{createdAtUtc:yyyyMMdd_HHmmss}_{supportBundleId[..8]}";
        // Staging lives under the temp path with the same base name, so any leftover folder of
        // that name is wiped first and the build starts empty.
        var stagingDirectory = Path.Combine(Path.GetTempPath(), bundleBaseName);
        var zipPath = Path.Combine(outputDirectory, $"{bundleBaseName}.zip");

        if (Directory.Exists(stagingDirectory))
        {
            Directory.Delete(stagingDirectory, recursive: true);
        }

        Directory.CreateDirectory(stagingDirectory);

        try
        {
            // Materializing once means the counts in the manifest and summary match the entries
            // actually written, and callers' sequences are enumerated only once.
            var resolvedLogs = recentLogs.ToList();
            var resolvedIncidents = recentIncidents.ToList();
            var includedFiles = new List<string>();
            var normalizedUserNote = NormalizeUserNote(userNote);
            // Only the first five artifacts are used. The manifest counts these five even if some
            // of their files are later missing and skipped by CopyIfExists.
            var resolvedCrashArtifacts = crashArtifacts is null
                ? Array.Empty<CrashArtifact>()
                : crashArtifacts.Take(5).ToArray();

            // includedFiles collects paths in the order they are written; it is sorted only when
            // included-files.txt is produced and when the result is returned.
            WriteFile(stagingDirectory, includedFiles, "manifest.json", BuildManifest(
                supportBundleId,
                createdAtUtc,
                resolvedLogs,
                resolvedIncidents,
                activeModel,
                !string.IsNullOrWhiteSpace(accelerationDiagnosticsJson),
                normalizedUserNote is not null,
                resolvedCrashArtifacts.Length));
            WriteFile(stagingDirectory, includedFiles, "support-summary.txt", BuildSummary(createdAtUtc, resolvedLogs, resolvedIncidents, activeModel));
            WriteFile(stagingDirectory, includedFiles, "recent-events.jsonl", BuildRecentEventsJsonl(resolvedLogs));
            WriteFile(stagingDirectory, includedFiles, "recent-incidents.json", JsonSerializer.Serialize(resolvedIncidents, JsonOptions));
            if (normalizedUserNote is not null)
            {
                WriteFile(stagingDirectory, includedFiles, "user-note.txt", normalizedUserNote);
            }
            // This uses the same whitespace test as the manifest flag above. NormalizeJson throws
            // on malformed JSON or a failed validation, which aborts the whole bundle through the
            // catch block.
            if (!string.IsNullOrWhiteSpace(accelerationDiagnosticsJson))
            {
                WriteFile(
                    stagingDirectory,
                    includedFiles,
                    "acceleration-diagnostics.json",
                    NormalizeJson(accelerationDiagnosticsJson));
            }
            foreach (var crashArtifact in resolvedCrashArtifacts)
            {
                // Each artifact is placed under crash-artifacts by file name only, dropping its
                // original folder; missing files add nothing.
                CopyIfExists(
                    crashArtifact.FilePath,
                    stagingDirectory,
                    includedFiles,
                    Path.Combine("crash-artifacts", Path.GetFileName(crashArtifact.FilePath)));
            }

            CopyIfExists(textLogPath, stagingDirectory, includedFiles, "debug.log");
            CopyIfExists(errorLogPath, stagingDirectory, includedFiles, "errors.log");
            // Structured event logs are looked for in the folder that holds the text log. A path
            // with no directory part yields null, and the copy is skipped.
            CopyStructuredDiagnosticLogs(Path.GetDirectoryName(textLogPath), stagingDirectory, includedFiles);
            // The listing is built before this call adds its own name, so the text file names
            // every other bundle file but not itself.
            WriteFile(
                stagingDirectory,
                includedFiles,
                "included-files.txt",
                string.Join(Environment.NewLine, includedFiles.OrderBy(file => file, StringComparer.OrdinalIgnoreCase)));

            // ZipFile.CreateFromDirectory throws if the destination already exists, so an existing
            // zip of the same name is removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // With includeBaseDirectory false, the staged files sit at the archive root instead of
            // under a folder named after the staging directory.
            ZipFile.CreateFromDirectory(stagingDirectory, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            DebugLog.LogDiagnostic(
                "support_bundle_created",
                $"[SupportBundleGenerator] Support bundle created: {Path.GetFileName(zipPath)}",
                LogSeverity.Info,
                LogCategory.System,
                component: nameof(SupportBundleGenerator),
                result: "created",
                properties: new Dictionary<string, object?>
                {
                    ["supportBundleId"] = supportBundleId,
                    ["supportBundlePath"] = zipPath,
                    ["includedFileCount"] = includedFiles.Count
                });
            // The returned list is sorted like included-files.txt but also contains
            // included-files.txt itself. It therefore has one more entry than the text file lists,
            // matching includedFileCount in the log above.
            return Task.FromResult(new SupportBundleCreationResult(
                zipPath,
                supportBundleId,
                includedFiles.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray()));
        }
        catch (Exception ex)
        {
            // The failure is logged with only the exception type and message before the original
            // exception is rethrown unchanged.
            DebugLog.LogDiagnostic(
                "support_bundle_create_failed",
                $"[SupportBundleGenerator] Failed to create support bundle: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Error,
                LogCategory.System,
                component: nameof(SupportBundleGenerator),
                result: "failed",
                errorCode: "DIAG-BUNDLE-001",
                properties: new Dictionary<string, object?>
                {
                    ["supportBundleId"] = supportBundleId,
                    ["exceptionType"] = ex.GetType().Name
                });
            throw;
        }
        finally
        {
            // Cleanup runs on success and failure alike. Errors while deleting are swallowed so
            // they cannot replace the returned path or the exception already in flight.
            if (Directory.Exists(stagingDirectory))
            {
                try
                {
                    Directory.Delete(stagingDirectory, recursive: true);
                }
                catch
                {
                    // Best effort cleanup only.
                }
            }
        }
    }

    /// <summary>
    /// The preview writes nothing. The acceleration flag comes from the caller rather than from
    /// inspecting JSON content, and disk files are only checked for existence, so the list can
    /// differ from a real bundle if files change in between.
    /// </summary>
    public static SupportBundlePreview CreatePreview(
        string textLogPath,
        string errorLogPath,
        IReadOnlyCollection<LogEntry> recentLogs,
        IReadOnlyCollection<IncidentRecord> recentIncidents,
        bool includesAccelerationDiagnostics,
        string? userNote = null,
        IReadOnlyCollection<CrashArtifact>? crashArtifacts = null)
    {
        var includedFiles = new List<string>
        {
            "manifest.json",
            "support-summary.txt",
            "recent-events.jsonl",
            "recent-incidents.json"
        };

        if (includesAccelerationDiagnostics)
        {
            includedFiles.Add("acceleration-diagnostics.json");
        }

        if (NormalizeUserNote(userNote) is not null)
        {
            includedFiles.Add("user-note.txt");
        }

        if (File.Exists(textLogPath))
        {
            includedFiles.Add("debug.log");
        }

        if (File.Exists(errorLogPath))
        {
            includedFiles.Add("errors.log");
        }

        // Structured logs are found with the same directory rule CreateDetailedAsync uses, which
        // is the folder of the text log path.
        includedFiles.AddRange(GetStructuredDiagnosticLogFiles(Path.GetDirectoryName(textLogPath)));
        // Unlike the bundle's own listing file, the preview includes included-files.txt in its
        // list, as the creation result does.
        includedFiles.Add("included-files.txt");

        if (crashArtifacts is not null)
        {
            // Artifacts are capped at five before the existence filter, mirroring the order used
            // during creation.
            includedFiles.AddRange(crashArtifacts.Take(5)
                .Where(artifact => File.Exists(artifact.FilePath))
                .Select(artifact => Path.Combine("crash-artifacts", Path.GetFileName(artifact.FilePath))));
        }

        return new SupportBundlePreview(
            includedFiles.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray(),
            recentLogs.Count,
            recentIncidents.Count,
            includesAccelerationDiagnostics,
            NormalizeUserNote(userNote) is not null);
    }

    /// <summary>
    /// The manifest is serialized as an anonymous object, so its property names come from the
    /// member names under the camelCase policy.
    /// </summary>
    private static string BuildManifest(
        string bundleId,
        DateTimeOffset createdAtUtc,
        IReadOnlyCollection<LogEntry> recentLogs,
        IReadOnlyCollection<IncidentRecord> recentIncidents,
        ModelMetadata? activeModel,
        bool includesAccelerationDiagnostics,
        bool includesUserNote,
        int crashArtifactCount)
    {
        var manifest = new
        {
            schemaVersion = "1.0",
            supportBundleId = bundleId,
            createdAtUtc,
            toolVersion = typeof(SupportBundleGenerator).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
            releaseChannel = Environment.GetEnvironmentVariable("LORSABEX_RELEASE_CHANNEL") ?? "unknown",
            osVersion = Environment.OSVersion.VersionString,
            osBuild = Environment.OSVersion.Version.Build >= 0
                ? Environment.OSVersion.Version.Build.ToString()
                : "unknown",
            includes = new
            {
                audioFiles = false,
                transcriptText = false,
                debugLog = false,
                errorLog = true,
                accelerationDiagnostics = includesAccelerationDiagnostics,
                userNote = includesUserNote
            },
            counts = new
            {
                recentEvents = recentLogs.Count,
                recentIncidents = recentIncidents.Count,
                crashArtifacts = crashArtifactCount
            },
            activeModel = activeModel is null
                ? null
                : new
                {
                    recognitionProfileId = ModelTaxonomy.GetRecognitionProfileId(activeModel),
                    technicalModelId = ModelTaxonomy.GetTechnicalModelId(activeModel),
                    legalModelName = ModelTaxonomy.GetLegalModelName(activeModel),
                    catalogProfileId = activeModel.Id,
                    activeModel.EngineId,
                    activeModel.TechnicalProvider,
                    activeModel.Version,
                    activeModel.DisplayName,
                    activeModel.ModelFamilyId,
                    activeModel.ModelFamilyName,
                    activeModel.VariantDisplayName,
                    activeModel.LanguageSupportTag,
                    downloadHost = TryGetHost(activeModel.File.Url),
                    sha256 = activeModel.File.Sha256 ?? activeModel.Sha256,
                    approximateSizeBytes = activeModel.SizeBytes
                }
        };

        return JsonSerializer.Serialize(manifest, JsonOptions);
    }

    /// <summary>
    /// The note is trimmed, and null, empty or all-whitespace input returns null, which also
    /// decides whether user-note.txt exists. Longer text is cut to 2000 characters: a
    /// 2500-character note keeps its first 2000.
    /// </summary>
    internal static string? NormalizeUserNote(string? userNote)
    {
        var normalized = userNote?.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }

        return normalized.Length <= 2000 ? normalized : normalized[..2000];
    }

    /// <summary>
    /// The summary is plain text with fixed privacy lines, counts, optional model details and up to
    /// ten recent model download events.
    /// </summary>
    private static string BuildSummary(
        DateTimeOffset createdAtUtc,
        IReadOnlyCollection<LogEntry> recentLogs,
        IReadOnlyCollection<IncidentRecord> recentIncidents,
        ModelMetadata? activeModel)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Lorsabex Support Bundle");
        sb.AppendLine($"Created UTC: {createdAtUtc:yyyy-MM-dd HH:mm:ss.fff 'UTC'}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine($"64Bit OS: {Environment.Is64BitOperatingSystem}");
        sb.AppendLine();
        sb.AppendLine("Privacy:");
        sb.AppendLine("- Audio files are not included.");
        sb.AppendLine("- Transcript text is not included.");
        sb.AppendLine("- Raw telemetry payloads are not included.");
        sb.AppendLine();
        sb.AppendLine("Counts:");
        sb.AppendLine($"- Recent diagnostic events: {recentLogs.Count}");
        sb.AppendLine($"- Recent incidents: {recentIncidents.Count}");

        if (activeModel is not null)
        {
            sb.AppendLine();
            sb.AppendLine("Active model:");
            sb.AppendLine($"- Recognition profile ID: {ModelTaxonomy.GetRecognitionProfileId(activeModel)}");
            sb.AppendLine($"- Technical model ID: {ModelTaxonomy.GetTechnicalModelId(activeModel)}");
            sb.AppendLine($"- Legal model name: {ModelTaxonomy.GetLegalModelName(activeModel)}");
            sb.AppendLine($"- Model family: {activeModel.ModelFamilyName}");
            sb.AppendLine($"- Variant: {activeModel.VariantDisplayName}");
            sb.AppendLine($"- Language support: {activeModel.LanguageSupportTag}");
            sb.AppendLine($"- Engine ID: {activeModel.EngineId}");
            sb.AppendLine($"- Version: {activeModel.Version}");
            sb.AppendLine($"- Download host: {TryGetHost(activeModel.File.Url) ?? "-"}");
            sb.AppendLine($"- SHA-256: {activeModel.File.Sha256 ?? activeModel.Sha256 ?? "-"}");
        }

        // This keeps events whose name starts with model_download_ (case-sensitive), puts them
        // newest first, and keeps at most ten.
        var recentDownloadEvents = recentLogs
            .Select(log => log.DiagnosticEvent)
            .Where(diagnosticEvent => diagnosticEvent.EventName.StartsWith("model_download_", StringComparison.Ordinal))
            .OrderByDescending(diagnosticEvent => diagnosticEvent.UtcTimestamp)
            .Take(10)
            .ToList();

        sb.AppendLine();
        sb.AppendLine("Recent model download events:");
        if (recentDownloadEvents.Count == 0)
        {
            sb.AppendLine("- None");
        }
        else
        {
            foreach (var diagnosticEvent in recentDownloadEvents)
            {
                sb.AppendLine($"- {diagnosticEvent.UtcTimestamp:yyyy-MM-dd HH:mm:ss.fff 'UTC'} {diagnosticEvent.EventName} result={diagnosticEvent.Result} model={GetProperty(diagnosticEvent, "modelId")} host={GetProperty(diagnosticEvent, "downloadHost")} category={GetProperty(diagnosticEvent, "failureCategory")}");
            }
        }

        // TrimEnd removes the trailing line break added by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// One serialized event is appended per entry, each followed by a newline. Because the options
    /// are indented, each event spans several lines.
    /// </summary>
    private static string BuildRecentEventsJsonl(IEnumerable<LogEntry> recentLogs)
    {
        var sb = new StringBuilder();
        foreach (var log in recentLogs)
        {
            sb.AppendLine(JsonSerializer.Serialize(log.DiagnosticEvent, JsonOptions));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Parsing throws JsonException on malformed input. The validator runs on the parsed root
    /// before the JSON is re-serialized with the shared indented options.
    /// </summary>
    private static string NormalizeJson(string json)
    {
        using var document = JsonDocument.Parse(json);
        AccelerationDiagnosticsExportValidator.Validate(document.RootElement);
        return JsonSerializer.Serialize(document.RootElement, JsonOptions);
    }

    /// <summary>
    /// Encoding.UTF8 writes a byte-order mark. The parent folder is not created here, so only
    /// root-level names work with this helper.
    /// </summary>
    private static void WriteFile(string stagingDirectory, ICollection<string> includedFiles, string relativePath, string content)
    {
        var destinationPath = Path.Combine(stagingDirectory, relativePath);
        File.WriteAllText(destinationPath, content, Encoding.UTF8);
        includedFiles.Add(relativePath);
    }

    /// <summary>
    /// Creating the parent folder lets nested paths such as crash-artifacts entries be copied.
    /// overwrite replaces an earlier copy with the same relative path.
    /// </summary>
    private static void CopyIfExists(string sourcePath, string stagingDirectory, ICollection<string> includedFiles, string relativePath)
    {
        if (!File.Exists(sourcePath))
        {
            return;
        }

        var destinationPath = Path.Combine(stagingDirectory, relativePath);
        var destinationDirectory = Path.GetDirectoryName(destinationPath)!;
        Directory.CreateDirectory(destinationDirectory);
        File.Copy(sourcePath, destinationPath, overwrite: true);
        includedFiles.Add(relativePath);
    }

    private static void CopyStructuredDiagnosticLogs(string? diagnosticsDirectory, string stagingDirectory, ICollection<string> includedFiles)
    {
        if (string.IsNullOrWhiteSpace(diagnosticsDirectory))
        {
            return;
        }

        foreach (var fileName in GetStructuredDiagnosticLogFiles(diagnosticsDirectory))
        {
            CopyIfExists(Path.Combine(diagnosticsDirectory, fileName), stagingDirectory, includedFiles, fileName);
        }
    }

    /// <summary>
    /// The scan is top-level only and matches events*.jsonl. Names are sorted case-insensitively so
    /// the bundle and the preview agree on order. A missing or blank directory gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> GetStructuredDiagnosticLogFiles(string? diagnosticsDirectory)
    {
        if (string.IsNullOrWhiteSpace(diagnosticsDirectory) || !Directory.Exists(diagnosticsDirectory))
        {
            return Array.Empty<string>();
        }

        return Directory.EnumerateFiles(diagnosticsDirectory, "events*.jsonl", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
            .Cast<string>()
            .OrderBy(fileName => fileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string? TryGetHost(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.Host
            : null;
    }

    /// <summary>
    /// A missing property map, a missing key or a null value all produce "-", so summary lines
    /// always have a placeholder.
    /// </summary>
    private static string GetProperty(DiagnosticEvent diagnosticEvent, string propertyName)
    {
        return diagnosticEvent.Properties?.TryGetValue(propertyName, out var value) == true && value is not null
            ? value.ToString() ?? "-"
            : "-";
    }

    /// <summary>
    /// Counts and flags describe the inputs given to CreatePreview. The file list is sorted
    /// case-insensitively.
    /// </summary>
    public sealed record SupportBundlePreview(
        IReadOnlyList<string> IncludedFiles,
        int RecentEventCount,
        int RecentIncidentCount,
        bool IncludesAccelerationDiagnostics,
        bool IncludesUserNote);

    /// <summary>
    /// SupportBundleId is the full 32-digit hex GUID; only its first 8 digits appear in the zip
    /// file name.
    /// </summary>
    public sealed record SupportBundleCreationResult(
        string BundlePath,
        string SupportBundleId,
        IReadOnlyList<string> IncludedFiles);
}
