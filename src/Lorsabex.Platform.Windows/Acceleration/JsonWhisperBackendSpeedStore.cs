using System.IO;
using System.Text.Json;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Persists <see cref="WhisperBackendSpeedResult"/> entries as JSON under
/// the user-profile validation cache directory.
///
/// Each file is named <c>whisper_speed_{modelId}_{storagePartition}.json</c>.
/// A cached result is only returned when its cache key matches the current key.
/// </summary>
public sealed class JsonWhisperBackendSpeedStore : IWhisperBackendSpeedStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false
    };

    private readonly string _cacheDirectory;

    public JsonWhisperBackendSpeedStore(string? cacheDirectory = null)
    {
        _cacheDirectory = cacheDirectory
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lorsabex",
                "ValidationCache");
    }

    public async Task<WhisperBackendSpeedResult?> GetCachedResultAsync(
        string modelId,
        ValidationCacheKey currentKey,
        CancellationToken ct = default)
    {
        // The storage partition is part of the file name, so results for different partitions
        // never overwrite each other; the full key is still compared after reading.
        string path = CachePath(modelId, currentKey);
        if (!File.Exists(path))
            return null;

        try
        {
            // FileShare.Read admits other readers, but an open writer holding FileShare.None makes
            // this open throw, which the catch below turns into a miss.
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 4096, useAsync: true);
            var result = await JsonSerializer
                .DeserializeAsync<WhisperBackendSpeedResult>(stream, JsonOpts, ct)
                .ConfigureAwait(false);

            // Key mismatch means the environment changed since this was measured.
            return result is not null && result.CacheKey == currentKey ? result : null;
        }
        catch
        {
            // Corrupt cache file — treat as a miss.
            return null;
        }
    }

    public async Task SaveAsync(WhisperBackendSpeedResult result, CancellationToken ct = default)
    {
        try
        {
            // Save failures are logged and never thrown, so a failed write only costs a later
            // re-measurement.
            Directory.CreateDirectory(_cacheDirectory);
            // FileMode.Create truncates any existing file for this model and partition, so the
            // newest result replaces the old one.
            await using var stream = new FileStream(
                CachePath(result.ModelId, result.CacheKey),
                FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 4096, useAsync: true);
            await JsonSerializer
                .SerializeAsync(stream, result, JsonOpts, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog.Log(
                $"[WhisperSpeedStore] Failed to persist speed result for '{result.ModelId}': {ex.Message}",
                LogSeverity.Warning);
        }
    }

    private string CachePath(string modelId, ValidationCacheKey key)
    {
        // Sanitise the model ID for use as a filename component.
        string safeModel = modelId
            .Replace(Path.DirectorySeparatorChar, '_')
            .Replace(Path.AltDirectorySeparatorChar, '_')
            .Replace(':', '_');
        return Path.Combine(_cacheDirectory, $"whisper_speed_{safeModel}_{key.GetStoragePartition()}.json");
    }
}
