/*
 * Keeps a local SQLite log of dictation history, one row per entry. Transcripts and applied
 * dictionary ranges are encrypted with Windows DPAPI for the current user and stored as Base64
 * text. The constructor resolves the database path, creates the table and adds any missing columns
 * before any other call runs. Each public method opens and disposes its own connection, so the
 * path and connection string are the only shared state. A successful insert raises EntryAdded and
 * deletions raise UsageChanged. A failed write is logged, optionally recorded as an incident, and
 * then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Data.Common;
using System.Threading.Tasks;
using System.Security.Cryptography; // For simple encryption
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

public sealed class HistoryService : IHistoryService, IUsageHistoryService
{
    private readonly string _dbPath;
    private readonly string _connectionString;
    /// <summary>
    /// Optional; when null, a failed history write is only logged and no incident is recorded.
    /// </summary>
    private readonly IIncidentLifecycleManager? _incidentLifecycleManager;

    public event EventHandler<HistoryEntry>? EntryAdded;
    public event EventHandler? UsageChanged;
    internal string DatabasePath => _dbPath;

    /// <summary>
    /// Schema setup runs synchronously here, so construction throws if the database file cannot be
    /// opened or created.
    /// </summary>
    public HistoryService(string? dbPath = null, IIncidentLifecycleManager? incidentLifecycleManager = null)
    {
        _dbPath = dbPath ?? GetDefaultDbPath();
        _connectionString = $"Data Source={_dbPath}";
        _incidentLifecycleManager = incidentLifecycleManager;
        InitializeDatabase();
    }

    private static string GetDefaultDbPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var lorsabexPath = Path.Combine(appData, "Lorsabex");
        // CreateDirectory does nothing if the folder already exists, so this is safe to call on
        // every start.
        Directory.CreateDirectory(lorsabexPath);
        return Path.Combine(lorsabexPath, "history.db");
    }

    private void InitializeDatabase()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var command = connection.CreateCommand();
        command.CommandText = @"
            CREATE TABLE IF NOT EXISTS History (
                Id TEXT PRIMARY KEY,
                Timestamp TEXT NOT NULL,
                EncryptedTranscript TEXT NOT NULL,
                AppContext TEXT,
                EngineId TEXT,
                ModelName TEXT,
                SpeechDurationSeconds REAL,
                TimeSavedSeconds REAL,
                WordCount INTEGER,
                DictionaryAppliedRanges TEXT,
                EncryptedDictionaryAppliedRanges TEXT
            );
        ";
        command.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS leaves an older, narrower table as it is, so each later
        // column is added here if absent; these calls must follow the CREATE.
        EnsureColumnExists(connection, "History", "SpeechDurationSeconds", "REAL");
        EnsureColumnExists(connection, "History", "TimeSavedSeconds", "REAL");
        EnsureColumnExists(connection, "History", "WordCount", "INTEGER");
        EnsureColumnExists(connection, "History", "DictionaryAppliedRanges", "TEXT");
        EnsureColumnExists(connection, "History", "EncryptedDictionaryAppliedRanges", "TEXT");
    }

    public async Task AddEntryAsync(HistoryEntry entry)
    {
        DebugLog.LogDiagnostic(
            "history_write_started",
            "[HistoryService] Persisting history entry.",
            LogSeverity.Info,
            LogCategory.System,
            "HistoryService");

        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Encrypt returns an empty string for an empty transcript, which still satisfies the
            // NOT NULL constraint.
            var encryptedText = Encrypt(entry.Transcript);

            var command = connection.CreateCommand();
            command.CommandText = @"
                INSERT INTO History (Id, Timestamp, EncryptedTranscript, AppContext, EngineId, ModelName, SpeechDurationSeconds, TimeSavedSeconds, WordCount, DictionaryAppliedRanges, EncryptedDictionaryAppliedRanges)
                VALUES ($id, $ts, $text, $app, $engine, $model, $speechDuration, $timeSaved, $wordCount, $dictionaryAppliedRanges, $encryptedDictionaryAppliedRanges);
            ";
            command.Parameters.AddWithValue("$id", entry.Id);
            command.Parameters.AddWithValue("$ts", entry.Timestamp.ToString("O"));
            command.Parameters.AddWithValue("$text", encryptedText);
            command.Parameters.AddWithValue("$app", entry.AppContext ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$engine", entry.EngineId);
            command.Parameters.AddWithValue("$model", entry.ModelName);
            command.Parameters.AddWithValue("$speechDuration", entry.SpeechDurationSeconds ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$timeSaved", entry.TimeSavedSeconds ?? (object)DBNull.Value);
            // When the entry carries no word count, it is computed from the plain transcript so
            // new rows always have one; rows added through older schemas may still hold NULL.
            command.Parameters.AddWithValue("$wordCount", entry.WordCount ?? TranscriptMetricsCalculator.CountWords(entry.Transcript));
            // Ranges are clipped to the transcript before storing, and the same normalization runs
            // again when they are read back.
            var dictionaryAppliedRanges = NormalizeRanges(entry.DictionaryAppliedRanges, entry.Transcript.Length);
            // The plain column gets copies rebuilt from Start and Length only, while the encrypted
            // column gets the normalized list itself; reads prefer the encrypted column.
            var persistedRanges = dictionaryAppliedRanges
                .Select(range => new TranscriptTextRange(range.Start, range.Length))
                .ToArray();
            command.Parameters.AddWithValue(
                "$dictionaryAppliedRanges",
                persistedRanges.Length == 0 ? DBNull.Value : JsonSerializer.Serialize(persistedRanges));
            command.Parameters.AddWithValue(
                "$encryptedDictionaryAppliedRanges",
                dictionaryAppliedRanges.Count == 0
                    ? DBNull.Value
                    : Encrypt(JsonSerializer.Serialize(dictionaryAppliedRanges)));

            var rowsWritten = await command.ExecuteNonQueryAsync();

            DebugLog.LogDiagnostic(
                "history_write_completed",
                "[HistoryService] History entry persisted.",
                LogSeverity.Info,
                LogCategory.System,
                "HistoryService",
                result: "success",
                properties: new Dictionary<string, object?> { ["rowsWritten"] = rowsWritten });

            // Raised only after the insert succeeds; because it sits inside the try, an exception
            // from a handler is also logged as a write failure and rethrown.
            EntryAdded?.Invoke(this, entry);
        }
        catch (Exception ex)
        {
            DebugLog.LogDiagnostic(
                "history_write_failed",
                $"[HistoryService] Failed to persist history entry: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Error,
                LogCategory.System,
                "HistoryService",
                result: "failure",
                errorCode: "PERSIST-HISTORY-001");
            // This call catches its own failures, so the exception rethrown below is always the
            // original write error.
            await RecordHistoryWriteIncidentAsync(entry.Id).ConfigureAwait(false);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    private async Task RecordHistoryWriteIncidentAsync(string historyEntryId)
    {
        if (_incidentLifecycleManager is null)
        {
            return;
        }

        try
        {
            // The key is built from the entry id, for example "history-write:abc" for id "abc".
            await _incidentLifecycleManager.RecordFailureAsync(
                    IncidentFailureClass.AppLifecycle,
                    "history_write_failed",
                    LogSeverity.Error,
                    "PERSIST-HISTORY-001",
                    "Lorsabex could not save a completed dictation to local history.",
                    dedupeKey: $"history-write:{historyEntryId}",
                    evidenceLinks: new IncidentEvidenceLinks(
                        DiagnosticEventNames: ["history_write_failed"]))
                .ConfigureAwait(false);
        }
        catch (Exception incidentEx)
        {
            // Only the exception type name is logged here, and the failure is not propagated to
            // the caller.
            DebugLog.LogDiagnostic(
                "incident_record_failed",
                $"[HistoryService] Failed to record the history persistence incident: {incidentEx.GetType().Name}",
                LogSeverity.Error,
                LogCategory.System,
                "HistoryService",
                result: "failure",
                errorCode: "DIAG-PIPELINE-001");
        }
    }

    public async Task<IEnumerable<HistoryEntry>> GetEntriesAsync(int limit)
    {
        var entries = new List<HistoryEntry>();

        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        // Rows are returned newest first by the stored timestamp text; SQLite treats a negative
        // limit as no limit.
        command.CommandText = "SELECT Id, Timestamp, EncryptedTranscript, AppContext, EngineId, ModelName, SpeechDurationSeconds, TimeSavedSeconds, WordCount, DictionaryAppliedRanges, EncryptedDictionaryAppliedRanges FROM History ORDER BY Timestamp DESC LIMIT $limit";
        command.Parameters.AddWithValue("$limit", limit);

        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var id = reader.GetString(0);
            // The round-trip "O" format written by AddEntryAsync restores the original offset.
            var timestamp = DateTimeOffset.Parse(reader.GetString(1));
            var encryptedText = reader.GetString(2);
            var appContext = reader.IsDBNull(3) ? null : reader.GetString(3);
            var engineId = reader.GetString(4);
            var modelName = reader.GetString(5);
            // A row that fails to decrypt yields the placeholder text instead of throwing, so one
            // bad row does not stop the listing.
            var decryptedText = Decrypt(encryptedText);
            var speechDuration = reader.IsDBNull(6) ? (double?)null : reader.GetDouble(6);
            var timeSaved = reader.IsDBNull(7) ? (double?)null : reader.GetDouble(7);
            var wordCount = reader.IsDBNull(8) ? (int?)null : reader.GetInt32(8);
            // The encrypted column (10) wins; rows without it fall back to the plain column (9),
            // and rows with neither get no ranges. A failed decrypt of column 10 returns non-JSON
            // text, which DeserializeRanges turns into an empty list.
            var dictionaryAppliedRanges = reader.IsDBNull(10)
                ? reader.IsDBNull(9)
                    ? Array.Empty<TranscriptTextRange>()
                    : DeserializeRanges(reader.GetString(9), decryptedText.Length)
                : DeserializeRanges(Decrypt(reader.GetString(10)), decryptedText.Length);

            entries.Add(new HistoryEntry(
                id,
                timestamp,
                decryptedText,
                appContext,
                engineId,
                modelName,
                speechDuration,
                timeSaved,
                wordCount,
                dictionaryAppliedRanges));
        }

        return entries;
    }

    public async Task<IReadOnlyList<UsageHistoryEntry>> GetUsageEntriesAsync()
    {
        var entries = new List<UsageHistoryEntry>();

        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        // Returns every row in ascending timestamp order and reads only metric columns, so no
        // decryption happens here.
        command.CommandText = "SELECT Id, Timestamp, SpeechDurationSeconds, TimeSavedSeconds, WordCount FROM History ORDER BY Timestamp";

        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            entries.Add(new UsageHistoryEntry(
                reader.GetString(0),
                DateTimeOffset.Parse(reader.GetString(1)),
                reader.IsDBNull(2) ? null : reader.GetDouble(2),
                reader.IsDBNull(3) ? null : reader.GetDouble(3),
                reader.IsDBNull(4) ? null : reader.GetInt32(4)));
        }

        return entries;
    }

    private static void EnsureColumnExists(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string columnType)
    {
        using var pragmaCommand = connection.CreateCommand();
        // The names are interpolated rather than bound as parameters; every caller passes fixed
        // literals.
        pragmaCommand.CommandText = $"PRAGMA table_info({tableName})";

        using var reader = pragmaCommand.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType}";
        // Existing rows get NULL in the new column, which the readers handle through IsDBNull.
        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Malformed JSON yields an empty list, and a JSON null deserializes to null, which
    /// NormalizeRanges also turns into an empty list; other exceptions propagate.
    /// </summary>
    private static IReadOnlyList<TranscriptTextRange> DeserializeRanges(string json, int transcriptLength)
    {
        try
        {
            return NormalizeRanges(
                JsonSerializer.Deserialize<TranscriptTextRange[]>(json),
                transcriptLength);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Keeps only ranges that lie inside the transcript and do not overlap, sorted by start. For
    /// example, with length 12, input (5,3),(0,4),(6,2),(10,5) sorts to (0,4),(5,3),(6,2),(10,5).
    /// That keeps (0,4) and (5,3), drops (6,2) because 6 is below the next allowed start of 8, and
    /// drops (10,5) because it ends at 15.
    /// </summary>
    private static IReadOnlyList<TranscriptTextRange> NormalizeRanges(
        IReadOnlyList<TranscriptTextRange>? ranges,
        int transcriptLength)
    {
        // An empty transcript cannot hold any range, so every range is discarded.
        if (ranges is null || ranges.Count == 0 || transcriptLength <= 0)
        {
            return [];
        }

        var normalized = new List<TranscriptTextRange>(ranges.Count);
        var minimumNextStart = 0;
        // OrderBy is stable, so when two ranges share a start, the earlier one in the input is
        // kept and the later one is skipped as overlapping.
        foreach (var range in ranges.OrderBy(range => range.Start))
        {
            if (range.Start < minimumNextStart || range.Start < 0 || range.Length <= 0)
            {
                continue;
            }

            // The sum is taken as long so a large Start plus Length cannot overflow int before the
            // bounds check.
            var exclusiveEnd = (long)range.Start + range.Length;
            if (exclusiveEnd > transcriptLength)
            {
                continue;
            }

            normalized.Add(range);
            // The cast is safe because exclusiveEnd has just been checked to be no greater than
            // transcriptLength.
            minimumNextStart = (int)exclusiveEnd;
        }

        return normalized;
    }

    public async Task DeleteEntryAsync(string id)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM History WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);

        await command.ExecuteNonQueryAsync();
        // Raised even when no row matched the id.
        UsageChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task ClearHistoryAsync()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        // VACUUM rebuilds the file after the delete so the space freed by deleted rows is returned
        // to the file system.
        command.CommandText = "DELETE FROM History; VACUUM;";
        await command.ExecuteNonQueryAsync();
        UsageChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task CleanupOldEntriesAsync(int daysToKeep)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // The cutoff is a UTC round-trip string compared as text with the stored timestamps; a
        // negative daysToKeep moves it into the future.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-daysToKeep).ToString("O");
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM History WHERE Timestamp < $cutoff";
        command.Parameters.AddWithValue("$cutoff", cutoff);

        var deleted = await command.ExecuteNonQueryAsync();
        // Listeners are notified only when at least one row was removed.
        if (deleted > 0)
        {
            UsageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private string Encrypt(string plainText)
    {
        // Null or empty input stays empty instead of becoming ciphertext, and Decrypt maps it back
        // to empty.
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // CurrentUser scope with no extra entropy means only the same Windows user account can
        // unprotect the data.
        var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        // Base64 lets the ciphertext bytes fit the TEXT columns.
        return Convert.ToBase64String(encryptedBytes);
    }

    private string Decrypt(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText)) return string.Empty;
        try
        {
            var encryptedBytes = Convert.FromBase64String(encryptedText);
            var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return "[Decryption Failed]";
        }
    }
}
