/*
 * Builds a closed incident record with a fresh id, the current UTC time, build and OS details and
 * a scrubbed summary, so every incident carries the same environment stamp.
 */
using System.Reflection;

namespace Lorsabex.Core.Diagnostics;

public static class IncidentFactory
{
    public static IncidentRecord Create(
        string appSessionId,
        string? dictationSessionId,
        IncidentFailureClass failureClass,
        string userVisibleOutcome,
        LogSeverity severity,
        string? machineErrorCode,
        string summary,
        string? dictationOutcome = null,
        IncidentEvidenceLinks? evidenceLinks = null)
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
            ?? "0.0.0";
        // A missing or blank release-channel variable is stored as "unknown".
        var channel = Environment.GetEnvironmentVariable("LORSABEX_RELEASE_CHANNEL");
        // The id is a 32-character hex GUID with no hyphens; an undefined OS build number (-1) is
        // stored as "unknown", and a null dictationOutcome is replaced by the user-visible
        // outcome.
        return new IncidentRecord(
            Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow,
            IncidentState.Closed,
            failureClass,
            userVisibleOutcome,
            severity,
            version,
            string.IsNullOrWhiteSpace(channel) ? "unknown" : channel,
            Environment.OSVersion.VersionString,
            Environment.OSVersion.Version.Build >= 0
                ? Environment.OSVersion.Version.Build.ToString()
                : "unknown",
            appSessionId,
            dictationSessionId,
            machineErrorCode,
            dictationOutcome ?? userVisibleOutcome,
            LogScrubber.Scrub(summary),
            evidenceLinks);
    }
}
