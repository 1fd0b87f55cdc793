/*
 * Records failure incidents in a store at most once per derived key for the life of this instance.
 * The failure class is first canonicalized from the error code, then a key is built and claimed in
 * a shared concurrent set before the incident is created and written. If creating or storing
 * throws, the claim is released and the exception rethrown. After a successful write, missing
 * correlation fields are logged as a warning, and errors from that check are swallowed.
 */
using System.Collections.Concurrent;

namespace Lorsabex.Core.Diagnostics;

public sealed class IncidentLifecycleManager : IIncidentLifecycleManager
{
    private readonly IIncidentStore _incidentStore;
    /// <summary>
    /// Only key presence matters; the byte value is ignored, and ordinal comparison keeps keys
    /// case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _recordedKeys = new(StringComparer.Ordinal);

    public IncidentLifecycleManager(IIncidentStore incidentStore)
    {
        _incidentStore = incidentStore ?? throw new ArgumentNullException(nameof(incidentStore));
    }

    public async Task RecordFailureAsync(
        IncidentFailureClass failureClass,
        string userVisibleOutcome,
        LogSeverity severity,
        string? machineErrorCode,
        string summary,
        string? dictationSessionId = null,
        string? dictationOutcome = null,
        string? dedupeKey = null,
        IncidentEvidenceLinks? evidenceLinks = null)
    {
        var canonicalClass = IncidentFailureClassifier.Classify(machineErrorCode, failureClass);
        var incidentKey = BuildIncidentKey(dedupeKey, canonicalClass, userVisibleOutcome, machineErrorCode, dictationSessionId, dictationOutcome);
        // TryAdd is atomic, so among concurrent calls sharing a key only one proceeds; the rest
        // return silently.
        if (!_recordedKeys.TryAdd(incidentKey, 0))
            return;

        try
        {
            var incident = IncidentFactory.Create(
                _incidentStore.AppSessionId,
                dictationSessionId,
                canonicalClass,
                userVisibleOutcome,
                severity,
                machineErrorCode,
                summary,
                dictationOutcome,
                evidenceLinks);

            await _incidentStore.RecordAsync(incident).ConfigureAwait(false);

            try
            {
                ReportCorrelationGapIfNeeded(incident);
            }
            catch
            {
                // Diagnostics must never distort product behavior.
            }
        }
        catch
        {
            // Freeing the key lets a later call with the same key retry the record.
            _recordedKeys.TryRemove(incidentKey, out _);
            throw;
        }
    }

    private static string BuildIncidentKey(
        string? dedupeKey,
        IncidentFailureClass failureClass,
        string userVisibleOutcome,
        string? machineErrorCode,
        string? dictationSessionId,
        string? dictationOutcome)
    {
        // A session id takes priority, so every failure in one dictation session collapses into
        // one incident; " abc " yields "dictation:abc".
        if (!string.IsNullOrWhiteSpace(dictationSessionId))
            return "dictation:" + dictationSessionId.Trim();

        if (!string.IsNullOrWhiteSpace(dedupeKey))
            return "attempt:" + dedupeKey.Trim();

        // Without either id, null outcome and code yield
        // "unscoped|no-outcome|<class>|<outcome>|no-code", deduplicating identical unscoped
        // failures.
        return string.Join(
            "|",
            "unscoped",
            dictationOutcome ?? "no-outcome",
            failureClass,
            userVisibleOutcome,
            machineErrorCode ?? "no-code");
    }

    private static void ReportCorrelationGapIfNeeded(IncidentRecord incident)
    {
        var missing = IncidentCorrelationHealth.GetMissingFields(incident);
        // Complete incidents produce no log entry.
        if (missing.Count == 0)
            return;

        DebugLog.LogDiagnostic(
            "incident_correlation_incomplete",
            "A canonical incident was recorded without all expected correlation evidence.",
            LogSeverity.Warning,
            LogCategory.System,
            nameof(IncidentLifecycleManager),
            "failure",
            "DIAG-CORRELATION-001",
            properties: new Dictionary<string, object?>
            {
                ["missingCorrelationFields"] = missing.ToArray(),
                ["missingCorrelationFieldCount"] = missing.Count
            });
    }
}
