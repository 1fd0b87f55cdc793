/*
 * Writes a chosen audio input device into the settings' preferred and onboarding fields and
 * records microphone test outcomes; choosing a different device clears the detected-input flag
 * until ApplyTestResult sets it again.
 */
namespace Lorsabex.App.Windows.Services;

internal static class MicrophonePreference
{
    public static bool ApplySelection(AppSettings settings, string? deviceId, string? deviceName)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var sanitizedId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        // A name is kept only when there is a usable id: an id of "  " with the name "Mic" stores
        // both as null.
        var sanitizedName = sanitizedId is null || string.IsNullOrWhiteSpace(deviceName)
            ? null
            : deviceName;
        // Only the preferred fields decide whether anything changed, compared case-sensitively by
        // ordinal.
        var changed = !string.Equals(
                settings.PreferredAudioInputDeviceId,
                sanitizedId,
                StringComparison.Ordinal)
            || !string.Equals(
                settings.PreferredAudioInputDeviceName,
                sanitizedName,
                StringComparison.Ordinal);

        settings.PreferredAudioInputDeviceId = sanitizedId;
        settings.PreferredAudioInputDeviceName = sanitizedName;
        settings.OnboardingSelectedMicrophoneId = sanitizedId;
        settings.OnboardingSelectedMicrophoneName = sanitizedName;
        if (changed)
        {
            settings.OnboardingMicrophoneInputDetected = false;
        }

        return changed;
    }

    public static void ApplyTestResult(AppSettings settings, bool signalDetected)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.OnboardingMicrophoneInputDetected = signalDetected;
    }
}
