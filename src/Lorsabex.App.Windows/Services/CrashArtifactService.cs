/*
 * Writes small JSON crash records to the roaming application-data folder or a supplied directory,
 * and lets callers list them, mark them reviewed, or delete them. Write serializes metadata to a
 * temporary file and moves it into place. It then prunes older records and reads the new one back
 * through the same parser that Discover uses. Review state lives in separate ".reviewed-" marker
 * files named by artifact ID, so discarding or pruning a record also deletes its marker. Files
 * that fail to parse or carry a schema version other than 1 are silently skipped when listing.
 */
using System.Text.Json;

namespace Lorsabex.App.Windows.Services;

public sealed class CrashArtifactService
{
    private readonly string _directory;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    /// <summary>
    /// Prune applies this cap by file-system creation time, while Discover applies it by the
    /// recorded CreatedAtUtc, so the two orderings can disagree.
    /// </summary>
    private const int MaximumRetainedArtifacts = 5;

    public CrashArtifactService(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lorsabex", "diagnostics", "crashes");
    }

    public CrashArtifact Write(Exception exception, string source)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Directory.CreateDirectory(_directory);
        var artifactId = Guid.NewGuid().ToString("N");
        var createdAt = DateTimeOffset.UtcNow;
        // The timestamp has one-second resolution, so two crashes in the same second are told
        // apart by the first eight hex digits of the GUID.
        var filePath = Path.Combine(_directory,
            $"crash-{createdAt:yyyyMMdd-HHmmss}-{artifactId[..8]}.json");
        var temporaryPath = filePath + ".tmp";
        var artifact = new
        {
            schemaVersion = 1,
            artifactId,
            createdAtUtc = createdAt,
            exceptionType = exception.GetType().FullName
                ?? exception.GetType().Name,
            hResult = exception.HResult,
            source = NormalizeSource(source),
            appVersion = typeof(CrashArtifactService).Assembly.GetName().Version?
                .ToString(3) ?? "0.0.0",
            includes = new
            {
                fullDump = false,
                actionHistory = false,
                credentials = false,
                mediaMetadata = false
            }
        };
        // The JSON goes to a ".tmp" name first, so the final crash file appears only once its
        // content is complete.
        File.WriteAllText(temporaryPath,
            JsonSerializer.Serialize(artifact, JsonOptions));
        File.Move(temporaryPath, filePath, true);
        // Prune runs before the read-back. The file just written has the newest creation time, so
        // it normally falls inside the retained five.
        Prune();
        // Read throws InvalidDataException if the record just written cannot be parsed back.
        return Read(filePath);
    }

    /// <summary>
    /// Records a metadata-only artifact when the unhandled object is not a CLR exception
    /// (native/SEH failure); no memory dump is taken, matching <c>includes.fullDump = false</c>.
    /// </summary>
    public CrashArtifact WriteMinidumpBestEffort() =>
        Write(new System.Runtime.InteropServices.ExternalException("Unhandled non-CLR exception object."), "appdomain-unhandled");

    public IReadOnlyList<CrashArtifact> Discover()
    {
        // A directory that does not exist yet means no crashes have been recorded, so an empty
        // list is returned rather than an exception.
        if (!Directory.Exists(_directory))
        {
            return Array.Empty<CrashArtifact>();
        }
        return Directory.EnumerateFiles(_directory, "crash-*.json",
                SearchOption.TopDirectoryOnly)
            .Select(TryRead)
            .Where(artifact => artifact is not null)
            .Cast<CrashArtifact>()
            .OrderByDescending(artifact => artifact.CreatedAtUtc)
            .Take(MaximumRetainedArtifacts)
            .ToArray();
    }

    public IReadOnlyList<CrashArtifact> DiscoverUnreviewed()
    {
        // A record counts as unreviewed purely because its marker file is absent. The marker's
        // content is never read.
        return Discover()
            .Where(artifact =>
                !File.Exists(GetReviewedMarkerPath(artifact.ArtifactId)))
            .ToArray();
    }

    public void MarkReviewed(IEnumerable<CrashArtifact> artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        Directory.CreateDirectory(_directory);
        foreach (var artifact in artifacts)
        {
            // An ID that is not a 32-digit "N" GUID throws inside GetReviewedMarkerPath. Markers
            // already written for earlier items in the sequence stay in place.
            File.WriteAllText(GetReviewedMarkerPath(artifact.ArtifactId),
                artifact.CreatedAtUtc.ToString("O"));
        }
    }

    public void Discard(IEnumerable<CrashArtifact> artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        var root = Path.GetFullPath(_directory);
        foreach (var artifact in artifacts)
        {
            // Both checks throw instead of skipping. Items earlier in the sequence have already
            // been deleted by the time a bad item is reached.
            if (!Guid.TryParseExact(artifact.ArtifactId, "N", out _))
            {
                throw new InvalidDataException(
                    "Crash artifact ID is invalid.");
            }
            var path = Path.GetFullPath(artifact.FilePath);
            // Comparing the parent directory with the full managed root rejects paths in
            // subfolders or elsewhere. The comparison is case-insensitive.
            if (!string.Equals(Path.GetDirectoryName(path), root,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Crash artifact path is outside the managed crash directory.");
            }
            File.Delete(path);
            File.Delete(GetReviewedMarkerPath(artifact.ArtifactId));
        }
    }

    private CrashArtifact Read(string filePath)
    {
        return TryRead(filePath)
            ?? throw new InvalidDataException(
                "The crash artifact is malformed.");
    }

    /// <summary>
    /// Any failure returns null instead of throwing, including an I/O error, invalid JSON, a
    /// missing property or a wrong value kind.
    /// </summary>
    private static CrashArtifact? TryRead(string filePath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            var root = document.RootElement;
            if (root.GetProperty("schemaVersion").GetInt32() != 1)
            {
                return null;
            }
            return new CrashArtifact(
                root.GetProperty("artifactId").GetString()!,
                root.GetProperty("createdAtUtc").GetDateTimeOffset(),
                root.GetProperty("exceptionType").GetString()!,
                root.GetProperty("hResult").GetInt32(),
                root.GetProperty("source").GetString()!,
                root.GetProperty("appVersion").GetString()!,
                filePath);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Prune()
    {
        // All files after the five newest by creation time are deleted. Each file is parsed first,
        // only to learn its ID so the matching marker can be removed too.
        foreach (var path in Directory
            .EnumerateFiles(_directory, "crash-*.json")
            .OrderByDescending(File.GetCreationTimeUtc)
            .Skip(MaximumRetainedArtifacts))
        {
            try
            {
                // Failures on one file are swallowed so pruning continues with the rest.
                var artifact = TryRead(path);
                File.Delete(path);
                if (artifact is not null)
                {
                    File.Delete(GetReviewedMarkerPath(artifact.ArtifactId));
                }
            }
            catch
            {
            }
        }
    }

    private string GetReviewedMarkerPath(string artifactId)
    {
        // Requiring the "N" GUID form, which is 32 hex digits, keeps the marker name a plain file
        // name inside the managed directory.
        if (!Guid.TryParseExact(artifactId, "N", out _))
        {
            throw new InvalidDataException("Crash artifact ID is invalid.");
        }
        return Path.Combine(_directory, ".reviewed-" + artifactId);
    }

    private static string NormalizeSource(string source)
    {
        // A blank or whitespace source becomes "unknown". Otherwise the trimmed text is capped at
        // 64 characters, so a 70-character source keeps its first 64.
        return string.IsNullOrWhiteSpace(source)
            ? "unknown"
            : source.Trim()[..Math.Min(source.Trim().Length, 64)];
    }
}
