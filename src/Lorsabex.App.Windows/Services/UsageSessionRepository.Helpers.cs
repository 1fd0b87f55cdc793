using System.Globalization;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

/// <summary>Row binding, reading and workday-state helpers the other repository pieces share.</summary>
public sealed partial class UsageSessionRepository
{
    public async Task<WorkdayStreakResult> AdvanceWorkdayStreakAsync(
        IReadOnlyList<WorkdayStreakInput> observedDays,
        DateTimeOffset nowUtc,
        WorkdayStreakSeed? migrationSeed = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(observedDays);
        if (observedDays.Count == 0 || nowUtc.Offset != TimeSpan.Zero)
            throw Invalid("Workday streak advancement requires observed days and a UTC instant.");
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var state = await ReadWorkdayStateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            if (state is null)
            {
                state = new StoredWorkdayState(
                    observedDays.Min(day => day.LocalDate).AddDays(-1),
                    migrationSeed ?? WorkdayStreakSeed.Empty,
                    WorkdayStreakPolicy.Mvp);
                await InsertWorkdayStateAsync(connection, transaction, state, nowUtc, cancellationToken).ConfigureAwait(false);
            }
            else if (migrationSeed is not null)
            {
                throw Invalid("A migration seed cannot be supplied after workday activation.");
            }

            var days = (await ReadWorkdayDaysAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
                .ToDictionary(day => day.LocalDate);
            foreach (var day in observedDays.Where(day => day.LocalDate > state.BaselineDate))
                days[day.LocalDate] = day;
            var facts = days.Values.OrderBy(day => day.LocalDate).ToArray();
            var result = WorkdayStreakEngine.Calculate(facts, nowUtc, state.Policy, state.BaselineSeed);
            await PersistWorkdayResultAsync(connection, transaction, facts, result, state.BaselineSeed, state.Policy, nowUtc, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (UsageStoreException) { throw; }
        catch (Exception ex) { throw WrapFailure("advance the workday streak in", ex); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _initializationLock.Dispose();
        _freezeLock.Dispose();
        _workdayUsageLock.Dispose();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    private static string GetDefaultDbPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var lorsabexPath = Path.Combine(appData, "Lorsabex");
        Directory.CreateDirectory(lorsabexPath);
        return Path.Combine(lorsabexPath, "usage.db");
    }

    private static UsageStoreException WrapFailure(string operation, Exception exception)
    {
        var kind = exception switch
        {
            SqliteException { SqliteErrorCode: 5 or 6 } => UsageStoreFailureKind.DatabaseBusy,
            SqliteException { SqliteErrorCode: 11 or 26 } => UsageStoreFailureKind.CorruptDatabase,
            IOException or UnauthorizedAccessException => UsageStoreFailureKind.StorageUnavailable,
            _ => UsageStoreFailureKind.Unknown
        };
        return new UsageStoreException(kind, $"Unable to {operation} the personal usage store.", exception);
    }

    private static string Format(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static void Add(SqliteCommand command, string name, object? value) =>
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);

    private static void Bind(SqliteCommand command, UsageSessionRecord session)
    {
        command.Parameters.AddWithValue("$sessionId", session.SessionId);
        command.Parameters.AddWithValue("$started", Format(session.RecordingStartedAtUtc));
        command.Parameters.AddWithValue("$timeZone", session.TimeZoneIdAtStart);
        Add(command, "$stopped", session.RecordingStoppedAtUtc is { } stopped ? Format(stopped) : null);
        Add(command, "$completed", session.CompletedAtUtc is { } completed ? Format(completed) : null);
        command.Parameters.AddWithValue("$state", session.LifecycleState == UsageLifecycleState.Open ? "open" : "terminal");
        Add(command, "$outcome", session.Outcome is { } outcome ? Kebab(outcome.ToString()) : null);
        Add(command, "$failure", session.FailureCategory is { } failure ? Kebab(failure.ToString()) : null);
        Add(command, "$insertSucceeded", session.InsertSucceeded is { } inserted ? (inserted ? 1 : 0) : null);
        Add(command, "$captured", session.CapturedAudioDurationSeconds);
        Add(command, "$active", session.ActiveSpeechDurationSeconds);
        Add(command, "$processed", session.ProcessedAudioDurationSeconds);
        Add(command, "$words", session.WordCount);
        Add(command, "$characters", session.CharacterCount);
        Add(command, "$typingWpm", session.TypingBaselineCharactersPerMinute);
        Add(command, "$timeSaved", session.TimeSavedSeconds);
        Add(command, "$stopToFinal", session.StopToFinalTextMs);
        Add(command, "$stopToInsert", session.StopToInsertMs);
        Add(command, "$asrMs", session.AsrProcessingDurationMs);
        Add(command, "$rtf", session.ProcessedAudioRealTimeFactor);
        Add(command, "$engine", session.EngineId);
        Add(command, "$model", session.ModelId);
        Add(command, "$backend", session.BackendId);
        Add(command, "$language", session.EffectiveLanguageCode);
        Add(command, "$appVersion", session.AppVersion);
        command.Parameters.AddWithValue("$precision", Kebab(session.Precision.ToString()));
        command.Parameters.AddWithValue("$created", Format(session.CreatedAtUtc));
        Add(command, "$targetApplication", session.TargetApplicationId);
    }

    /// <summary>Reads one row in <see cref="SelectColumns"/> order.</summary>
    private static UsageSessionRecord Read(SqliteDataReader reader) => new(
        reader.GetString(0),
        ParseTimestamp(reader.GetString(1)),
        reader.GetString(2),
        reader.GetString(3) == "open" ? UsageLifecycleState.Open : UsageLifecycleState.Terminal,
        reader.IsDBNull(4) ? null : Enum.Parse<UsageSessionOutcome>(reader.GetString(4).Replace("-", ""), true),
        ParseTimestamp(reader.GetString(5)),
        OptionalTimestamp(reader, 6),
        OptionalTimestamp(reader, 7),
        reader.IsDBNull(8) ? null : Enum.Parse<UsageFailureCategory>(reader.GetString(8).Replace("-", ""), true),
        reader.IsDBNull(9) ? null : reader.GetInt32(9) != 0,
        OptionalDouble(reader, 10),
        OptionalDouble(reader, 11),
        OptionalDouble(reader, 12),
        OptionalInt(reader, 13),
        OptionalInt(reader, 14),
        OptionalDouble(reader, 15),
        OptionalDouble(reader, 16),
        OptionalDouble(reader, 17),
        OptionalDouble(reader, 18),
        OptionalDouble(reader, 19),
        OptionalDouble(reader, 20),
        OptionalString(reader, 21),
        OptionalString(reader, 22),
        OptionalString(reader, 23),
        OptionalString(reader, 24),
        OptionalString(reader, 25),
        ParsePrecision(reader.GetString(26)),
        OptionalString(reader, 27));

    private static string Kebab(string name) =>
        string.Concat(name.Select((c, i) => char.IsUpper(c) && i > 0 ? "-" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));

    private static UsageRecordPrecision ParsePrecision(string value) =>
        Enum.Parse<UsageRecordPrecision>(value.Replace("-", ""), true);

    private static DateTimeOffset? OptionalTimestamp(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ParseTimestamp(reader.GetString(ordinal));

    private static int? OptionalInt(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    private static double? OptionalDouble(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetDouble(ordinal);

    private static string? OptionalString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private static async Task<UsageSessionRecord?> GetByIdCoreAsync(
        SqliteConnection connection,
        string sessionId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE SessionId = $sessionId;";
        command.Parameters.AddWithValue("$sessionId", sessionId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? Read(reader) : null;
    }

    private static async Task<StoredWorkdayState?> ReadWorkdayStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT BaselineDate, BaselineCurrent, BaselineLongest, BaselineCredits, BaselineProgress,
       BaselineStarterGranted, PolicyVersion, QualifyingWords, MaximumFreezeCredits,
       StarterFreezeCredits, QualifyingDaysPerEarnedFreeze, SynchronizationGraceTicks, AtRiskLeadTimeTicks
FROM WorkdayStreakState WHERE Id=1;
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
        return new StoredWorkdayState(
            DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture),
            new WorkdayStreakSeed(reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5) != 0),
            new WorkdayStreakPolicy(reader.GetInt32(6), reader.GetInt32(7), reader.GetInt32(8), reader.GetInt32(9), reader.GetInt32(10),
                TimeSpan.FromTicks(reader.GetInt64(11)), TimeSpan.FromTicks(reader.GetInt64(12))));
    }

    private static async Task InsertWorkdayStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        StoredWorkdayState state,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO WorkdayStreakState
  (Id, BaselineDate, BaselineCurrent, BaselineLongest, BaselineCredits, BaselineProgress,
   BaselineStarterGranted, PolicyVersion, QualifyingWords, MaximumFreezeCredits,
   StarterFreezeCredits, QualifyingDaysPerEarnedFreeze, SynchronizationGraceTicks,
   AtRiskLeadTimeTicks, CurrentActiveDays, LongestActiveDays, FreezeCredits,
   ActiveDaysTowardNextFreeze, UpdatedAtUtc)
VALUES (1, $date, $current, $longest, $credits, $progress, $starter, $version, $words,
        $maximum, $starterCredits, $perFreeze, $grace, $lead, $current, $longest, $credits,
        $progress, $now);
""";
        var seed = state.BaselineSeed;
        var policy = state.Policy;
        command.Parameters.AddWithValue("$date", DayText(state.BaselineDate));
        command.Parameters.AddWithValue("$current", seed.CurrentActiveDays);
        command.Parameters.AddWithValue("$longest", seed.LongestActiveDays);
        command.Parameters.AddWithValue("$credits", seed.FreezeCredits);
        command.Parameters.AddWithValue("$progress", seed.ActiveDaysTowardNextFreeze);
        command.Parameters.AddWithValue("$starter", seed.StarterGranted ? 1 : 0);
        command.Parameters.AddWithValue("$version", policy.Version);
        command.Parameters.AddWithValue("$words", policy.QualifyingWords);
        command.Parameters.AddWithValue("$maximum", policy.MaximumFreezeCredits);
        command.Parameters.AddWithValue("$starterCredits", policy.StarterFreezeCredits);
        command.Parameters.AddWithValue("$perFreeze", policy.QualifyingDaysPerEarnedFreeze);
        command.Parameters.AddWithValue("$grace", policy.SynchronizationGrace.Ticks);
        command.Parameters.AddWithValue("$lead", policy.AtRiskLeadTime.Ticks);
        command.Parameters.AddWithValue("$now", Format(nowUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<WorkdayStreakInput>> ReadWorkdayDaysAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT LocalDate, EffectiveTimeZoneId, IsEligible, RecordedWords, EvidenceComplete, EndUtc, CollectionAvailable
FROM WorkdayStreakDays ORDER BY LocalDate;
""";
        var days = new List<WorkdayStreakInput>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            days.Add(new WorkdayStreakInput(
                DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                reader.GetString(1),
                reader.GetInt32(2) != 0,
                reader.GetInt64(3),
                reader.GetInt32(4) != 0,
                ParseTimestamp(reader.GetString(5)),
                reader.GetInt32(6) != 0));
        }

        return days;
    }
}
