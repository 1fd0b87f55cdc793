/*
 * Imports a legacy history SQLite database into the usage session store once, inside one
 * transaction on the store's own connection. The legacy file is attached and a completion marker
 * row is checked first, so a repeated call returns the recorded counts and stored reconciliations
 * without importing again. Otherwise the legacy rows are read in timestamp order, each is inserted
 * as a terminal, completed session or counted as skipped, reconciliations against the caller's
 * cumulative totals are written, and the marker is inserted before commit. The attached database
 * is detached once the transaction scope ends.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

public sealed partial class UsageSessionRepository : IUsageSessionRepository, IDisposable
{
    /// <summary>
    /// Rejects a null request, a missing history file and invalid cumulative totals before touching
    /// the store. The result's first argument is true only when the marker already existed.
    /// </summary>
    public async Task<LegacyUsageMigrationResult> MigrateLegacyHistoryAsync(
	        LegacyUsageMigrationRequest request,
	        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.HistoryDatabasePath) ||
            !File.Exists(request.HistoryDatabasePath))
            throw Invalid("The legacy history database does not exist.");
        // IsFinite is needed because NaN fails every comparison, so NaN < 0 is false and would
        // otherwise pass; infinity is rejected here too.
        if (request.CumulativeWordCount < 0 ||
            !double.IsFinite(request.CumulativeSpeakingDurationSeconds) ||
            request.CumulativeSpeakingDurationSeconds < 0 ||
            !double.IsFinite(request.CumulativeTimeSavedSeconds) ||
            request.CumulativeTimeSavedSeconds < 0)
            throw Invalid("Cumulative KPI values must be non-negative and finite.");

	        await InitializeAsync(cancellationToken).ConfigureAwait(false);
	        // Cancellation and UsageStoreException propagate unchanged; any other failure in this
	        // block is wrapped through WrapFailure.
	        try
	        {
	            await using var connection = await OpenConnectionAsync(cancellationToken)
	                .ConfigureAwait(false);
            // ATTACH runs before BeginTransactionAsync because SQLite rejects ATTACH inside an
            // open transaction; afterwards the legacy tables are addressed as legacy_history.
            var attach = connection.CreateCommand();
            attach.CommandText = "ATTACH DATABASE $historyPath AS legacy_history;";
            attach.Parameters.AddWithValue("$historyPath", request.HistoryDatabasePath);
            await attach.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await using var transaction = await connection
                    .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
	                var state = connection.CreateCommand();
	                state.Transaction = (SqliteTransaction)transaction;
	                // The marker is read inside the same transaction that later inserts it, so the
	                // check and the import commit or roll back together.
	                state.CommandText = "SELECT ImportedCount, SkippedCount FROM UsageMigrationState WHERE MigrationId='history-content-free-v1';";
	                await using (var stateReader = await state.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (await stateReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var completed = new LegacyUsageMigrationResult(true,
                            stateReader.GetInt32(0), stateReader.GetInt32(1),
                            await ReadReconciliationsAsync(connection,
                                (SqliteTransaction)transaction,
                                cancellationToken).ConfigureAwait(false));
                        // Committing ends the read-only transaction cleanly before the early
                        // return.
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
	                        return completed;
	                    }
                }
	                // All legacy rows are buffered before any insert, so the inserts run after the
	                // reader is disposed. A NULL Id or Timestamp makes GetString throw, and the
	                // outer catch wraps that failure.
	                var rows = new List<LegacyHistoryRow>();
                var read = connection.CreateCommand();
                read.Transaction = (SqliteTransaction)transaction;
                // Ordering by Timestamp, then Id, gives a stable order when several rows share a
                // timestamp.
                read.CommandText = @"SELECT Id, Timestamp, EngineId, ModelName,
       SpeechDurationSeconds, TimeSavedSeconds, WordCount
FROM legacy_history.History ORDER BY Timestamp, Id;";
                await using (var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        rows.Add(new LegacyHistoryRow(reader.GetString(0), reader.GetString(1),
                            reader.IsDBNull(2) ? null : reader.GetString(2),
                            reader.IsDBNull(3) ? null : reader.GetString(3),
                            reader.IsDBNull(4) ? null : reader.GetDouble(4),
                            reader.IsDBNull(5) ? null : reader.GetDouble(5),
                            reader.IsDBNull(6) ? null : reader.GetInt32(6)));
                var importedSessions = 0;
                var skippedSessions = 0;
                foreach (var old in rows)
                {
                    // A timestamp that does not parse is counted as skipped instead of failing the
                    // whole migration.
                    if (!DateTimeOffset.TryParse(old.Timestamp,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var parsed))
                    {
                        skippedSessions++;
                        continue;
                    }
                    var timestamp = parsed.ToUniversalTime();
                    var insert = connection.CreateCommand();
                    insert.Transaction = (SqliteTransaction)transaction;
                    // The single legacy timestamp fills both the start and completion columns, and
                    // the time zone is fixed to 'legacy-unknown'. OR IGNORE turns a constraint
                    // conflict into zero affected rows, which is counted as skipped below.
                    insert.CommandText = @"INSERT OR IGNORE INTO UsageSessions (
    SchemaVersion, SessionId, RecordingStartedAtUtc, TimeZoneIdAtStart,
    CompletedAtUtc, LifecycleState, Outcome, CapturedAudioDurationSeconds,
    WordCount, TimeSavedSeconds, EngineId, ModelId, Precision, CreatedAtUtc)
VALUES (1, $id, $timestamp, 'legacy-unknown', $timestamp, 'terminal', 'completed',
    $duration, $words, $timeSaved, $engine, $model, 'legacy-reconstructed', $created);";
                    insert.Parameters.AddWithValue("$id", old.Id);
                    insert.Parameters.AddWithValue("$timestamp", Format(timestamp));
                    // CreatedAtUtc records when the import ran, not when the legacy session
                    // happened.
                    insert.Parameters.AddWithValue("$created", Format(DateTimeOffset.UtcNow));
	                    Add(insert, "$duration",
	                        NormalizeNonNegative(old.SpeechDurationSeconds));
	                    // The pattern is false for both null and negative values, so -3 and null
	                    // are stored as NULL while 120 is stored as 120.
	                    Add(insert, "$words",
	                        old.WordCount is >= 0 ? old.WordCount : null);
	                    Add(insert, "$timeSaved",
	                        NormalizeNonNegative(old.TimeSavedSeconds));
                    Add(insert, "$engine", old.EngineId);
                    Add(insert, "$model", old.ModelId);
                    if (await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1)
                        importedSessions++;
                    else skippedSessions++;
                }
                // Runs after the insert loop within the same transaction, so anything it reads
                // from UsageSessions includes the rows just inserted.
                var covered = await ReadCoveredSumsAsync(connection,
                    (SqliteTransaction)transaction, cancellationToken).ConfigureAwait(false);
                var reconciliations = new[]
                {
                    BuildReconciliation("word-count", covered.ImportedWords,
                        covered.NativeWords, request.CumulativeWordCount),
                    BuildReconciliation("captured-audio-duration-seconds",
                        covered.ImportedDuration, covered.NativeDuration,
                        request.CumulativeSpeakingDurationSeconds),
                    BuildReconciliation("time-saved-seconds", covered.ImportedTimeSaved,
                        covered.NativeTimeSaved, request.CumulativeTimeSavedSeconds)
                };
                // Each of the three KPI reconciliations is persisted, so a later call that hits
                // the marker can read them back through ReadReconciliationsAsync.
                foreach (var reconciliation in reconciliations)
                    await WriteReconciliationAsync(connection, (SqliteTransaction)transaction,
                        reconciliation, cancellationToken).ConfigureAwait(false);
                // The marker is written last. If any earlier step fails, the transaction is never
                // committed and no marker remains, so a later call attempts the import again.
                var marker = connection.CreateCommand();
	                marker.Transaction = (SqliteTransaction)transaction;
	                marker.CommandText = @"INSERT INTO UsageMigrationState (MigrationId, CompletedAtUtc, SourceFingerprint, ImportedCount, SkippedCount)
VALUES ('history-content-free-v1', $completed, $fingerprint, $imported, $skipped);";
	                marker.Parameters.AddWithValue("$completed",
	                    Format(DateTimeOffset.UtcNow));
	                marker.Parameters.AddWithValue("$fingerprint",
	                    CreateSourceFingerprint(request.HistoryDatabasePath));
	                marker.Parameters.AddWithValue("$imported", importedSessions);
	                marker.Parameters.AddWithValue("$skipped", skippedSessions);
	                await marker.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
	                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
	                return new LegacyUsageMigrationResult(false,
	                    importedSessions, skippedSessions, reconciliations);
            }
            finally
            {
                // By this point the transaction's await using scope has ended, disposing it and
                // rolling back uncommitted work, so DETACH is not blocked by an open transaction.
                // CancellationToken.None keeps a cancelled caller from skipping the detach.
                var detach = connection.CreateCommand();
                detach.CommandText = "DETACH DATABASE legacy_history;";
	                await detach.ExecuteNonQueryAsync(CancellationToken.None).ConfigureAwait(false);
	            }
	        }
	        catch (OperationCanceledException) { throw; }
	        catch (UsageStoreException) { throw; }
	        catch (Exception ex) { throw WrapFailure("migrate legacy history into", ex); }
    }
}
