using NAudio.CoreAudioApi;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Returns, synchronously, the list of active input devices offered during onboarding.
/// </summary>
internal interface IOnboardingMicrophoneDeviceProvider
{
    IReadOnlyList<OnboardingMicrophoneDevice> GetActiveInputDevices();
}
