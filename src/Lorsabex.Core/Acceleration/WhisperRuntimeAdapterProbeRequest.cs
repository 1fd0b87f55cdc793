namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Inputs that determine whether a cached Whisper engine generation still owns
/// the requested GPU policy.
/// </summary>
public sealed record WhisperRuntimeAdapterProbeRequest
{
    public required string RequestedBackendId { get; init; }
    /// <summary>
    /// Record equality compares RequestedAdapter by reference, because HardwareAdapter is a class
    /// without value equality.
    /// </summary>
    public int? RequestedGpuDeviceId { get; init; }
    public HardwareAdapter? RequestedAdapter { get; init; }
    public required string LoadedBackendId { get; init; }
}
