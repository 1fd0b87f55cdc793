using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

public sealed partial class UsageSessionRepository : IUsageSessionRepository, IDisposable
{
    /// <summary>
    /// The version checks are consecutive ifs, not else-ifs, and each block sets version to the
    /// next number, so several steps can run in one call. For example, a version-2 database runs
    /// the 2→3, 3→4 and 4→5 steps in turn, and a new database with user_version 0 runs all five.
    /// </summary>
    private static async Task ApplyMigrationsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var versionCommand = connection.CreateCommand();
        versionCommand.CommandText = "PRAGMA user_version;";
        var versionValue = await versionCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns user_version as a 64-bit integer, so it is converted to int before it is
        // compared.
        var version = Convert.ToInt32(versionValue, CultureInfo.InvariantCulture);
        // A database written by a newer schema is refused rather than opened. 5 is the highest
        // version any step below produces.
        if (version > 5)
        {
            throw new UsageStoreException(
                UsageStoreFailureKind.UnsupportedSchema,
                $"Usage database schema {version} is newer than supported schema {5}.");
        }

        // Base schema. Its CHECK constraints encode the same lifecycle rules as Validate: open
        // rows carry no outcome or failure category, failed or blocked outcomes need a failure
        // category, and every other outcome forbids one.
        if (version == 0)
        {
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            var command = connection.CreateCommand();
            // BeginTransactionAsync returns a DbTransaction, so it is cast. Microsoft.Data.Sqlite
            // rejects a command that runs on a connection with an active transaction unless the
            // command's Transaction is set to that transaction.
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
CREATE TABLE UsageSessions (
    SchemaVersion INTEGER NOT NULL CHECK (SchemaVersion = 1),
    SessionId TEXT PRIMARY KEY NOT NULL,
    RecordingStartedAtUtc TEXT NOT NULL,
    TimeZoneIdAtStart TEXT NOT NULL,
    RecordingStoppedAtUtc TEXT NULL,
    CompletedAtUtc TEXT NULL,
    LifecycleState TEXT NOT NULL CHECK (LifecycleState IN ('open', 'terminal')),
    Outcome TEXT NULL CHECK (Outcome IS NULL OR Outcome IN ('completed', 'empty', 'failed', 'cancelled', 'blocked', 'interrupted')),
    FailureCategory TEXT NULL CHECK (FailureCategory IS NULL OR FailureCategory IN ('microphone-permission', 'microphone-unavailable', 'capture-failed', 'concurrent-audio-session', 'model-unavailable', 'model-initialization', 'transcription', 'insertion', 'policy-blocked', 'resource-exhausted', 'timeout', 'unknown')),
    InsertSucceeded INTEGER NULL CHECK (InsertSucceeded IS NULL OR InsertSucceeded IN (0, 1)),
    CapturedAudioDurationSeconds REAL NULL CHECK (CapturedAudioDurationSeconds IS NULL OR CapturedAudioDurationSeconds >= 0),
    ActiveSpeechDurationSeconds REAL NULL CHECK (ActiveSpeechDurationSeconds IS NULL OR ActiveSpeechDurationSeconds >= 0),
    ProcessedAudioDurationSeconds REAL NULL CHECK (ProcessedAudioDurationSeconds IS NULL OR ProcessedAudioDurationSeconds >= 0),
    WordCount INTEGER NULL CHECK (WordCount IS NULL OR WordCount >= 0),
    CharacterCount INTEGER NULL CHECK (CharacterCount IS NULL OR CharacterCount >= 0),
    TypingBaselineCharactersPerMinute REAL NULL CHECK (TypingBaselineCharactersPerMinute IS NULL OR TypingBaselineCharactersPerMinute > 0),
    TimeSavedSeconds REAL NULL CHECK (TimeSavedSeconds IS NULL OR TimeSavedSeconds >= 0),
    StopToFinalTextMs REAL NULL CHECK (StopToFinalTextMs IS NULL OR StopToFinalTextMs >= 0),
    StopToInsertMs REAL NULL CHECK (StopToInsertMs IS NULL OR StopToInsertMs >= 0),
    AsrProcessingDurationMs REAL NULL CHECK (AsrProcessingDurationMs IS NULL OR AsrProcessingDurationMs >= 0),
    ProcessedAudioRealTimeFactor REAL NULL CHECK (ProcessedAudioRealTimeFactor IS NULL OR ProcessedAudioRealTimeFactor >= 0),
    EngineId TEXT NULL,
    ModelId TEXT NULL,
    BackendId TEXT NULL,
    EffectiveLanguageCode TEXT NULL,
    AppVersion TEXT NULL,
    Precision TEXT NOT NULL CHECK (Precision IN ('exact', 'estimated', 'legacy-reconstructed')),
    CreatedAtUtc TEXT NOT NULL,
    CHECK ((LifecycleState = 'open' AND Outcome IS NULL AND FailureCategory IS NULL) OR (LifecycleState = 'terminal' AND Outcome IS NOT NULL)),
    CHECK ((Outcome IN ('failed', 'blocked') AND FailureCategory IS NOT NULL) OR (Outcome NOT IN ('failed', 'blocked') AND FailureCategory IS NULL) OR Outcome IS NULL)
);
CREATE INDEX IX_UsageSessions_RecordingStartedAtUtc ON UsageSessions (RecordingStartedAtUtc);
CREATE INDEX IX_UsageSessions_Outcome_RecordingStartedAtUtc ON UsageSessions (Outcome, RecordingStartedAtUtc);
CREATE INDEX IX_UsageSessions_ModelId_RecordingStartedAtUtc ON UsageSessions (ModelId, RecordingStartedAtUtc);
CREATE INDEX IX_UsageSessions_EngineId_RecordingStartedAtUtc ON UsageSessions (EngineId, RecordingStartedAtUtc);
CREATE INDEX IX_UsageSessions_BackendId_RecordingStartedAtUtc ON UsageSessions (BackendId, RecordingStartedAtUtc);
CREATE INDEX IX_UsageSessions_Language_RecordingStartedAtUtc ON UsageSessions (EffectiveLanguageCode, RecordingStartedAtUtc);
CREATE INDEX IX_UsageSessions_AppVersion_RecordingStartedAtUtc ON UsageSessions (AppVersion, RecordingStartedAtUtc);
CREATE TABLE UsageLifetimeCarryForwards (
    Metric TEXT PRIMARY KEY NOT NULL CHECK (Metric IN ('word-count', 'active-speech-duration-seconds', 'time-saved-seconds')),
    Value REAL NOT NULL CHECK (Value >= 0),
    Source TEXT NOT NULL CHECK (Source = 'settings-reconciliation'),
    CreatedAtUtc TEXT NOT NULL
);
CREATE TABLE UsageMigrationState (
    MigrationId TEXT PRIMARY KEY NOT NULL,
    CompletedAtUtc TEXT NOT NULL,
    SourceFingerprint TEXT NULL,
    ImportedCount INTEGER NOT NULL CHECK (ImportedCount >= 0),
    SkippedCount INTEGER NOT NULL CHECK (SkippedCount >= 0)
);
PRAGMA user_version=1;
""";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Updating the local version lets the 1→2 block run in this same call.
            version = 1;
        }

        // SQLite cannot change a CHECK constraint in place. This step therefore renames the
        // carry-forward table, recreates it with the new metric list, and copies the rows across,
        // renaming 'active-speech-duration-seconds' to 'captured-audio-duration-seconds'. It then
        // drops the old table and adds UsageReconciliation, which holds one row per metric because
        // Metric is its primary key.
        if (version == 1)
        {
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
ALTER TABLE UsageLifetimeCarryForwards RENAME TO UsageLifetimeCarryForwardsV1;
CREATE TABLE UsageLifetimeCarryForwards (
    Metric TEXT PRIMARY KEY NOT NULL CHECK (Metric IN ('word-count', 'captured-audio-duration-seconds', 'time-saved-seconds')),
    Value REAL NOT NULL CHECK (Value >= 0),
    Source TEXT NOT NULL CHECK (Source = 'settings-reconciliation'),
    CreatedAtUtc TEXT NOT NULL
);
INSERT INTO UsageLifetimeCarryForwards (Metric, Value, Source, CreatedAtUtc)
SELECT CASE Metric WHEN 'active-speech-duration-seconds' THEN 'captured-audio-duration-seconds' ELSE Metric END,
       Value, Source, CreatedAtUtc FROM UsageLifetimeCarryForwardsV1;
DROP TABLE UsageLifetimeCarryForwardsV1;
CREATE TABLE UsageReconciliation (
    Metric TEXT PRIMARY KEY NOT NULL CHECK (Metric IN ('word-count', 'captured-audio-duration-seconds', 'time-saved-seconds')),
    ImportedValue REAL NOT NULL CHECK (ImportedValue >= 0),
    NativeValue REAL NOT NULL CHECK (NativeValue >= 0),
    CoveredValue REAL NOT NULL CHECK (CoveredValue >= 0),
    CumulativeValue REAL NOT NULL CHECK (CumulativeValue >= 0),
    CarryForwardValue REAL NOT NULL CHECK (CarryForwardValue >= 0),
    DiscrepancyValue REAL NOT NULL CHECK (DiscrepancyValue >= 0),
    ReconciledAtUtc TEXT NOT NULL
);
PRAGMA user_version=2;
""";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            version = 2;
        }

