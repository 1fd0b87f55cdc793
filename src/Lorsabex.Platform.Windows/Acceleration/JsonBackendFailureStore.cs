using System.Text.Json;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Keeps recent backend failures in one JSON file so a failing backend is skipped for a cooldown after restart.
/// </summary>
public sealed class JsonBackendFailureStore : IBackendFailureStore
{
    private const int MaxRecords = 200;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _filePath;

    public JsonBackendFailureStore(string? directory = null)
    {
        directory ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lorsabex",
            "BackendFailures");
        _filePath = Path.Combine(directory, "backend-failures.json");
    }

    public async Task RecordFailureAsync(BackendFailureRecord failure, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var records = await ReadAsync(ct).ConfigureAwait(false);
            records.Add(failure);
            var kept = records.OrderByDescending(record => record.FailedAt).Take(MaxRecords).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(kept, JsonOptions), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<BackendFailureRecord>> GetRecentFailuresAsync(
        string capabilityId, int maxCount, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return (await ReadAsync(ct).ConfigureAwait(false))
                .Where(record => string.Equals(record.CapabilityId, capabilityId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(record => record.FailedAt)
                .Take(Math.Max(0, maxCount))
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> ShouldSkipAsync(string capabilityId, TimeSpan cooldown, int minFailureCount = 1,
        CancellationToken ct = default)
    {
        var since = DateTimeOffset.UtcNow - cooldown;
        var recent = await GetRecentFailuresAsync(capabilityId, MaxRecords, ct).ConfigureAwait(false);
        return recent.Count(record => record.FailedAt >= since) >= Math.Max(1, minFailureCount);
    }

    public async Task ClearAsync(string capabilityId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var records = await ReadAsync(ct).ConfigureAwait(false);
            if (records.RemoveAll(record => string.Equals(record.CapabilityId, capabilityId, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(records, JsonOptions), ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<BackendFailureRecord>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        try
        {
            var json = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<List<BackendFailureRecord>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // A damaged failure log must not block startup; it is rewritten on the next failure.
            return [];
        }
    }
}
