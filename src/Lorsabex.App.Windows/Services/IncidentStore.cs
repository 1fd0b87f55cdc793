/*
 * Stores diagnostic incident records in a local SQLite database and reads them back with optional
 * filters. The constructor creates or upgrades the Incidents table first, and each later method
 * then opens its own short-lived connection against that schema. RecordAsync inserts one row and
 * then raises IncidentRecorded. QueryAsync and GetRecentAsync rebuild records from rows, newest
 * first. AttachSupportBundleAsync stamps a support bundle ID onto existing rows inside one
 * transaction. Times and enum values are stored as text, and the optional evidence links are split
 * across three nullable columns.
 */
using System.Text;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Services;

public sealed class IncidentStore : IIncidentStore, IIncidentSupportBundleLinker
{
    private readonly string _dbPath;
    private readonly string _connectionString;

    public IncidentStore(string appSessionId, string? dbPath = null)
    {
        AppSessionId = appSessionId ?? throw new ArgumentNullException(nameof(appSessionId));
        _dbPath = dbPath ?? GetDefaultDbPath();
        // The connection string holds only the file path; every method builds a new connection
        // from it and disposes that connection before returning.
        _connectionString = $"Data Source={_dbPath}";
        // The schema setup runs synchronously here, so the table exists before any async method
        // can run; SQLite errors surface as constructor exceptions.
        InitializeDatabase();
    }

    /// <summary>
    /// Required at construction, but the rows that RecordAsync writes take their session ID from
    /// each incident.
    /// </summary>
    public string AppSessionId { get; }

    /// <summary>
    /// Raised only after the insert succeeds; a failed insert throws before handlers run.
    /// </summary>
    public event EventHandler<IncidentRecord>? IncidentRecorded;

    /// <summary>
    /// Returns only the IDs that matched an existing row. For example, ["a", "a", " ", "b"] with
    /// only row "a" present returns ["a"].
    /// </summary>
    public async Task<IReadOnlyCollection<string>> AttachSupportBundleAsync(
        IReadOnlyCollection<string> incidentIds,
        string supportBundleId)
    {
        ArgumentNullException.ThrowIfNull(incidentIds);

        if (string.IsNullOrWhiteSpace(supportBundleId))
        {
            throw new ArgumentException("Support bundle ID is required.", nameof(supportBundleId));
        }

        // Blank IDs are dropped and duplicates are removed with ordinal comparison, so "A" and "a"
        // both stay and are tried separately.
        var ids = incidentIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0)
        {
            // With nothing to link, the method returns without touching the database.
            return Array.Empty<string>();
        }

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // All updates commit together; if an exception leaves before Commit, disposing the
        // transaction discards the partial updates.
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE Incidents SET SupportBundleId = $supportBundleId WHERE IncidentId = $incidentId;
        """;
        command.Parameters.Add("$supportBundleId", SqliteType.Text).Value = supportBundleId;
        // One prepared command is reused for every ID; only this parameter's value changes per
        // iteration.
        var incidentIdParameter = command.Parameters.Add("$incidentId", SqliteType.Text);

        var linkedIncidentIds = new List<string>(ids.Length);
        foreach (var incidentId in ids)
        {
            incidentIdParameter.Value = incidentId;
            // IncidentId is the primary key, so at most one row matches. A row that already has a
            // bundle ID is overwritten and still counted.
            if (await command.ExecuteNonQueryAsync() == 1)
            {
                linkedIncidentIds.Add(incidentId);
            }
        }

        transaction.Commit();
        return linkedIncidentIds;
    }

    /// <summary>
    /// A duplicate IncidentId violates the primary key, so ExecuteNonQueryAsync throws and no event
    /// is raised.
    /// </summary>
    public async Task RecordAsync(IncidentRecord incident)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO Incidents (
                IncidentId,
                IncidentTimeUtc,
                IncidentState,
                PrimaryFailureClass,
                UserVisibleOutcome,
                Severity,
                AppVersion,
                ReleaseChannel,
                OsVersion,
                OsBuild,
                AppSessionId,
                DictationSessionId,
                MachineErrorCode,
                DictationOutcome,
                Summary,
                DiagnosticEventNames,
                MetricsCorrelationId,
                SupportBundleId
            )
            VALUES (
                $incidentId,
                $incidentTimeUtc,
                $incidentState,
                $primaryFailureClass,
                $userVisibleOutcome,
                $severity,
                $appVersion,
                $releaseChannel,
                $osVersion,
                $osBuild,
                $appSessionId,
                $dictationSessionId,
                $machineErrorCode,
                $dictationOutcome,
                $summary,
                $diagnosticEventNames,
                $metricsCorrelationId,
                $supportBundleId
            );
        """;

