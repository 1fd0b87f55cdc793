using Lorsabex.Core.Platform;

namespace Lorsabex.Core;

/// <summary>A user-facing dictation failure raised by <see cref="IDictationSession.ErrorOccurred"/>.</summary>
public sealed class DictationErrorEventArgs : EventArgs
{
    public string Message { get; init; } = string.Empty;
    public Exception? Exception { get; init; }
    public AudioCaptureErrorKind? AudioCaptureErrorKind { get; init; }
    public string? ErrorCode { get; init; }
}
