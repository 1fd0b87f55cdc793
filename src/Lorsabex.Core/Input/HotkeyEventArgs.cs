/*
 * Event argument types for hotkey press and release, each stamped with the UTC creation time by
 * default; press arguments let handlers request suppression.
 */
using System;

namespace Lorsabex.Core.Platform;

public class HotkeyPressedEventArgs : EventArgs
{
    public int HotkeyId { get; init; }
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Settable, unlike the other properties, so a handler can change it after the event arguments
    /// are created.
    /// </summary>
    public bool SuppressKeyPress { get; set; } = false;
}

public class HotkeyReleasedEventArgs : EventArgs
{
    public int HotkeyId { get; init; }
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public TimeSpan HeldDuration { get; init; }
}