        command.Parameters.AddWithValue("$incidentId", incident.IncidentId);
        // Round-trip "O" text is also what QueryAsync sorts and compares as strings, so the order
        // matches time order only when stored values share one offset, such as UTC.
        command.Parameters.AddWithValue("$incidentTimeUtc", incident.IncidentTimeUtc.ToString("O"));
        // Enums are stored by member name so that QueryAsync can rebuild them with Enum.Parse;
        // renaming a member makes older rows unreadable.
        command.Parameters.AddWithValue("$incidentState", incident.IncidentState.ToString());
        command.Parameters.AddWithValue("$primaryFailureClass", incident.PrimaryFailureClass.ToString());
        command.Parameters.AddWithValue("$userVisibleOutcome", incident.UserVisibleOutcome);
        command.Parameters.AddWithValue("$severity", incident.Severity.ToString());
        command.Parameters.AddWithValue("$appVersion", incident.AppVersion);
        command.Parameters.AddWithValue("$releaseChannel", incident.ReleaseChannel);
        command.Parameters.AddWithValue("$osVersion", incident.OsVersion);
        command.Parameters.AddWithValue("$osBuild", incident.OsBuild);
        command.Parameters.AddWithValue("$appSessionId", incident.AppSessionId);
        // Null optional fields become DBNull so the column holds SQL NULL, which QueryAsync reads
        // back as null.
        command.Parameters.AddWithValue("$dictationSessionId", (object?)incident.DictationSessionId ?? DBNull.Value);
        command.Parameters.AddWithValue("$machineErrorCode", (object?)incident.MachineErrorCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$dictationOutcome", (object?)incident.DictationOutcome ?? DBNull.Value);
        command.Parameters.AddWithValue("$summary", (object?)incident.Summary ?? DBNull.Value);
        // Event names are stored as a JSON array, for example ["x","y"], only when the list is
        // non-empty. An empty or missing list is stored as NULL and reads back as null.
        command.Parameters.AddWithValue("$diagnosticEventNames", incident.EvidenceLinks?.DiagnosticEventNames is { Count: > 0 } diagnosticEventNames
            ? System.Text.Json.JsonSerializer.Serialize(diagnosticEventNames)
            : DBNull.Value);
        command.Parameters.AddWithValue("$metricsCorrelationId", (object?)incident.EvidenceLinks?.MetricsCorrelationId ?? DBNull.Value);
        command.Parameters.AddWithValue("$supportBundleId", (object?)incident.EvidenceLinks?.SupportBundleId ?? DBNull.Value);

        await command.ExecuteNonQueryAsync();
        IncidentRecorded?.Invoke(this, incident);
    }

    /// <summary>
    /// Builds a query from the limit alone and returns up to that many of the newest incidents.
    /// </summary>
    public async Task<IReadOnlyList<IncidentRecord>> GetRecentAsync(int limit = 20)
    {
        return await QueryAsync(new IncidentQuery(limit));
    }

