/*
 * Gives onboarding the host's settings, its recommended and selected models, status text, download
 * progress, activation hotkey and model commands, along with calls that resolve the selected
 * model's path and save the settings. Because it extends INotifyPropertyChanged, onboarding views
 * can follow changes to these values.
 */
using System.Windows;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

internal interface IOnboardingHostContext : System.ComponentModel.INotifyPropertyChanged
{
    AppSettings Settings { get; }
    Lorsabex.Core.Asr.Models.ModelMetadata RecommendedModel { get; }
    Lorsabex.Core.Asr.Models.ModelMetadata SelectedModel { get; }
    string ModelStatus { get; }
    string Status { get; }
    double DownloadProgress { get; }
    bool IsSelectedModelDownloading { get; }
    HotkeyShortcut ActivationHotkey { get; }
    System.Windows.Input.ICommand DownloadModelCommand { get; }
    System.Windows.Input.ICommand CancelModelDownloadCommand { get; }
    System.Windows.Input.ICommand ImportModelCommand { get; }

    string GetSelectedModelPath();
    void SaveSettings();
}
