/*
 * Records which QA run is the selected reviewed-speech campaign for a provider scope, storing the
 * scope, corpus hash, run ID and a hash over the run's files in a JSON file under the root's
 * selection folder. Publishing hashes the run directory and writes the reference through a
 * temporary file. Loading re-hashes the same directory and returns the reference only while that
 * hash still agrees, so any change to the run's files makes the selection load as null. Run
 * directories sit directly under the root, named by their run ID.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorsabex.Core.Acceleration;

public sealed class JsonReviewedSpeechCampaignIndex(string root)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _root = !string.IsNullOrWhiteSpace(root)
        ? root
        : throw new ArgumentException("A QA evidence root is required.", nameof(root));

    public async Task PublishAsync(ProviderEvidenceScope scope, string corpusSha256, string runId, CancellationToken ct = default)
    {
        var campaignScope = ReviewedSpeechCampaignScope.FromProvider(scope);
        // The catalog artifact hash must be 64 hex characters, so a published selection is tied to
        // one concrete model artifact, and the run directory must already exist.
        if (!IsSha256(corpusSha256) || !IsRunId(runId) || !IsSha256(campaignScope.EnvironmentKey.ModelArtifactSha256)
            || !Directory.Exists(GetRunDirectory(runId)))
            throw new ArgumentException("A verified QA run, catalog artifact, and corpus SHA-256 are required.");
        // Null here means the run holds a subdirectory or reparse point, or its directory vanished
        // after the check above; either way nothing is published.
        var runEvidenceSha256 = await HashRunEvidenceAsync(GetRunDirectory(runId), ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("The QA run contains an unsupported file entry.");

        var path = PathFor(campaignScope);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 16_384, FileOptions.WriteThrough | FileOptions.Asynchronous);
            await using (stream.ConfigureAwait(false))
            {
                // The reference also records the publish time in UTC.
                await JsonSerializer.SerializeAsync(stream, new ReviewedSpeechCampaignReference(
                    campaignScope, corpusSha256, runId, runEvidenceSha256, DateTimeOffset.UtcNow), JsonOptions, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public async Task<ReviewedSpeechCampaignReference?> LoadAsync(ProviderEvidenceScope scope, CancellationToken ct = default)
    {
        var expected = ReviewedSpeechCampaignScope.FromProvider(scope);
        var path = PathFor(expected);
        if (!File.Exists(path)) return null;
        try
        {
            // Sharing Delete lets another writer replace or remove the file while it is open here.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                bufferSize: 16_384, FileOptions.Asynchronous);
            ReviewedSpeechCampaignReference? reference;
            await using (stream.ConfigureAwait(false))
            {
                reference = await JsonSerializer.DeserializeAsync<ReviewedSpeechCampaignReference>(
                    stream, JsonOptions, ct).ConfigureAwait(false);
            }
            // The cheap checks run first: scope equality, then the corpus hash and run ID formats;
            // the run directory is re-hashed only when they pass.
            var usable = reference is not null && reference.Scope == expected
                && IsSha256(reference.CorpusSha256) && IsRunId(reference.RunId);
            if (usable)
                usable = await IsRunEvidenceIntactAsync(reference!, ct).ConfigureAwait(false);
            return usable ? reference : null;
        }
        catch (IOException) { return null; }
        catch (JsonException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Only checks that a selection file exists; it may still fail to load or point at a changed
    /// run.
    /// </summary>
    public bool HasSelection(ProviderEvidenceScope scope) =>
        File.Exists(PathFor(ReviewedSpeechCampaignScope.FromProvider(scope)));

    public async Task<bool> IsRunEvidenceIntactAsync(ReviewedSpeechCampaignReference reference, CancellationToken ct = default)
    {
        // Malformed IDs or hashes fail without touching the disk; hex case is ignored in the
        // comparison.
        if (!IsRunId(reference.RunId) || !IsSha256(reference.RunEvidenceSha256)) return false;
        try
        {
            var current = await HashRunEvidenceAsync(GetRunDirectory(reference.RunId), ct).ConfigureAwait(false);
            return string.Equals(current, reference.RunEvidenceSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The run ID must be 32 hex characters, so it cannot contain path separators or dots and stays
    /// one level below the root.
    /// </summary>
    public string GetRunDirectory(string runId)
    {
        if (!IsRunId(runId)) throw new ArgumentException("A QA run ID is required.", nameof(runId));
        return Path.Combine(_root, runId);
    }

    /// <summary>
    /// Builds one SHA-256 over the directory's direct entries in ordinal name order: for each file,
    /// a 4-byte little-endian length of its UTF-8 name, the name bytes, then the 32-byte SHA-256 of
    /// its contents. For example, a file "a.json" contributes 06 00 00 00, six name bytes and its
    /// digest. Renaming, adding, removing or editing any file changes the result; an empty
    /// directory hashes the empty input.
    /// </summary>
    private static async Task<string?> HashRunEvidenceAsync(string directory, CancellationToken ct)
    {
        if (!Directory.Exists(directory)) return null;
        var paths = Directory.GetFileSystemEntries(directory);
        // Sorting fixes the order regardless of how the file system enumerates entries.
        Array.Sort(paths, StringComparer.Ordinal);
        using var aggregate = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            // A subdirectory or reparse point anywhere makes the whole run unhashable and returns
            // null.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
                || Directory.Exists(path)) return null;
            var name = Encoding.UTF8.GetBytes(Path.GetFileName(path));
            var header = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(header, name.Length);
            aggregate.AppendData(header);
            aggregate.AppendData(name);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 16_384, FileOptions.Asynchronous);
            await using (stream.ConfigureAwait(false))
                aggregate.AppendData(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        }
        return Convert.ToHexString(aggregate.GetHashAndReset()).ToLowerInvariant();
    }

    private string PathFor(ReviewedSpeechCampaignScope scope)
    {
        // The name derives from the scope's serialized JSON, so changing any scope value or its
        // serialized shape points at a different file.
        var json = JsonSerializer.Serialize(scope, JsonOptions);
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant()[..24];
        return Path.Combine(_root, "selection", "reviewed-speech-" + name + ".json");
    }

    private static bool IsRunId(string? value) =>
        value?.Length == 32 && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    private static bool IsSha256(string? value) =>
        value?.Length == 64 && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
}
