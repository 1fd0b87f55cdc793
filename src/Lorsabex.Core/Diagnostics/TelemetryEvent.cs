namespace Lorsabex.Core.Diagnostics;

/// <summary>
/// Represents a telemetry event containing event information, metadata, and performance metrics.
/// </summary>
/// <param name="EventName">The name of the telemetry event.</param>
/// <param name="Timestamp">The timestamp when the event occurred.</param>
/// <param name="Properties">Event properties providing additional context.</param>
/// <param name="Metrics">Numerical metrics associated with the event.</param>
public record TelemetryEvent(
    string EventName,
    DateTimeOffset Timestamp,
    IDictionary<string, string>? Properties = null,
    IDictionary<string, double>? Metrics = null);
