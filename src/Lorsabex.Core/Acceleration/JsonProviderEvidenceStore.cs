/*
 * Persists provider validation results, benchmark results and provider-family qualifications as
 * JSON files in one directory. Each value is saved together with its scope, and loads return null
 * unless the stored scope agrees with the requested one. Writes go through a temporary file that
 * is moved over the target, and reads treat a missing or malformed file as no evidence. Reviewed
 * speech-corpus benchmarks live in their own file and are preferred on load.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorsabex.Core.Acceleration;

public sealed class JsonProviderEvidenceStore(string directory)
    : IProviderEvidenceStore, IProviderFamilyQualificationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Rejects a null, empty or whitespace directory at construction, not at first use.
    /// </summary>
    private readonly string _directory = !string.IsNullOrWhiteSpace(directory)
        ? directory
        : throw new ArgumentException("An evidence directory is required.", nameof(directory));
    /// <summary>
    /// File names carry only part of the scope, so the full scope is stored with the value and
    /// rechecked on load.
    /// </summary>
    private sealed record StoredEvidence<T>(ProviderEvidenceScope Scope, T Value);

    public Task SaveValidationAsync(ProviderEvidenceScope scope, ProviderValidationResult result, CancellationToken ct = default) =>
        SaveAsync(PathFor("validation", scope), new StoredEvidence<ProviderValidationResult>(scope, result), ct);

    public Task SaveBenchmarkAsync(ProviderBenchmarkResult result, CancellationToken ct = default)
    {
        var scope = ScopeFor(result);
        // A kind of exactly "reviewed-speech-corpus" goes to
        // provider-reviewed-speech-benchmark-<partition>.json and anything else, null included, to
        // provider-benchmark-<partition>.json, so a plain run never overwrites a reviewed one.
        var evidenceKind = string.Equals(result.CorrectnessEvidenceKind, "reviewed-speech-corpus", StringComparison.Ordinal)
            ? "reviewed-speech-benchmark"
            : "benchmark";
        return SaveAsync(PathFor(evidenceKind, scope), new StoredEvidence<ProviderBenchmarkResult>(scope, result), ct);
    }

    public Task<ProviderValidationResult?> LoadValidationAsync(ProviderEvidenceScope scope, CancellationToken ct = default) =>
        LoadAsync<ProviderValidationResult>(PathFor("validation", scope), scope, ct);

    public async Task<ProviderBenchmarkResult?> LoadBenchmarkAsync(ProviderEvidenceScope scope, CancellationToken ct = default)
    {
        // The reviewed file wins only if it is evidence version 5 and still marked reviewed;
        // otherwise the plain benchmark file for the same scope is returned, which may be null.
        var reviewed = await LoadAsync<ProviderBenchmarkResult>(PathFor("reviewed-speech-benchmark", scope), scope, ct).ConfigureAwait(false);
        if (reviewed?.EvidenceVersion == 5
            && string.Equals(reviewed.CorrectnessEvidenceKind, "reviewed-speech-corpus", StringComparison.Ordinal))
            return reviewed;
        return await LoadAsync<ProviderBenchmarkResult>(PathFor("benchmark", scope), scope, ct).ConfigureAwait(false);
    }

    public Task SaveFamilyQualificationAsync(ProviderFamilyEvidenceScope scope, ProviderFamilyQualification qualification, CancellationToken ct = default)
    {
        // Saving throws on an invalid or mismatched scope, whereas loading the same scope quietly
        // returns null.
        if (!IsValidFamilyScope(scope) || !qualification.Matches(scope))
            throw new ArgumentException("Family qualification and environment scope must match.");
        return SaveAsync(PathForFamily(scope), new StoredFamilyQualification(scope, qualification), ct);
    }

    public async Task<ProviderFamilyQualification?> LoadFamilyQualificationAsync(ProviderFamilyEvidenceScope scope, CancellationToken ct = default)
    {
        if (!IsValidFamilyScope(scope)) return null;
        var evidence = await ReadAsync<StoredFamilyQualification>(PathForFamily(scope), ct).ConfigureAwait(false);
        // The stored scope must equal the requested one under ==, and the stored qualification
        // must still match it; a stored null value is rejected.
        return evidence is not null && evidence.Scope == scope && evidence.Value?.Matches(scope) == true
            ? evidence.Value
            : null;
    }

    public Task InvalidateFamilyQualificationAsync(ProviderFamilyEvidenceScope scope, CancellationToken ct = default)
    {
        // Cancellation is checked once before deleting; an invalid scope deletes nothing.
        ct.ThrowIfCancellationRequested();
        if (IsValidFamilyScope(scope))
            File.Delete(PathForFamily(scope));
        return Task.CompletedTask;
    }

    private async Task SaveAsync<T>(string path, T evidence, CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew never reuses an existing file, and write-through asks for the bytes to
            // reach disk before the move.
            var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 16_384, FileOptions.WriteThrough | FileOptions.Asynchronous);
            await using (stream.ConfigureAwait(false))
            {
                await JsonSerializer.SerializeAsync(stream, evidence, JsonOptions, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            // The move runs only after the stream is disposed; any failure before it leaves the
            // previous evidence file untouched.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone; after a failure this removes the
            // partial file.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static async Task<T?> LoadAsync<T>(string path, ProviderEvidenceScope expected, CancellationToken ct) where T : class
    {
        var evidence = await ReadAsync<StoredEvidence<T>>(path, ct).ConfigureAwait(false);
        // Evidence for another engine, model, artifact version, provider or cache key loads as
        // null.
        return evidence is not null && ScopesMatch(evidence.Scope, expected) ? evidence.Value : null;
    }

    /// <summary>
    /// Only a missing file, an IOException or a JsonException yields null; cancellation, access
    /// denial and other errors reach the caller.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(string path, CancellationToken ct) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 16_384, FileOptions.Asynchronous);
            await using (stream.ConfigureAwait(false))
                return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, ct).ConfigureAwait(false);
        }
        catch (IOException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Example: kind "validation" gives provider-validation-&lt;partition&gt;.json, with the
    /// partition taken from the cache key alone.
    /// </summary>
    private string PathFor(string kind, ProviderEvidenceScope scope) =>
        Path.Combine(_directory, $"provider-{kind}-{scope.CacheKey.GetStoragePartition()}.json");

    private string PathForFamily(ProviderFamilyEvidenceScope scope)
    {
        // Fields are newline-separated so they cannot run together; the first 24 lowercase hex
        // characters of the text's SHA-256 name the file.
        var identity = string.Join(
            '\n',
            scope.EngineId,
            scope.ProviderId,
            scope.ReferenceCorpusSha256,
            scope.EnvironmentKey.GetStoragePartition());
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))
            .ToLowerInvariant()[..24];
        return Path.Combine(_directory, "provider-family-qualification-" + name + ".json");
    }

    /// <summary>
    /// A family scope needs engine and provider IDs, a 64-character corpus hash (only its length is
    /// checked), an environment key naming the same provider in any case, and no model fields.
    /// </summary>
    private static bool IsValidFamilyScope(ProviderFamilyEvidenceScope scope) =>
        !string.IsNullOrWhiteSpace(scope.EngineId)
        && !string.IsNullOrWhiteSpace(scope.ProviderId)
        && scope.ReferenceCorpusSha256?.Length == 64
        && string.Equals(scope.ProviderId, scope.EnvironmentKey.ProviderId, StringComparison.OrdinalIgnoreCase)
        && scope.EnvironmentKey.ModelId is null
        && scope.EnvironmentKey.ModelArtifactVersion is null
        && scope.EnvironmentKey.ModelArtifactSha256 is null;

    private sealed record StoredFamilyQualification(
        ProviderFamilyEvidenceScope Scope,
        ProviderFamilyQualification Value);

    private static ProviderEvidenceScope ScopeFor(ProviderBenchmarkResult result) => new()
    {
        EngineId = result.EngineId,
        ModelId = result.ModelId,
        ModelArtifactVersion = result.ModelArtifactVersion,
        ProviderId = result.RequestedProviderId,
        CacheKey = result.CacheKey,
    };

    /// <summary>
    /// String fields compare ignoring case; the cache key must be equal under ==.
    /// </summary>
    private static bool ScopesMatch(ProviderEvidenceScope actual, ProviderEvidenceScope expected) =>
        string.Equals(actual.EngineId, expected.EngineId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(actual.ModelId, expected.ModelId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(actual.ModelArtifactVersion, expected.ModelArtifactVersion, StringComparison.OrdinalIgnoreCase)
        && string.Equals(actual.ProviderId, expected.ProviderId, StringComparison.OrdinalIgnoreCase)
        && actual.CacheKey == expected.CacheKey;
}
