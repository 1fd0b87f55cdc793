/*
 * Immutable records describing one input device and the outcome of a microphone test; error
 * details and quality stay unset unless supplied.
 */
using Lorsabex.Core.Platform;

namespace Lorsabex.App.Windows.Services;

internal sealed record MicrophoneDeviceSnapshot(
    bool IsAvailable,
    string Id,
    string Name,
    bool IsDefault = false);

internal sealed record MicrophoneTestResult(
    bool SignalDetected,
    AudioCaptureErrorKind? ErrorKind = null,
    string? ErrorCode = null,
    string? Message = null,
    MicrophoneSignalQuality Quality = MicrophoneSignalQuality.Unknown);
