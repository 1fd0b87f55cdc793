namespace Lorsabex.Core.Platform;

/// <summary>
/// Options for starting audio capture.
/// </summary>
/// <param name="RequireExclusiveMode">
/// When true, the service opens the WASAPI stream in exclusive mode. That path
/// bypasses Windows audio enhancements/shared-mode processing and usually
/// produces lower-latency frames, but another application may temporarily lose
/// access to the device.
/// </param>
/// <param name="DeviceId">
/// Windows MMDevice endpoint ID for the explicitly resolved capture target, or
/// null for Windows' default communications capture device.
/// </param>
public sealed record AudioCaptureStartOptions(
    bool RequireExclusiveMode = false,
    string? DeviceId = null);
