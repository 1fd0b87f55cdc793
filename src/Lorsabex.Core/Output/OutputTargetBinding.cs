namespace Lorsabex.Core.Output;

/// <summary>
/// Identifies the foreground window the app was using when an utterance was accepted.
/// The native window handle, process ID, and native process creation time form the
/// strong identity captured at the Lorsabex/foreground boundary. The executable name
/// alone is weak because every window owned by that process shares it.
/// </summary>
public sealed record OutputTargetBinding
{
    /// <summary>
    /// A handle and a process ID can later be reused by other windows and processes.
    /// ProcessStartTimeUtcTicks is what tells such a reused pair apart.
    /// </summary>
    public required nint WindowHandle { get; init; }
    public required int ProcessId { get; init; }

    /// <summary>
    /// Native process creation time used to detect HWND/PID reuse after the utterance
    /// is accepted and before insertion is performed. Null leaves the binding weakly
    /// identified by WindowHandle/ProcessId plus ApplicationId.
    /// </summary>
    public long? ProcessStartTimeUtcTicks { get; init; }

    /// <summary>
    /// Process-name correlation identifier captured with WindowHandle and ProcessId.
    /// </summary>
    public string? ApplicationId { get; init; }
}
