/*
 * Holds one immutable diagnostic event: its name and version, wall-clock and monotonic times,
 * severity, environment, outcome, redaction state and message.
 */
namespace Lorsabex.Core.Diagnostics;

/// <summary>
/// Omitted dictionaries stay null, and record equality compares them by reference, not content.
/// </summary>
public sealed record DiagnosticEvent(
    string EventName,
    int EventVersion,
    DateTimeOffset UtcTimestamp,
    long MonotonicTimestampMs,
    LogSeverity Severity,
    LogCategory Category,
    string Component,
    string Subcomponent,
    string ProcessType,
    int ThreadId,
    string AppVersion,
    string ReleaseChannel,
    string OsVersion,
    string OsBuild,
    string Result,
    string ErrorCode,
    DiagnosticRedactionStatus RedactionStatus,
    string Message,
    IReadOnlyDictionary<string, string>? CorrelationIds = null,
    IReadOnlyDictionary<string, object>? Properties = null);
