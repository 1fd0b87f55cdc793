using Lorsabex.Core.Destinations;

namespace Lorsabex.DestinationHost;

/// <summary>
/// Immutable snapshot of the foreground window and its process.
/// </summary>
internal sealed record HostForegroundTarget(
    long WindowHandle,
    int ProcessId,
    string ProcessName,
    long? ProcessStartTimeUtcTicks = null);

/// <summary>
/// Metadata-only inspection result for the focused UI Automation element.
/// </summary>
internal sealed record FocusedFieldInspection
{
    public bool TargetChanged { get; init; }

    public DestinationDetectionReason Reason { get; init; }

    public DestinationSurface Surface { get; init; } = DestinationSurface.Unknown;

    public DestinationSensitivity Sensitivity { get; init; } = DestinationSensitivity.Unknown;

    public DestinationEditCapabilities EditCapabilities { get; init; } =
        DestinationEditCapabilities.Unknown;

    public IReadOnlyList<DestinationEvidence> Evidence { get; init; } = [];
}

/// <summary>
/// Browser classification derived from an address value.
/// </summary>
internal sealed record BrowserAddressInspection
{
    public DestinationSite Site { get; init; } = DestinationSite.Unknown;

    public DestinationDetectionReason Reason { get; init; } =
        DestinationDetectionReason.NotAttempted;

    public DestinationDetectionConfidence Confidence { get; init; } =
        DestinationDetectionConfidence.None;

    public string ProfileVersion { get; init; } = BrowserHostRegistry.ProfileVersion;
}
