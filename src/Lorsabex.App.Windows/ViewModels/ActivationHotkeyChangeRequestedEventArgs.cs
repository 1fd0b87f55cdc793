/*
 * Carries a requested hotkey shortcut to handlers; Accepted stays false unless Accept is called,
 * and Reject records an error message.
 */
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class ActivationHotkeyChangeRequestedEventArgs(HotkeyShortcut shortcut) : EventArgs
{
    public HotkeyShortcut Shortcut { get; } = shortcut;

    public bool Accepted { get; private set; }
    public string? ErrorMessage { get; private set; }

    public void Accept()
    {
        Accepted = true;
    }

    /// <summary>
    /// A later Reject overrides an earlier Accept, but Accept leaves any earlier ErrorMessage in
    /// place.
    /// </summary>
    public void Reject(string errorMessage)
    {
        Accepted = false;
        ErrorMessage = errorMessage;
    }
}
