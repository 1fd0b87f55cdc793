/*
 * Closed set of audio capture failure kinds; Unknown comes first, so it is the zero default.
 */
namespace Lorsabex.Core.Platform;

public enum AudioCaptureErrorKind
{
    Unknown,
    PermissionDenied,
    NoDevice,
    DeviceUnavailable,
    DeviceInUse,
    Timeout,
    AudioServiceUnavailable,
    NoSignal,
    PrivateModeUnavailable,
    UnsupportedFormat
}
