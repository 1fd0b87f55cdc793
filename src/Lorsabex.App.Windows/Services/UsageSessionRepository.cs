/*
 * Stores and queries usage sessions in a local SQLite file, and builds daily streak summaries from
 * them. Every public operation first awaits InitializeAsync, which prepares the database once per
 * instance under a lock; later calls skip that step through a volatile flag. Each operation then
 * opens its own short-lived connection. Failures other than cancellation are wrapped through
 * WrapFailure, and the write methods also let UsageStoreException pass through unchanged. A
 * session row is created open by InsertAsync, may receive stop data from RecordStopAsync, and
 * becomes terminal through CompleteAsync or RecoverInterruptedAsync. Streak freeze state is read
 * and rewritten under a separate lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

/// <summary>SQLite-backed installation-local usage session repository.</summary>
public sealed partial class UsageSessionRepository : IUsageSessionRepository, IDisposable
{
    internal const int CurrentSchemaVersion = 5;
    /// <summary>
    /// Both listing queries append their WHERE or ORDER BY clause to this text, so it ends at the
    /// FROM clause with no terminator; the column order here is what the Read helper receives for
    /// each row.
    /// </summary>
    private const string SelectColumns = "SELECT SessionId, RecordingStartedAtUtc, TimeZoneIdAtStart, LifecycleState,\n       Outcome, CreatedAtUtc, RecordingStoppedAtUtc, CompletedAtUtc,\n       FailureCategory, InsertSucceeded, CapturedAudioDurationSeconds,\n       ActiveSpeechDurationSeconds, ProcessedAudioDurationSeconds, WordCount,\n       CharacterCount, TypingBaselineCharactersPerMinute, TimeSavedSeconds,\n       StopToFinalTextMs, StopToInsertMs, AsrProcessingDurationMs,\n       ProcessedAudioRealTimeFactor, EngineId, ModelId, BackendId,\n       EffectiveLanguageCode, AppVersion, Precision, TargetApplicationId\nFROM UsageSessions";
    private readonly string _dbPath;
    private readonly string _connectionString;
    /// <summary>
    /// Serializes first-time setup so migrations never run concurrently within this instance.
    /// </summary>
    private readonly SemaphoreSlim _initializationLock = new(1, 1);
    /// <summary>
    /// Held by the two methods that write streak freeze tables, so their read, evaluate and write
    /// steps do not interleave within this process.
    /// </summary>
    private readonly SemaphoreSlim _freezeLock = new(1, 1);
    private readonly SemaphoreSlim _workdayUsageLock = new(1, 1);
    /// <summary>
    /// Volatile because the fast-path check in InitializeAsync reads it outside the lock, after
    /// another thread may have set it inside the lock.
    /// </summary>
    private volatile bool _initialized;
    private bool _disposed;

    /// <summary>
    /// A null path falls back to GetDefaultDbPath. ReadWriteCreate creates the file if it is
    /// missing. With pooling disabled, disposing each per-call connection actually closes it.
    /// </summary>
    public UsageSessionRepository(string? dbPath = null)
    {
        _dbPath = dbPath ?? GetDefaultDbPath();
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = false
        }.ToString();
    }

    /// <summary>
    /// Double-checked initialization: the check before the lock avoids waiting once setup is done,
    /// and the check after the lock covers a caller that waited while another finished. The flag is
    /// set only after migrations succeed, so a failed attempt leaves it false and the next call
    /// retries every step.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (_initialized) return;
        await _initializationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_initialized) return;
            var directory = Path.GetDirectoryName(_dbPath);
            // GetDirectoryName yields an empty or null value for a bare file name, and then no
            // directory is created.
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await ConfigureConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
            // The integrity check runs before the journal-mode switch and the migrations, so those
            // steps only run once the check has returned.
            await VerifyIntegrityAsync(connection, cancellationToken).ConfigureAwait(false);
            await EnableWriteAheadLoggingAsync(connection, cancellationToken).ConfigureAwait(false);
            await ApplyMigrationsAsync(connection, cancellationToken).ConfigureAwait(false);
            _initialized = true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("initialize", ex); }
        finally { _initializationLock.Release(); }
    }

    /// <summary>
    /// The record is validated before initialization, so an invalid record fails without touching
    /// the database. ON CONFLICT DO NOTHING makes replays harmless: an identical second insert
    /// changes zero rows and passes the comparison below.
    /// </summary>
    public async Task InsertAsync(UsageSessionRecord session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        Validate(session);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO UsageSessions (
                    SchemaVersion, SessionId, RecordingStartedAtUtc, TimeZoneIdAtStart,
                    RecordingStoppedAtUtc, CompletedAtUtc, LifecycleState, Outcome,
                    FailureCategory, InsertSucceeded, CapturedAudioDurationSeconds,
                    ActiveSpeechDurationSeconds, ProcessedAudioDurationSeconds, WordCount,
                    CharacterCount, TypingBaselineCharactersPerMinute, TimeSavedSeconds,
                    StopToFinalTextMs, StopToInsertMs, AsrProcessingDurationMs,
                    ProcessedAudioRealTimeFactor, EngineId, ModelId, BackendId,
                    EffectiveLanguageCode, AppVersion, Precision, CreatedAtUtc, TargetApplicationId)
                VALUES (
                    1, $sessionId, $started, $timeZone, $stopped,
                    $completed, $state, $outcome, $failure, $insertSucceeded, $captured,
                    $active, $processed, $words, $characters, $typingWpm, $timeSaved,
                    $stopToFinal, $stopToInsert, $asrMs, $rtf, $engine, $model, $backend,
                    $language, $appVersion, $precision, $created, $targetApplication)
                ON CONFLICT(SessionId) DO NOTHING;
                """;
            Bind(command, session);
            var inserted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The re-read happens after commit on the same connection. Example: the first insert
            // returns 1; a replay with the same values returns 0, and the stored row equals the
            // session, so no error is raised; a replay with a different payload under the same
            // SessionId throws InvalidRecord.
            if (inserted == 0 && await GetByIdCoreAsync(connection, session.SessionId, cancellationToken).ConfigureAwait(false) != session)
            {
                throw new UsageStoreException(UsageStoreFailureKind.InvalidRecord,
                    "A different usage session already exists for the supplied session ID.");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (UsageStoreException) { throw; }
        catch (Exception ex) { throw WrapFailure("insert", ex); }
    }

    /// <summary>
    /// A blank ID is rejected before initialization. A missing row comes back as null rather than
    /// as an error.
    /// </summary>
    public async Task<UsageSessionRecord?> GetByIdAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) throw new UsageStoreException(UsageStoreFailureKind.InvalidRecord, "Session ID is required.");
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try { await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false); return await GetByIdCoreAsync(connection, sessionId, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("read", ex); }
    }

    public async Task RecordStopAsync(string sessionId, DateTimeOffset stoppedAtUtc,
        double? capturedAudioDurationSeconds, double? activeSpeechDurationSeconds, CancellationToken cancellationToken = default)
    {
        // The offset must be exactly zero, so a timestamp at +02:00 is rejected even when it names
        // the same instant.
        if (string.IsNullOrWhiteSpace(sessionId) || stoppedAtUtc.Offset != TimeSpan.Zero) throw Invalid("A session ID and UTC stop timestamp are required.");
        ValidateNonNegative(capturedAudioDurationSeconds, nameof(capturedAudioDurationSeconds));
        ValidateNonNegative(activeSpeechDurationSeconds, nameof(activeSpeechDurationSeconds));
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();
            // COALESCE keeps any stop time or duration already stored, so repeated stop calls
            // cannot overwrite the first values. Only open rows are touched.
            command.CommandText = "UPDATE UsageSessions\nSET RecordingStoppedAtUtc = COALESCE(RecordingStoppedAtUtc, $stopped),\n    CapturedAudioDurationSeconds = COALESCE(CapturedAudioDurationSeconds, $captured),\n    ActiveSpeechDurationSeconds = COALESCE(ActiveSpeechDurationSeconds, $active)\nWHERE SessionId = $sessionId AND LifecycleState = 'open';";
            command.Parameters.AddWithValue("$sessionId", sessionId);
            command.Parameters.AddWithValue("$stopped", Format(stoppedAtUtc));
            Add(command, "$captured", capturedAudioDurationSeconds);
            Add(command, "$active", activeSpeechDurationSeconds);
            var updated = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Zero updated rows is accepted when the row exists, for example when it is already
            // terminal; only an unknown session ID raises an error.
            if (updated == 0 && await GetByIdCoreAsync(connection, sessionId, cancellationToken).ConfigureAwait(false) is null)
                throw Invalid("The usage session does not exist.");
        }
        catch (OperationCanceledException) { throw; }
        catch (UsageStoreException) { throw; }
        catch (Exception ex) { throw WrapFailure("record stop for", ex); }
    }

    /// <summary>
    /// Only rows still open are updated. The stop time and the audio durations keep values recorded
    /// earlier by RecordStopAsync. Engine, model, backend, language and app version keep their
    /// stored values when the new value is null. The remaining metrics, Precision and
    /// TargetApplicationId are overwritten, even with null.
    /// </summary>
    public async Task CompleteAsync(UsageSessionRecord terminalSession, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(terminalSession);
        Validate(terminalSession);
        if (terminalSession.LifecycleState != UsageLifecycleState.Terminal) throw Invalid("Completion requires a terminal usage session.");
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE UsageSessions SET\n    SchemaVersion = 1, RecordingStoppedAtUtc = COALESCE(RecordingStoppedAtUtc, $stopped),\n    CompletedAtUtc = $completed, LifecycleState = 'terminal', Outcome = $outcome,\n    FailureCategory = $failure, InsertSucceeded = $insertSucceeded,\n    CapturedAudioDurationSeconds = COALESCE(CapturedAudioDurationSeconds, $captured),\n    ActiveSpeechDurationSeconds = COALESCE(ActiveSpeechDurationSeconds, $active),\n    ProcessedAudioDurationSeconds = $processed, WordCount = $words,\n    CharacterCount = $characters, TypingBaselineCharactersPerMinute = $typingWpm,\n    TimeSavedSeconds = $timeSaved, StopToFinalTextMs = $stopToFinal,\n    StopToInsertMs = $stopToInsert, AsrProcessingDurationMs = $asrMs,\n    ProcessedAudioRealTimeFactor = $rtf, EngineId = COALESCE($engine, EngineId),\n    ModelId = COALESCE($model, ModelId), BackendId = COALESCE($backend, BackendId),\n    EffectiveLanguageCode = COALESCE($language, EffectiveLanguageCode),\n    AppVersion = COALESCE($appVersion, AppVersion), Precision = $precision,\n    TargetApplicationId = $targetApplication\nWHERE SessionId = $sessionId AND LifecycleState = 'open';";
            Bind(command, terminalSession);
            var updated = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // When nothing was updated, the call succeeds only if the stored row already equals
            // the terminal session, which makes a repeated completion idempotent. A missing row or
            // a differing terminal row throws.
            if (updated == 0)
            {
                var existing = await GetByIdCoreAsync(connection, terminalSession.SessionId, cancellationToken).ConfigureAwait(false);
                if (existing != terminalSession) throw Invalid(existing is null ? "The usage session does not exist." : "The usage session is already terminal with different values.");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (UsageStoreException) { throw; }
        catch (Exception ex) { throw WrapFailure("complete", ex); }
    }

    /// <summary>
    /// Turns every row still open into a terminal 'interrupted' row at the given time and clears
    /// FailureCategory; the recorded stop time is left as is. Returns the number of rows changed,
    /// which is zero when nothing was open.
    /// </summary>
    public async Task<int> RecoverInterruptedAsync(DateTimeOffset recoveredAtUtc, CancellationToken cancellationToken = default)
    {
        if (recoveredAtUtc.Offset != TimeSpan.Zero) throw Invalid("Recovery timestamp must be UTC.");
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();
                command.CommandText = "UPDATE UsageSessions SET LifecycleState='terminal', Outcome='interrupted',\n    CompletedAtUtc=$completed, FailureCategory=NULL\nWHERE LifecycleState='open';";
            command.Parameters.AddWithValue("$completed", Format(recoveredAtUtc));
            return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("recover", ex); }
    }

    public async Task<IReadOnlyList<UsageSessionRecord>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();
            // Ordering by SessionId after the start time gives a fixed order for sessions that
            // share a start time.
            command.CommandText = SelectColumns + " ORDER BY RecordingStartedAtUtc, SessionId";
            var records = new List<UsageSessionRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) records.Add(Read(reader));
            return records;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("read", ex); }
    }

    public async Task<IReadOnlyList<UsageSessionRecord>> GetCurrentUsageSessionsAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Only terminal sessions with outcome 'completed' or 'empty' are returned. Open,
            // 'interrupted' and any other outcomes are excluded.
            command.CommandText = SelectColumns + " WHERE LifecycleState='terminal' AND Outcome IN ('completed', 'empty') ORDER BY RecordingStartedAtUtc, SessionId;";
            var records = new List<UsageSessionRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) records.Add(Read(reader));
            return records;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("query current personal usage", ex); }
    }

    public async Task<IReadOnlyList<DailyStreakSourceSession>> GetDailyStreakSourceAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // No transaction is passed here, since this is a single read.
            return await ReadDailyStreakSourceAsync(connection, null, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("query daily streak source", ex); }
    }

    public async Task ObserveStreakCollectionAvailabilityAsync(DateOnly today, bool available, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Initialization is awaited before taking the freeze lock, so the lock is never held
        // during setup.
        await _freezeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await ObserveFreezeAvailabilityAsync(connection, transaction, today, available, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("record streak collection availability", ex); }
        finally { _freezeLock.Release(); }
    }

    /// <summary>
    /// The order matters. Activity is computed first without freeze data. The availability
    /// observation then returns the streak start date. The policy is evaluated against the stored
    /// unavailable and protected days, and the stored protected days are reconciled inside one
    /// transaction, so the final summary matches what was committed.
    /// </summary>
    public async Task<DailyStreakSummary> GetDailyStreakSummaryAsync(DateOnly today, bool collectionAvailable, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await _freezeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var source = await ReadDailyStreakSourceAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var activity = DailyStreakProjection.Calculate(source, today, null, null);
            var start = await ObserveFreezeAvailabilityAsync(connection, transaction, today, collectionAvailable, cancellationToken).ConfigureAwait(false);
            var unavailable = await ReadFreezeDatesAsync(connection, transaction, "StreakFreezeUnavailableDays", cancellationToken).ConfigureAwait(false);
            var recorded = await ReadFreezeDatesAsync(connection, transaction, "StreakProtectedDays", cancellationToken).ConfigureAwait(false);
            var result = StreakFreezePolicy.Evaluate(start, today, activity, unavailable, recorded);
            // Previously protected dates that the policy no longer protects are written with
            // false, but only within the window from start to today; dates outside it are left
            // untouched. Example: recorded {D1, D2}, result {D2, D3}, with D1 in the window: D1 is
            // written false, D3 is written true, and D2 is not rewritten.
            foreach (var date in recorded.Except(result.ProtectedDates).Where(date => date <= today && date >= start))
                await WriteFreezeDateAsync(connection, transaction, "StreakProtectedDays", date, false, cancellationToken).ConfigureAwait(false);
            foreach (var date in result.ProtectedDates.Except(recorded))
                await WriteFreezeDateAsync(connection, transaction, "StreakProtectedDays", date, true, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return DailyStreakProjection.Calculate(source, today, result, new DailyStreakObservation(start, unavailable));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("advance streak freezes", ex); }
        finally { _freezeLock.Release(); }
    }

    /// <summary>
    /// Read-only counterpart of GetDailyStreakSummaryAsync: it takes no freeze lock, writes
    /// nothing, and returns a summary with no policy result. The transaction gives the three reads
    /// one consistent view.
    /// </summary>
    public async Task<DailyStreakSummary> GetDailyStreakActivityAsync(DateOnly today, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var source = await ReadDailyStreakSourceAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await using var observationCommand = connection.CreateCommand();
            observationCommand.Transaction = transaction;
            observationCommand.CommandText = "SELECT StartDate FROM StreakFreezeState WHERE Id=1;";
            // The cast with 'as' turns a missing row, or a non-text value, into null, and the
            // start date then falls back to today.
            var rawStart = await observationCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
            var start = rawStart is null
                ? today
                : DateOnly.ParseExact(rawStart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            var unavailable = await ReadFreezeDatesAsync(connection, transaction, "StreakFreezeUnavailableDays", cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return DailyStreakProjection.Calculate(source, today, null, new DailyStreakObservation(start, unavailable));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw WrapFailure("query streak activity", ex); }
    }
}
