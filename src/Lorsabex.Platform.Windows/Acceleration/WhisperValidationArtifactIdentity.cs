/*
 * Fingerprints native runtime binaries by SHA-256 and later checks whether identical copies are
 * still on disk. CaptureLoadedRuntimeAsync collects the current process's loaded modules whose
 * file names contain "whisper" or "ggml". BuildAsync hashes each of those files and folds the
 * per-file hashes into one aggregate. IsCurrentAsync takes a recorded file list and searches the
 * runtime directories for each name with the same hash.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

internal static class WhisperValidationArtifactIdentity
{
    /// <summary>
    /// Reads the file asynchronously with a 1 MiB buffer while letting other readers open it; the
    /// 32-byte digest becomes 64 lowercase hex characters.
    /// </summary>
    public static async Task<string> ComputeFileSha256Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024 * 1024, FileOptions.Asynchronous);
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static async Task<WhisperRuntimeBinaryIdentity?> CaptureLoadedRuntimeAsync(CancellationToken ct)
    {
        var paths = new List<string>();
        try
        {
            using var process = Process.GetCurrentProcess();
            foreach (ProcessModule module in process.Modules)
            {
                var path = module.FileName;
                var name = Path.GetFileName(path);
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)
                    && (name.Contains("whisper", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("ggml", StringComparison.OrdinalIgnoreCase)))
                    paths.Add(path);
            }
        }
        catch
        {
            // Any failure while reading the module list yields null, the same result as finding no
            // matching modules.
            return null;
        }
        return await BuildAsync(paths, ct).ConfigureAwait(false);
    }

    private static async Task<WhisperRuntimeBinaryIdentity?> BuildAsync(
        IEnumerable<string> paths, CancellationToken ct)
    {
        var files = new List<RuntimeBinaryArtifactIdentity>();
        // Paths that differ only by case are collapsed, and sorting by file name makes the
        // aggregate independent of module load order.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var file = new RuntimeBinaryArtifactIdentity
            {
                FileName = Path.GetFileName(path),
                Sha256 = await ComputeFileSha256Async(path, ct).ConfigureAwait(false)
            };
            files.Add(file);
        }
        // Returning null here means nothing matched, so callers see no identity rather than an
        // empty one.
        if (files.Count == 0) return null;

        // With two files the aggregate input is "a.dll:<hash>\nb.dll:<hash>", UTF-8 encoded, with
        // no trailing newline.
        var lines = files.Select(file => $"{file.FileName}:{file.Sha256}").ToArray();
        var aggregate = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", lines)))).ToLowerInvariant();
        return new WhisperRuntimeBinaryIdentity
        {
            AggregateSha256 = aggregate,
            FileNames = files.Select(file => file.FileName).ToArray(),
            Files = files
        };
    }

    public static async Task<bool> IsCurrentAsync(
        IReadOnlyList<RuntimeBinaryArtifactIdentity> expectedFiles, CancellationToken ct)
    {
        // An empty expected list never counts as current.
        if (expectedFiles.Count == 0) return false;
        var roots = WindowsRuntimeComponentPaths.EnumerateRuntimeDirectories()
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var expected in expectedFiles)
        {
            var matched = false;
            foreach (var root in roots)
            {
                IEnumerable<string> candidates;
                // A root that can't be enumerated is skipped rather than failing the whole check.
                try { candidates = Directory.EnumerateFiles(root, expected.FileName, SearchOption.AllDirectories); }
                catch { continue; }
                foreach (var path in candidates)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var actual = await ComputeFileSha256Async(path, ct).ConfigureAwait(false);
                        // Hashes are compared case-insensitively, so a stored uppercase hash still
                        // matches.
                        if (!string.Equals(actual, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                            continue;
                        matched = true;
                        break;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                if (matched) break;
            }
            // Each expected file must match some copy under some root; one miss returns false.
            if (!matched) return false;
        }
        return true;
    }
}
