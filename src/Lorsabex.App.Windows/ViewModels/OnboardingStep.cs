using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// States of the onboarding transcription preview, followed by the onboarding steps listed from
/// loading to complete.
/// </summary>
public enum OnboardingTranscriptionPreviewState
{
    Idle,
    Initializing,
    Listening,
    Processing,
    Success,
    Failed
}

public enum OnboardingStep
{
    Loading,
    Welcome,
    VoiceInput,
    ModelSetup,
    Practice,
    Complete
}
