/*
 * Turns audio capture errors and microphone test results into setup states, short user-facing
 * summaries, and recovery content that pairs an error with a Windows Settings page and an error
 * code. MicrophoneSetupStateFactory classifies an error or test result into a
 * MicrophoneSetupState, and GetSummary supplies the text for that state.
 * MicrophoneRecoveryContentFactory decides which error kinds offer a recovery action and builds
 * the matching content. WindowsSettingsLauncher then opens the chosen settings URI.
 */
using Lorsabex.Core.Platform;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Immutable result of Create: the error kind it was built for, the ms-settings URI to open and the
/// code to show.
/// </summary>
internal sealed record MicrophoneRecoveryContent(
    AudioCaptureErrorKind ErrorKind,
    string SettingsUri,
    string ErrorCode);

internal static class MicrophoneSetupStateFactory
{
    /// <summary>
    /// Permission, missing-device and unavailable-device errors get their own states, and every
    /// other kind, DeviceInUse included, falls through to NoSignal.
    /// </summary>
    public static MicrophoneSetupState FromError(AudioCaptureErrorKind kind)
        => kind switch
        {
            AudioCaptureErrorKind.PermissionDenied => MicrophoneSetupState.PermissionBlocked,
            AudioCaptureErrorKind.NoDevice or AudioCaptureErrorKind.DeviceUnavailable => MicrophoneSetupState.NoDevice,
            _ => MicrophoneSetupState.NoSignal
        };

    public static MicrophoneSetupState FromTestResult(MicrophoneTestResult result)
    {
        // A detected signal means Working even when an error kind is also set. Otherwise the error
        // kind is classified the same way as in FromError.
        if (result.SignalDetected)
        {
            return MicrophoneSetupState.Working;
        }

        return result.ErrorKind switch
        {
            AudioCaptureErrorKind.PermissionDenied => MicrophoneSetupState.PermissionBlocked,
            AudioCaptureErrorKind.NoDevice or AudioCaptureErrorKind.DeviceUnavailable => MicrophoneSetupState.NoDevice,
            _ => MicrophoneSetupState.NoSignal
        };
    }

    /// <summary>
    /// Listening has a summary here although neither factory method produces it. Any other state
    /// gets the generic request for a working microphone.
    /// </summary>
    public static string GetSummary(MicrophoneSetupState state)
        => state switch
        {
            MicrophoneSetupState.PermissionBlocked => "Windows is blocking microphone access for Lorsabex.",
            MicrophoneSetupState.NoDevice => "Lorsabex could not find an enabled microphone.",
            MicrophoneSetupState.Listening => "Lorsabex is checking your microphone input.",
            MicrophoneSetupState.NoSignal => "Lorsabex found a microphone, but no sound is coming through.",
            MicrophoneSetupState.Working => "Lorsabex can hear your microphone.",
            _ => "Lorsabex needs access to a working microphone."
        };
}

internal static class MicrophoneRecoveryContentFactory
{
    public static bool IsActionable(AudioCaptureErrorKind? kind)
        => kind is AudioCaptureErrorKind.PermissionDenied
            or AudioCaptureErrorKind.NoDevice
            or AudioCaptureErrorKind.DeviceUnavailable
            or AudioCaptureErrorKind.DeviceInUse
            or AudioCaptureErrorKind.DeviceUnavailable
            or AudioCaptureErrorKind.AudioServiceUnavailable
            or AudioCaptureErrorKind.UnsupportedFormat;

    /// <summary>
    /// A caller-supplied errorCode replaces the default code but never changes the URI. Kinds not
    /// listed still get content that points at the sound settings page with the signal code.
    /// </summary>
    public static MicrophoneRecoveryContent Create(
        AudioCaptureErrorKind kind,
        string? errorCode = null)
        => kind switch
        {
            AudioCaptureErrorKind.PermissionDenied => new MicrophoneRecoveryContent(
                kind,
                "ms-settings:privacy-microphone",
                errorCode ?? "AUDIO-MIC-PERMISSION-001"),
            AudioCaptureErrorKind.NoDevice => new MicrophoneRecoveryContent(
                kind,
                "ms-settings:sound",
                errorCode ?? "AUDIO-MIC-DEVICE-001"),
            AudioCaptureErrorKind.DeviceUnavailable => new MicrophoneRecoveryContent(
                kind,
                "ms-settings:sound",
                errorCode ?? "AUDIO-MIC-DEVICE-002"),
            AudioCaptureErrorKind.DeviceInUse => new MicrophoneRecoveryContent(
                kind,
                "ms-settings:sound",
                errorCode ?? "AUDIO-MIC-DEVICE-003"),
            AudioCaptureErrorKind.AudioServiceUnavailable => new MicrophoneRecoveryContent(
                kind,
                "ms-settings:sound",
                errorCode ?? "AUDIO-MIC-SERVICE-002"),
            AudioCaptureErrorKind.UnsupportedFormat => new MicrophoneRecoveryContent(
                kind,
                "ms-settings:troubleshoot",
                errorCode ?? "AUDIO-MIC-SERVICE-001"),
            _ => new MicrophoneRecoveryContent(
                kind,
                "ms-settings:sound",
                errorCode ?? "AUDIO-MIC-SIGNAL-001")
        };
}

internal sealed class WindowsSettingsLauncher : IWindowsSettingsLauncher
{
    public Task OpenAsync(string settingsUri)
    {
        // UseShellExecute must be true so that the ms-settings: URI goes to the shell's protocol
        // handler. With it false, Process.Start would try to run the URI as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(settingsUri)
        {
            UseShellExecute = true
        });
        // The launch runs synchronously, so a failure from Process.Start is thrown straight out of
        // OpenAsync rather than stored in the returned task.
        return Task.CompletedTask;
    }
}
