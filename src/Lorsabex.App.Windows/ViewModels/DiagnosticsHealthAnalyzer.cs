using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Summarises the retained local diagnostics: incident correlation completeness, redaction health
/// and success rates of recent operations, for the Diagnostics window.
/// </summary>
internal static class DiagnosticsHealthAnalyzer
{
    private static readonly string[] SuccessResults = ["success", "succeeded", "created", "written", "recovered"];
    private static readonly string[] FailureResults = ["failure", "failed", "timeout"];

    public static DiagnosticsHealthSnapshot Analyze(IEnumerable<DiagnosticEvent> events, IEnumerable<IncidentRecord> incidents)
    {
        var eventList = events.ToList();
        var incidentList = incidents.ToList();
        var gaps = new Dictionary<string, int>(StringComparer.Ordinal);
        var correlated = 0;
        foreach (var incident in incidentList)
        {
            var missing = IncidentCorrelationHealth.GetMissingFields(incident);
            if (missing.Count == 0)
            {
                correlated++;
            }

            foreach (var field in missing)
            {
                gaps[field] = gaps.GetValueOrDefault(field) + 1;
            }
        }

        var redactionFailures = eventList.Where(e => e.RedactionStatus == DiagnosticRedactionStatus.Failed).ToList();
        var redactionCategories = redactionFailures
            .GroupBy(e => e.Category.ToString(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var outcomes = new List<DiagnosticsOutcomeRate>
        {
            new("Recent operation outcomes",
                eventList.Count(e => SuccessResults.Contains(e.Result, StringComparer.OrdinalIgnoreCase)),
                eventList.Count(e => FailureResults.Contains(e.Result, StringComparer.OrdinalIgnoreCase))),
            new("Support bundle creation",
                eventList.Count(e => e.EventName == "support_bundle_created"),
                eventList.Count(e => e.EventName == "support_bundle_create_failed"))
        };

        return new DiagnosticsHealthSnapshot(
            eventList.Count,
            incidentList.Count,
            correlated,
            incidentList.Count - correlated,
            redactionFailures.Count,
            eventList.Count(e => e.RedactionStatus == DiagnosticRedactionStatus.Scrubbed),
            gaps,
            redactionCategories,
            outcomes);
    }
}
