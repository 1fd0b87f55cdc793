namespace Lorsabex.Core.Diagnostics;

/// <summary>
/// Display-ready view of the local telemetry queue and upload state; every field defaults to "-" when unknown.
/// </summary>
public sealed record TelemetryDiagnosticsSnapshot
{
    public bool IsTelemetryEnabled { get; init; }
    public string EndpointHost { get; init; } = "-";
    public string EndpointPath { get; init; } = "-";
    public long PendingWebsiteEventCount { get; init; }
    public IReadOnlyDictionary<string, long> PendingWebsiteEventsByName { get; init; } = new Dictionary<string, long>();
    public string LastUploadAttemptUtc { get; init; } = "-";
    public string LastUploadResultCategory { get; init; } = "-";
    public string LastUploadResultUtc { get; init; } = "-";
    public string LastUploadHttpStatus { get; init; } = "-";
    public string NextRetryAfterUtc { get; init; } = "-";
    public string ConsecutiveFailureCount { get; init; } = "0";
    public string LastSuccessfulUploadUtc { get; init; } = "-";
    public string OldestPendingWebsiteEventUtc { get; init; } = "-";
}