    /// <summary>
    /// Each WHERE clause is skipped when its parameter is NULL, so a null field on the query means
    /// that column is not filtered.
    /// </summary>
    public async Task<IReadOnlyList<IncidentRecord>> QueryAsync(IncidentQuery query)
    {
        var incidents = new List<IncidentRecord>();

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT
                IncidentId,
                IncidentTimeUtc,
                IncidentState,
                PrimaryFailureClass,
                UserVisibleOutcome,
                Severity,
                AppVersion,
                ReleaseChannel,
                OsVersion,
                OsBuild,
                AppSessionId,
                DictationSessionId,
                MachineErrorCode,
                DictationOutcome,
                Summary,
                DiagnosticEventNames,
                MetricsCorrelationId,
                SupportBundleId
            FROM Incidents
            WHERE ($sinceUtc IS NULL OR IncidentTimeUtc >= $sinceUtc)
              AND ($failureClass IS NULL OR PrimaryFailureClass = $failureClass)
              AND ($appVersion IS NULL OR AppVersion = $appVersion)
              AND ($machineErrorCode IS NULL OR MachineErrorCode = $machineErrorCode)
              AND ($dictationOutcome IS NULL OR DictationOutcome = $dictationOutcome)
            ORDER BY IncidentTimeUtc DESC
            LIMIT $limit;
        """;

        // The "O" format used here is the same one RecordAsync writes, so the text comparison with
        // IncidentTimeUtc lines up.
        command.Parameters.AddWithValue("$sinceUtc", (object?)query.SinceUtc?.ToString("O") ?? DBNull.Value);
        command.Parameters.AddWithValue("$failureClass", (object?)query.FailureClass?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$appVersion", (object?)query.AppVersion ?? DBNull.Value);
        command.Parameters.AddWithValue("$machineErrorCode", (object?)query.MachineErrorCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$dictationOutcome", (object?)query.DictationOutcome ?? DBNull.Value);
        // In SQLite a limit of zero returns no rows, and a negative limit returns all matching
        // rows.
        command.Parameters.AddWithValue("$limit", query.Limit);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The reader ordinals follow the SELECT column order, so any change to the SELECT
            // needs matching index changes here and in ReadEvidenceLinks for columns 15 to 17.
            incidents.Add(new IncidentRecord(
                reader.GetString(0),
                DateTimeOffset.Parse(reader.GetString(1)),
                Enum.Parse<IncidentState>(reader.GetString(2)),
                Enum.Parse<IncidentFailureClass>(reader.GetString(3)),
                reader.GetString(4),
                Enum.Parse<LogSeverity>(reader.GetString(5)),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetString(9),
                reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetString(12),
                reader.IsDBNull(13) ? null : reader.GetString(13),
                reader.IsDBNull(14) ? null : reader.GetString(14),
                ReadEvidenceLinks(reader)));
        }

        return incidents;
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS leaves an existing older table as it is, so the columns it may
    /// lack are added afterwards one at a time.
    /// </summary>
    private void InitializeDatabase()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS Incidents (
                IncidentId TEXT PRIMARY KEY,
                IncidentTimeUtc TEXT NOT NULL,
                IncidentState TEXT NOT NULL,
                PrimaryFailureClass TEXT NOT NULL,
                UserVisibleOutcome TEXT NOT NULL,
                Severity TEXT NOT NULL,
                AppVersion TEXT NOT NULL,
                ReleaseChannel TEXT NOT NULL,
                OsVersion TEXT NOT NULL,
                OsBuild TEXT NOT NULL,
                AppSessionId TEXT NOT NULL,
                DictationSessionId TEXT NULL,
                MachineErrorCode TEXT NULL,
                DictationOutcome TEXT NULL,
                Summary TEXT NULL,
                DiagnosticEventNames TEXT NULL,
                MetricsCorrelationId TEXT NULL,
                SupportBundleId TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_Incidents_IncidentTimeUtc ON Incidents (IncidentTimeUtc DESC);
            CREATE INDEX IF NOT EXISTS IX_Incidents_PrimaryFailureClass ON Incidents (PrimaryFailureClass);
            CREATE INDEX IF NOT EXISTS IX_Incidents_MachineErrorCode ON Incidents (MachineErrorCode);
        """;
        command.ExecuteNonQuery();

        // Each call checks for the column and runs its ALTER only when the column is absent, so
        // repeated startups are no-ops.
        EnsureColumnExists(connection, "Incidents", "DictationOutcome", "ALTER TABLE Incidents ADD COLUMN DictationOutcome TEXT NULL;");
        EnsureColumnExists(connection, "Incidents", "DiagnosticEventNames", "ALTER TABLE Incidents ADD COLUMN DiagnosticEventNames TEXT NULL;");
        EnsureColumnExists(connection, "Incidents", "MetricsCorrelationId", "ALTER TABLE Incidents ADD COLUMN MetricsCorrelationId TEXT NULL;");
        EnsureColumnExists(connection, "Incidents", "SupportBundleId", "ALTER TABLE Incidents ADD COLUMN SupportBundleId TEXT NULL;");

        // This index is created only after EnsureColumnExists, because on an older table without
        // DictationOutcome, creating it in the first batch would fail.
        command.CommandText = """
            CREATE INDEX IF NOT EXISTS IX_Incidents_DictationOutcome ON Incidents (DictationOutcome);
        """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Mirrors how RecordAsync splits the evidence links and returns null when all three columns
    /// are NULL. For example, a row with only MetricsCorrelationId set yields links with null event
    /// names and a null bundle ID.
    /// </summary>
    private static IncidentEvidenceLinks? ReadEvidenceLinks(SqliteDataReader reader)
    {
        IReadOnlyList<string>? diagnosticEventNames = reader.IsDBNull(15)
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<IReadOnlyList<string>>(reader.GetString(15));
        string? metricsCorrelationId = reader.IsDBNull(16) ? null : reader.GetString(16);
        string? supportBundleId = reader.IsDBNull(17) ? null : reader.GetString(17);

        return diagnosticEventNames is not null || metricsCorrelationId is not null || supportBundleId is not null
            ? new IncidentEvidenceLinks(diagnosticEventNames, metricsCorrelationId, supportBundleId)
            : null;
    }

    /// <summary>
    /// The path is fixed under the roaming application data folder. CreateDirectory does nothing
    /// when the folder already exists, so calling it on every construction is harmless.
    /// </summary>
    private static string GetDefaultDbPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var lorsabexDir = Path.Combine(appData, "Lorsabex", "Diagnostics");
        Directory.CreateDirectory(lorsabexDir);
        return Path.Combine(lorsabexDir, "incidents.db");
    }

    private static void EnsureColumnExists(SqliteConnection connection, string tableName, string columnName, string alterSql)
    {
        using var command = connection.CreateCommand();
        // tableName is placed into the SQL text as is; the only callers pass the fixed name
        // Incidents.
        command.CommandText = $"PRAGMA table_info({tableName});";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        reader.Close();

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = alterSql;
        alterCommand.ExecuteNonQuery();
    }
}
