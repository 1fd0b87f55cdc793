namespace Lorsabex.Core.Destinations;

/// <summary>
/// What was observed about the field dictation is going into. Every fact defaults to
/// unknown; the destination host fills in only what its evidence supports.
/// </summary>
public sealed record DestinationContext
{
    public required DestinationObservationId Observation { get; init; }
    public DestinationApplication Application { get; init; } = DestinationApplication.Unknown;
    public DestinationSite Site { get; init; } = DestinationSite.Unknown;
    public DestinationSurface Surface { get; init; } = DestinationSurface.Unknown;
    public DestinationSensitivity Sensitivity { get; init; } = DestinationSensitivity.Unknown;
    public DestinationEditCapabilities EditCapabilities { get; init; } = DestinationEditCapabilities.Unknown;
    public IReadOnlyList<DestinationEvidence> Evidence { get; init; } = Array.Empty<DestinationEvidence>();
    public DateTimeOffset ObservedAt { get; init; }

    public static DestinationContext Unknown(DestinationObservationId observation, DateTimeOffset observedAt) =>
        new() { Observation = observation, ObservedAt = observedAt };
}

/// <summary>How one observation attempt ended, kept for session metrics.</summary>
public sealed record DestinationObservationAttemptDiagnostics
{
    public required DestinationObservationId Observation { get; init; }
    public required DestinationObservationAttemptOutcome Outcome { get; init; }
}