        if (version == 2)
        {
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            var tableCommand = connection.CreateCommand();
            tableCommand.Transaction = (SqliteTransaction)transaction;
            tableCommand.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='UsageSessions';";
            // This step checks that UsageSessions exists before it adds a column to it. When the
            // table is absent, only the version number is raised.
            var hasSessions = Convert.ToInt32(await tableCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0;
            var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = hasSessions
                ? "ALTER TABLE UsageSessions ADD COLUMN TargetApplicationId TEXT NULL; PRAGMA user_version=3;"
                : "PRAGMA user_version=3;";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            version = 3;
        }

        // Adds the streak-freeze tables. CHECK (Id=1) limits StreakFreezeState to a single row,
        // and the two day tables hold each local date at most once.
        if (version == 3)
        {
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
CREATE TABLE StreakFreezeState (
    Id INTEGER PRIMARY KEY CHECK (Id=1),
    StartDate TEXT NOT NULL,
    LastObservedDate TEXT NOT NULL,
    CollectionAvailable INTEGER NOT NULL CHECK (CollectionAvailable IN (0, 1)),
    RuleVersion INTEGER NOT NULL CHECK (RuleVersion=1)
);
CREATE TABLE StreakFreezeUnavailableDays (LocalDate TEXT PRIMARY KEY NOT NULL);
CREATE TABLE StreakProtectedDays (LocalDate TEXT PRIMARY KEY NOT NULL);
PRAGMA user_version=4;
""";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            version = 4;
        }

        // Adds the workday-streak tables. WorkdayStreakState is again limited to one row and
        // requires BaselineLongest >= BaselineCurrent. Ledger rows point at
        // WorkdayStreakEventState through a foreign key, which SQLite enforces only when foreign
        // keys are switched on for the connection.
        if (version == 4)
        {
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
CREATE TABLE WorkdayStreakState (
    Id INTEGER PRIMARY KEY CHECK (Id=1),
    BaselineDate TEXT NOT NULL,
    BaselineCurrent INTEGER NOT NULL CHECK (BaselineCurrent >= 0),
    BaselineLongest INTEGER NOT NULL CHECK (BaselineLongest >= BaselineCurrent),
    BaselineCredits INTEGER NOT NULL CHECK (BaselineCredits >= 0),
    BaselineProgress INTEGER NOT NULL CHECK (BaselineProgress >= 0),
    BaselineStarterGranted INTEGER NOT NULL CHECK (BaselineStarterGranted IN (0, 1)),
    PolicyVersion INTEGER NOT NULL,
    QualifyingWords INTEGER NOT NULL,
    MaximumFreezeCredits INTEGER NOT NULL,
    StarterFreezeCredits INTEGER NOT NULL,
    QualifyingDaysPerEarnedFreeze INTEGER NOT NULL,
    SynchronizationGraceTicks INTEGER NOT NULL,
    AtRiskLeadTimeTicks INTEGER NOT NULL,
    CurrentActiveDays INTEGER NOT NULL DEFAULT 0,
    LongestActiveDays INTEGER NOT NULL DEFAULT 0,
    FreezeCredits INTEGER NOT NULL DEFAULT 0,
    ActiveDaysTowardNextFreeze INTEGER NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'NotStarted',
    UpdatedAtUtc TEXT NOT NULL
);
CREATE TABLE WorkdayStreakDays (
    LocalDate TEXT PRIMARY KEY NOT NULL,
    EffectiveTimeZoneId TEXT NOT NULL,
    IsEligible INTEGER NOT NULL CHECK (IsEligible IN (0, 1)),
    RecordedWords INTEGER NOT NULL CHECK (RecordedWords >= 0),
    EvidenceComplete INTEGER NOT NULL CHECK (EvidenceComplete IN (0, 1)),
    CollectionAvailable INTEGER NOT NULL CHECK (CollectionAvailable IN (0, 1)),
    EndUtc TEXT NOT NULL,
    PolicyVersion INTEGER NOT NULL,
    Status TEXT NOT NULL,
    ActiveRunLength INTEGER NOT NULL CHECK (ActiveRunLength >= 0),
    CreditsAfterDay INTEGER NOT NULL CHECK (CreditsAfterDay >= 0)
);
CREATE TABLE WorkdayStreakEventState (
    EventId TEXT PRIMARY KEY NOT NULL,
    LocalDate TEXT NOT NULL,
    EventType TEXT NOT NULL,
    CreditDelta INTEGER NOT NULL,
    PolicyVersion INTEGER NOT NULL,
    IsCurrent INTEGER NOT NULL CHECK (IsCurrent IN (0, 1)),
    TransitionCount INTEGER NOT NULL CHECK (TransitionCount > 0)
);
CREATE TABLE WorkdayStreakLedger (
    Id TEXT PRIMARY KEY NOT NULL,
    EventId TEXT NOT NULL,
    LocalDate TEXT NOT NULL,
    EventType TEXT NOT NULL,
    CreditDelta INTEGER NOT NULL,
    PolicyVersion INTEGER NOT NULL,
    CreatedAtUtc TEXT NOT NULL,
    FOREIGN KEY (EventId) REFERENCES WorkdayStreakEventState(EventId)
);
CREATE INDEX IX_WorkdayStreakLedger_LocalDate ON WorkdayStreakLedger (LocalDate);
PRAGMA user_version=5;
""";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // No version assignment follows because this is the last step.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads six sums in one pass over UsageSessions. Rows with 'legacy-reconstructed' precision
    /// count as imported and every other precision counts as native, for word count, captured audio
    /// seconds and time saved. SUM skips NULL values and returns NULL when no values match, so
    /// COALESCE turns that into 0, and an empty table gives six zeros.
    /// </summary>
    private static async Task<CoveredSums> ReadCoveredSumsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT
    COALESCE(SUM(CASE WHEN Precision='legacy-reconstructed' THEN WordCount END), 0),
    COALESCE(SUM(CASE WHEN Precision!='legacy-reconstructed' THEN WordCount END), 0),
    COALESCE(SUM(CASE WHEN Precision='legacy-reconstructed' THEN CapturedAudioDurationSeconds END), 0),
    COALESCE(SUM(CASE WHEN Precision!='legacy-reconstructed' THEN CapturedAudioDurationSeconds END), 0),
    COALESCE(SUM(CASE WHEN Precision='legacy-reconstructed' THEN TimeSavedSeconds END), 0),
    COALESCE(SUM(CASE WHEN Precision!='legacy-reconstructed' THEN TimeSavedSeconds END), 0)
FROM UsageSessions;
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // An aggregate query with no GROUP BY always returns exactly one row, so a single
        // ReadAsync is enough and its result need not be checked.
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        // The arguments alternate imported, then native, for each metric in the column order of
        // the query. Integer word-count sums are read as doubles.
        return new CoveredSums(
            reader.GetDouble(0), reader.GetDouble(1),
            reader.GetDouble(2), reader.GetDouble(3),
            reader.GetDouble(4), reader.GetDouble(5));
    }

    /// <summary>
    /// covered is imported + native, and the signed gap to cumulative is split into two
    /// non-negative parts, so at most one of them is non-zero. For example, imported 300 and native
    /// 500 with cumulative 1000 give covered 800, carry-forward 200 and discrepancy 0. A cumulative
    /// of 700 gives carry-forward 0 and discrepancy 100.
    /// </summary>
    private static UsageMetricReconciliation BuildReconciliation(
        string metric,
        double imported,
        double native,
        double cumulative)
    {
        var covered = imported + native;
        var difference = cumulative - covered;
        return new UsageMetricReconciliation(
            metric,
            imported,
            native,
            covered,
            cumulative,
            Math.Max(0, difference),
            Math.Max(0, -difference));
    }

    /// <summary>
    /// Writes a reconciliation row and, in the same command and transaction, a carry-forward row
    /// only when the carry-forward is above zero; the INSERT ... SELECT ... WHERE produces no row
    /// otherwise. Metric is the primary key in both tables, so writing a metric that already has a
    /// row fails with a constraint error.
    /// </summary>
    private static async Task WriteReconciliationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        UsageMetricReconciliation reconciliation,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO UsageReconciliation (Metric, ImportedValue, NativeValue, CoveredValue, CumulativeValue, CarryForwardValue, DiscrepancyValue, ReconciledAtUtc)
VALUES ($metric, $imported, $native, $covered, $cumulative, $carry, $discrepancy, $at);
INSERT INTO UsageLifetimeCarryForwards (Metric, Value, Source, CreatedAtUtc)
SELECT $metric, $carry, 'settings-reconciliation', $at WHERE $carry > 0;
""";
        // Both statements share the $metric and $carry parameters, so the two rows cannot disagree
        // on either value.
        command.Parameters.AddWithValue("$metric", reconciliation.Metric);
        command.Parameters.AddWithValue("$imported", reconciliation.ImportedValue);
        command.Parameters.AddWithValue("$native", reconciliation.NativeValue);
        command.Parameters.AddWithValue("$covered", reconciliation.CoveredValue);
        command.Parameters.AddWithValue("$cumulative", reconciliation.CumulativeValue);
        command.Parameters.AddWithValue("$carry", reconciliation.CarryForwardValue);
        command.Parameters.AddWithValue("$discrepancy", reconciliation.DiscrepancyValue);
        // The time is read once, so the reconciliation row and the carry-forward row get the same
        // timestamp.
        command.Parameters.AddWithValue("$at", Format(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every stored reconciliation ordered by metric name, or an empty list when none has
    /// been written. The columns are read in the same order that BuildReconciliation passes to the
    /// constructor.
    /// </summary>
    private static async Task<IReadOnlyList<UsageMetricReconciliation>> ReadReconciliationsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT Metric, ImportedValue, NativeValue, CoveredValue, CumulativeValue, CarryForwardValue, DiscrepancyValue FROM UsageReconciliation ORDER BY Metric;";
        var values = new List<UsageMetricReconciliation>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            values.Add(new UsageMetricReconciliation(
                reader.GetString(0),
                reader.GetDouble(1),
                reader.GetDouble(2),
                reader.GetDouble(3),
                reader.GetDouble(4),
                reader.GetDouble(5),
                reader.GetDouble(6)));
        }

        return values;
    }

    /// <summary>
    /// Turns null, NaN, infinities and negative numbers into null, and passes every other value
    /// through unchanged. For example, -1.5 becomes null, while 0 and 2.0 are returned as they are.
    /// </summary>
    private static double? NormalizeNonNegative(double? value) =>
        value is { } finite && double.IsFinite(finite) && finite >= 0 ? finite : null;

    /// <summary>
    /// Identifies a source file by its full path, byte length and last-write time in UTC ticks,
    /// joined with '|' and hashed with SHA-256 into 64 lowercase hex characters. File contents are
    /// not read, so moving, resizing or re-saving the file changes the fingerprint even when the
    /// contents are the same. FileInfo.Length throws if the file does not exist.
    /// </summary>
    private static string CreateSourceFingerprint(string path)
    {
        var info = new FileInfo(path);
        var material = $"{Path.GetFullPath(path)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// Checks in code the rules the table constraints enforce, plus rules the schema cannot
    /// express: UTC offsets, a time-zone ID that resolves on this machine, timestamp order and
    /// length limits. The checks run in a fixed order and the first one that fails decides the
    /// message.
    /// </summary>
    private static void Validate(UsageSessionRecord session)
    {
        if (string.IsNullOrWhiteSpace(session.SessionId) || session.SessionId.Length > 128)
        {
            throw Invalid("Session ID must contain 1-128 characters.");
        }

        // The offset must be exactly zero. An instant given with a +02:00 offset is rejected, not
        // converted, even though it names the same moment.
        if (session.RecordingStartedAtUtc.Offset != TimeSpan.Zero ||
            session.CreatedAtUtc.Offset != TimeSpan.Zero ||
            session.RecordingStoppedAtUtc is { } stopped && stopped.Offset != TimeSpan.Zero ||
            session.CompletedAtUtc is { } completed && completed.Offset != TimeSpan.Zero)
        {
            throw Invalid("Usage timestamps must be UTC instants.");
        }

        if (string.IsNullOrWhiteSpace(session.TimeZoneIdAtStart) || session.TimeZoneIdAtStart.Length > 128)
        {
            throw Invalid("A timezone ID is required.");
        }

        try
        {
            // The ID is resolved against the time zones known to the local system, and the result
            // is discarded. Only whether the lookup throws matters here.
            _ = TimeZoneInfo.FindSystemTimeZoneById(session.TimeZoneIdAtStart);
        }
        catch (TimeZoneNotFoundException)
        {
            throw Invalid("The timezone ID is not recognized.");
        }
        catch (InvalidTimeZoneException)
        {
            throw Invalid("The timezone ID is invalid.");
        }

        // Stop and completion times are each compared with the start time only, and a value equal
        // to the start passes.
        if (session.RecordingStoppedAtUtc is { } stoppedAt && stoppedAt < session.RecordingStartedAtUtc ||
            session.CompletedAtUtc is { } completedAt && completedAt < session.RecordingStartedAtUtc)
        {
            throw Invalid("Usage lifecycle timestamps are out of order.");
        }

        if (session.LifecycleState == UsageLifecycleState.Open &&
            (session.Outcome is not null || session.FailureCategory is not null))
        {
            throw Invalid("Open usage sessions cannot have terminal outcome fields.");
        }

        if (session.LifecycleState == UsageLifecycleState.Terminal && session.Outcome is null)
        {
            throw Invalid("Terminal usage sessions require an outcome.");
        }

        // A null outcome makes failureRequired false, so this also rejects a failure category on
        // an open session. For example, a Cancelled outcome with a Timeout category fails here,
        // and so does a Failed outcome with no category.
        var failureRequired = session.Outcome is UsageSessionOutcome.Failed or UsageSessionOutcome.Blocked;
        if (failureRequired != session.FailureCategory.HasValue)
        {
            throw Invalid("Failure category eligibility does not match the terminal outcome.");
        }

        // Null measurements pass. Zero is allowed, matching the columns' >= 0 checks.
        ValidateNonNegative(session.CapturedAudioDurationSeconds, nameof(session.CapturedAudioDurationSeconds));
        ValidateNonNegative(session.ActiveSpeechDurationSeconds, nameof(session.ActiveSpeechDurationSeconds));
        ValidateNonNegative(session.ProcessedAudioDurationSeconds, nameof(session.ProcessedAudioDurationSeconds));
        ValidateNonNegative(session.TimeSavedSeconds, nameof(session.TimeSavedSeconds));
        ValidateNonNegative(session.StopToFinalTextMs, nameof(session.StopToFinalTextMs));
        ValidateNonNegative(session.StopToInsertMs, nameof(session.StopToInsertMs));
        ValidateNonNegative(session.AsrProcessingDurationMs, nameof(session.AsrProcessingDurationMs));
        ValidateNonNegative(session.ProcessedAudioRealTimeFactor, nameof(session.ProcessedAudioRealTimeFactor));
        // A null count makes its comparison false, so missing counts pass.
        if (session.WordCount < 0 || session.CharacterCount < 0)
        {
            throw Invalid("Usage counts cannot be negative.");
        }

        // The typing baseline must be above zero, not just non-negative, which matches the
        // column's > 0 check.
        if (session.TypingBaselineCharactersPerMinute is { } baseline &&
            (!double.IsFinite(baseline) || baseline <= 0))
        {
            throw Invalid("Typing baseline must be a positive finite value.");
        }

        // Identifier fields are only limited in length. Null, empty and whitespace values are all
        // accepted.
        ValidateOptionalText(session.EngineId, nameof(session.EngineId));
        ValidateOptionalText(session.ModelId, nameof(session.ModelId));
        ValidateOptionalText(session.BackendId, nameof(session.BackendId));
        ValidateOptionalText(session.EffectiveLanguageCode, nameof(session.EffectiveLanguageCode));
        ValidateOptionalText(session.AppVersion, nameof(session.AppVersion));
        ValidateOptionalText(session.TargetApplicationId, nameof(session.TargetApplicationId));
    }

    /// <summary>
    /// Null passes, as do zero and positive finite values. NaN, either infinity or any negative
    /// number throws, and the message carries the field name.
    /// </summary>
    private static void ValidateNonNegative(double? value, string name)
    {
        if (value is { } finite && (!double.IsFinite(finite) || finite < 0))
        {
            throw Invalid($"{name} must be a non-negative finite value.");
        }
    }

    /// <summary>
    /// Null passes, and a non-null value must have a zero offset.
    /// </summary>
    private static void ValidateUtcBoundary(DateTimeOffset? value, string name)
    {
        if (value is not null && value.Value.Offset != TimeSpan.Zero)
        {
            throw Invalid($"{name} must be UTC when provided.");
        }
    }

    private static void ValidateOptionalText(string? value, string name)
    {
        // For a null value the lifted comparison with 128 is false, so null passes.
        if (value?.Length > 128)
        {
            throw Invalid($"{name} cannot exceed 128 characters.");
        }
    }

    /// <summary>
    /// The helper builds the exception and callers throw it themselves, so the stack trace begins
    /// at each failing check.
    /// </summary>
    private static UsageStoreException Invalid(string message) =>
        new(UsageStoreFailureKind.InvalidRecord, message);
}
