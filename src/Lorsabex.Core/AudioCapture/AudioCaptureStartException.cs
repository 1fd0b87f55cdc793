using System;

namespace Lorsabex.Core.Platform;

/// <summary>
/// Thrown when an <see cref="IAudioCaptureService"/> implementation cannot
/// begin capture. The inner exception carries the underlying platform cause.
/// </summary>
public sealed class AudioCaptureStartException : Exception
{
    /// <summary>
    /// Creates a typed capture start failure with details for callers.
    /// </summary>
    public AudioCaptureStartException(
        AudioCaptureErrorKind kind,
        string message,
        Exception? innerException = null,
        string? errorCode = null)
        : base(message, innerException)
    {
        Kind = kind;
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Callers can branch on the failure category without parsing the message text.
    /// </summary>
    public AudioCaptureErrorKind Kind { get; }
    /// <summary>
    /// Null unless the thrower supplied a platform error code.
    /// </summary>
    public string? ErrorCode { get; }
}
