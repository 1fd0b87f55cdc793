namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Microphone settings status, covering loading and testing, signal-quality results, and device or
/// audio-service failures.
/// </summary>
public enum MicrophoneSettingsState
{
    Ready,
    Loading,
    Testing,
    Working,
    VeryQuiet,
    Clipping,
    HighBackgroundNoise,
    NoSignal,
    PermissionBlocked,
    NoDevice,
    DeviceUnavailable,
    DeviceInUse,
    AudioServiceUnavailable,
    Error
}
