/*
 * Immutable records describing selectable microphone inputs and fallback modes, each pairing an
 * identifier or mode with display text.
 */
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed record MicrophoneInputOption(string DeviceId, string Name, string Description, bool IsWindowsDefault, bool IsAvailable)
{
    /// <summary>
    /// Only the Windows default device gets the suffix, so "Headset" shows as "Headset
    /// (recommended)".
    /// </summary>
    public string DisplayName => IsWindowsDefault ? $"{Name} (recommended)" : Name;
}

public sealed record MicrophoneFallbackOption(MicrophoneFallbackMode Mode, string Name, string Description);
