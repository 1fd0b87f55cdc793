/*
 * Keeps one campaign record as indented JSON, with a backup copy beside it, in a given folder or
 * by default under the user's local application data. It also manages the zip bundles that go with
 * the record. Save writes to a temp file and checks it with the same validation Load uses before
 * swapping it in; the previous state file becomes the backup. Load falls back to the backup when
 * the main file is missing or unreadable, and restores the backup as the main file. A record found
 * in the Generating state is returned as awaiting-ready.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorsabex.App.Windows.Services;

public sealed record AutomaticAccelerationFieldEvidenceCampaignRecord
{
    /// <summary>
    /// Defaults to 1, and Deserialize rejects any other value, so a new schema version needs that
    /// check changed too.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required string CampaignId { get; init; }
    public required string AppVersion { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AutomaticAccelerationFieldEvidenceCampaignState State { get; init; }
    public required string AttemptId { get; init; }
    public required string SubmissionId { get; init; }
    public string? BundlePath { get; init; }
    public string? BundleSha256 { get; init; }
    public long? BundleSizeBytes { get; init; }
    public int AttemptCount { get; init; }
    public DateTimeOffset? NextAttemptAtUtc { get; init; }
    public required string LastStage { get; init; }
    public string? LastFailureCategory { get; init; }
    public string? LastHttpStatusClass { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public AutomaticAccelerationFieldEvidenceReceipt? Receipt { get; init; }
}

public sealed class AutomaticAccelerationFieldEvidenceCampaignStore
{
    /// <summary>
    /// Web defaults read and write camelCase property names and match them case-insensitively when
    /// reading; enums are written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
    private readonly string _directory;
    private readonly string _statePath;
    private readonly string _backupPath;

    public AutomaticAccelerationFieldEvidenceCampaignStore(string? directory = null)
    {
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lorsabex", "FieldDiagnostics", "AutomaticCampaigns");
        _statePath = Path.Combine(_directory, "campaign-state.json");
        _backupPath = _statePath + ".bak";
    }

    public AutomaticAccelerationFieldEvidenceCampaignRecord? Load()
    {
        if (TryLoad(_statePath, out var record))
        {
            return RecoverInterruptedState(record!);
        }

        // Reached when the main file is missing or fails to parse or validate.
        if (TryLoad(_backupPath, out record))
        {
            Directory.CreateDirectory(_directory);
            // Copying to a temp file first leaves the backup intact, and the main path is only
            // replaced by a finished copy.
            var recoveryTempPath = _statePath + ".recovery.tmp";
            File.Copy(_backupPath, recoveryTempPath, overwrite: true);
            File.Move(recoveryTempPath, _statePath, overwrite: true);
            return RecoverInterruptedState(record!);
        }

        return null;
    }

    public void Save(AutomaticAccelerationFieldEvidenceCampaignRecord record)
    {
        Directory.CreateDirectory(_directory);
        var tempPath = _statePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(record, JsonOptions));
        // Throws before anything is replaced if the written JSON would fail Load's checks, so the
        // current state and backup stay as they were.
        _ = Deserialize(File.ReadAllText(tempPath));

        if (File.Exists(_statePath))
        {
            // Moves the old state file to the backup path, so the backup always holds the previous
            // save.
            File.Replace(tempPath, _statePath, _backupPath, ignoreMetadataErrors: true);
        }
        else
        {
            // With no earlier state to back up, the backup starts as a copy of the new state.
            File.Move(tempPath, _statePath);
            File.Copy(_statePath, _backupPath, overwrite: true);
        }
    }

    public string StagingDirectory => Path.Combine(_directory, "staging");
    public string PendingDirectory => Path.Combine(_directory, "pending");

    public string CommitPendingBundle(string generatedPath, string submissionId)
    {
        Directory.CreateDirectory(PendingDirectory);
        var destinationPath = Path.Combine(PendingDirectory, submissionId + ".zip");
        // Overwriting means a second bundle for the same submission id replaces the earlier one.
        File.Move(generatedPath, destinationPath, overwrite: true);
        return destinationPath;
    }

    public void DeleteBundle(AutomaticAccelerationFieldEvidenceCampaignRecord record)
    {
        if (!string.IsNullOrWhiteSpace(record.BundlePath) && File.Exists(record.BundlePath))
        {
            File.Delete(record.BundlePath);
        }
    }

    public static readonly TimeSpan MaxPendingAge = TimeSpan.FromDays(14);
    public const int MaxPendingBundles = 3;
    public const long MaxPendingBytes = 75L * 1024 * 1024;

    public void EnforceRetention(DateTimeOffset now)
    {
        if (!Directory.Exists(PendingDirectory))
        {
            return;
        }

        // Newest first, so the lowest indexes are the files most likely to be kept.
        var files = new DirectoryInfo(PendingDirectory)
            .GetFiles("*.zip")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
        // The running total also counts files already deleted in this loop. Once it passes 75 MiB,
        // every older file is deleted too. For example, newest-first sizes of 40, 30 and 10 MiB
        // give totals of 40, 70 and 80, so the third file is removed.
        long retainedBytes = 0;
        for (var index = 0; index < files.Count; index++)
        {
            retainedBytes += files[index].Length;
            var tooOld = now - files[index].LastWriteTimeUtc > MaxPendingAge;
            if (index >= MaxPendingBundles || tooOld || retainedBytes > MaxPendingBytes)
            {
                files[index].Delete();
            }
        }
    }

    public static string ComputeSha256(string path)
    {
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
    }

    private static AutomaticAccelerationFieldEvidenceCampaignRecord RecoverInterruptedState(
        AutomaticAccelerationFieldEvidenceCampaignRecord record)
    {
        // A Generating state found on load means generation was cut off, so the campaign goes back
        // to waiting for readiness.
        return record.State == AutomaticAccelerationFieldEvidenceCampaignState.Generating
            ? record with
            {
                State = AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady,
                LastStage = "awaiting_ready",
            }
            : record;
    }

    /// <summary>
    /// Returns false for IO, JSON or unsupported-type errors, including the JsonException that
    /// Deserialize throws for invalid records. Other exceptions propagate to the caller.
    /// </summary>
    private static bool TryLoad(string path, out AutomaticAccelerationFieldEvidenceCampaignRecord? record)
    {
        record = null;
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            record = Deserialize(File.ReadAllText(path));
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or NotSupportedException)
        {
            return false;
        }
    }

    private static AutomaticAccelerationFieldEvidenceCampaignRecord Deserialize(string json)
    {
        var record = JsonSerializer.Deserialize<AutomaticAccelerationFieldEvidenceCampaignRecord>(json, JsonOptions)
                     ?? throw new JsonException("Campaign state was empty.");
        // Only the schema version and these three ids are checked; the other required strings may
        // still be blank.
        if (record.SchemaVersion != 1
            || string.IsNullOrWhiteSpace(record.CampaignId)
            || string.IsNullOrWhiteSpace(record.AttemptId)
            || string.IsNullOrWhiteSpace(record.SubmissionId))
        {
            throw new JsonException("Campaign state is invalid.");
        }
        return record;
    }
}
