/*
 * Builds a plain-text environment summary for feedback reports: the OS version and architecture
 * are read at call time, the engine and Private Mode values come from the shared main view model,
 * and the update channel and microphone lines are fixed text.
 */
using System;
using System.Runtime.InteropServices;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Services.Feedback;

public sealed class FeedbackEnvironmentSummaryProvider : IFeedbackEnvironmentSummaryProvider
{
    private readonly MainViewModel _mainViewModel;

    public FeedbackEnvironmentSummaryProvider(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }

    public string GetSummary()
    {
        var architecture = RuntimeInformation.OSArchitecture.ToString();
        // A null selected model yields "not selected" so that the engine line is never blank.
        var engine = _mainViewModel.SelectedModel?.EngineId ?? "not selected";
        var privateMode = _mainViewModel.PrivateMode ? "enabled" : "disabled";
        return string.Join(Environment.NewLine,
            "App version: " + ApplicationVersionInfo.GetDisplayVersion(),
            $"OS: Windows {Environment.OSVersion.Version}",
            "Architecture: " + architecture,
            "Update channel: Early Access",
            "ASR engine: " + engine,
            "Microphone device: user-selected system input",
            "Private Mode: " + privateMode);
    }
}
