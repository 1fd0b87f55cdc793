/*
 * Lists the correlation links an incident record lacks as camel-case field names; an empty list
 * means nothing is missing.
 */
namespace Lorsabex.Core.Diagnostics;

public static class IncidentCorrelationHealth
{
    public static IReadOnlyList<string> GetMissingFields(IncidentRecord incident)
    {
        ArgumentNullException.ThrowIfNull(incident);

        var missing = new List<string>();

        if (string.IsNullOrWhiteSpace(incident.AppSessionId))
            missing.Add("appSessionId");

        // A null evidence-links object, a null event-name list and an empty list all count as
        // missing.
        if (incident.EvidenceLinks?.DiagnosticEventNames is not { Count: > 0 })
            missing.Add("diagnosticEventNames");

        // Metrics correlation is checked only when a dictation session id is set; the ids must
        // then match exactly and case-sensitively.
        if (!string.IsNullOrWhiteSpace(incident.DictationSessionId))
        {
            var correlationId = incident.EvidenceLinks?.MetricsCorrelationId;
            if (!string.Equals(correlationId, incident.DictationSessionId, StringComparison.Ordinal))
                missing.Add("metricsCorrelationId");
        }

        return missing;
    }
}
