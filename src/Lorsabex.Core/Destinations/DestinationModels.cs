/*
 * Defines the versioned messages exchanged with a destination inspection host, plus the capability
 * and evidence records that describe an edit destination. A request identifies an observation by
 * session id and generation, names a target window handle with its expected process id and start
 * time, and carries a deadline and inspection flags. IsValidRequest checks those fields against
 * fixed bounds. A reply echoes the request id and reports a status, a reason and an optional
 * context.
 */
namespace Lorsabex.Core.Destinations;

public sealed record DestinationObservationId
{
    public required string SessionId { get; init; }
    public required long Generation { get; init; }
}

public sealed record DestinationEditCapabilities
{
    /// <summary>
    /// Shared instance whose five capabilities all stay Unknown. The record is immutable, so one
    /// instance can serve every caller.
    /// </summary>
    public static DestinationEditCapabilities Unknown { get; } = new();
    public DestinationCapabilitySupport Writable { get; init; } = DestinationCapabilitySupport.Unknown;
    public DestinationCapabilitySupport Multiline { get; init; } = DestinationCapabilitySupport.Unknown;
    public DestinationCapabilitySupport RichText { get; init; } = DestinationCapabilitySupport.Unknown;
    public DestinationCapabilitySupport Selection { get; init; } = DestinationCapabilitySupport.Unknown;
    public DestinationCapabilitySupport InsertOrReplace { get; init; } = DestinationCapabilitySupport.Unknown;
}

public sealed record DestinationEvidence
{
    public required DestinationFact Fact { get; init; }
    public required DestinationDetectorId Detector { get; init; }
    public required DestinationDetectionReason Reason { get; init; }
    public required DestinationDetectionConfidence Confidence { get; init; }
    public DateTimeOffset ObservedAt { get; init; }
    public string? ProfileVersion { get; init; }
}

public static class DestinationHostProtocol
{
    public const int Version = 1;
    public const int MaximumMessageBytes = 64 * 1024;
    /// <summary>
    /// Observation?.SessionId tolerates a null Observation, and the whitespace check guarantees it
    /// is non-null before Observation.SessionId is read. A null start time passes because both
    /// lifted comparisons yield false; 0 fails. Flags must be non-empty and use no bits outside
    /// All.
    /// </summary>
    public static bool IsValidRequest(DestinationHostInspectionRequest? request) =>
        request is not null
        && request.ProtocolVersion == Version
        && Guid.TryParse(request.RequestId, out _)
        && !string.IsNullOrWhiteSpace(request.Observation?.SessionId)
        && request.Observation.SessionId.Length <= 128
        && request.Observation.Generation >= 0
        && request.TargetWindowHandle != 0
        && request.ExpectedProcessId > 0
        && !(request.ExpectedProcessStartTimeUtcTicks <= 0 || request.ExpectedProcessStartTimeUtcTicks > DateTime.MaxValue.Ticks)
        && request.DeadlineMilliseconds is > 0 and <= 400
        && request.Flags != DestinationHostInspectionFlags.None
        && (request.Flags & ~DestinationHostInspectionFlags.All) == 0;
}

public sealed record DestinationHostInspectionRequest
{
    public int ProtocolVersion { get; init; } = DestinationHostProtocol.Version;
    public required string RequestId { get; init; }
    public required DestinationObservationId Observation { get; init; }
    public required long TargetWindowHandle { get; init; }
    public required int ExpectedProcessId { get; init; }
    /// <summary>
    /// Null is accepted by validation, while zero, negative or beyond-DateTime ticks are rejected.
    /// </summary>
    public long? ExpectedProcessStartTimeUtcTicks { get; init; }
    /// <summary>
    /// Defaults to 0, which validation rejects; callers must set a value from 1 to 400.
    /// </summary>
    public int DeadlineMilliseconds { get; init; }
    public DestinationHostInspectionFlags Flags { get; init; }
}

public sealed record DestinationHostInspectionReply
{
    public int ProtocolVersion { get; init; } = DestinationHostProtocol.Version;
    public required string RequestId { get; init; }
    public required DestinationHostReplyStatus Status { get; init; }
    public required DestinationDetectionReason Reason { get; init; }
    public int? InspectionDurationMilliseconds { get; init; }
    public DestinationContext? Context { get; init; }
}

public sealed record DestinationHostHello
{
    public int ProtocolVersion { get; init; } = DestinationHostProtocol.Version;
    public required string InstanceNonce { get; init; }
}
