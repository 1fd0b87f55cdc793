/*
 * Immutable records for a recorded incident, the evidence linked to it, and criteria for selecting
 * incidents; IncidentRecord holds its evidence as an optional IncidentEvidenceLinks value.
 */
namespace Lorsabex.Core.Diagnostics;

public sealed record IncidentRecord(
    string IncidentId,
    DateTimeOffset IncidentTimeUtc,
    IncidentState IncidentState,
    IncidentFailureClass PrimaryFailureClass,
    string UserVisibleOutcome,
    LogSeverity Severity,
    string AppVersion,
    string ReleaseChannel,
    string OsVersion,
    string OsBuild,
    string? AppSessionId,
    string? DictationSessionId,
    string? MachineErrorCode,
    string? DictationOutcome,
    string Summary,
    IncidentEvidenceLinks? EvidenceLinks = null);

/// <summary>
/// Every link defaults to null, so an instance can be built with no arguments.
/// </summary>
public sealed record IncidentEvidenceLinks(
    IReadOnlyList<string>? DiagnosticEventNames = null,
    string? MetricsCorrelationId = null,
    string? SupportBundleId = null);

/// <summary>
/// Limit defaults to 20; every filter field defaults to null.
/// </summary>
public sealed record IncidentQuery(
    int Limit = 20,
    DateTimeOffset? SinceUtc = null,
    IncidentFailureClass? FailureClass = null,
    string? AppVersion = null,
    string? MachineErrorCode = null,
    string? DictationOutcome = null);
