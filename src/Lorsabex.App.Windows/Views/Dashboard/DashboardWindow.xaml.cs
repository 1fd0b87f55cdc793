using System.ComponentModel;
using System.Windows;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows;

/// <summary>
/// The dashboard: a section list and the section <c>DashboardViewModel.CurrentView</c> shows, through the
/// DataTemplates of its resources. Closing hides it to the tray unless the app is shutting down.
/// </summary>
public partial class DashboardWindow : Window
{
    internal static readonly IReadOnlyList<string> Sections =
        ["Home", "Models", "My Usage", "Dictionary", "Settings", "Privacy", "Account", "Licensing", "Feedback"];

    public DashboardWindow()
    {
        InitializeComponent();
        SectionList.ItemsSource = Sections;
    }

    /// <summary>Set by the app before it closes windows on purpose (exit, update, critical error).</summary>
    public bool IsIntentionalShutdown { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!IsIntentionalShutdown)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>Shows the microphone recovery view over the current section until the user dismisses it.</summary>
    internal void ShowMicrophoneRecovery(
        MicrophoneRecoveryContent content,
        string? selectedDeviceId,
        Action<string, string> saveDevice)
    {
        var view = new MicrophoneRecoveryView(content, selectedDeviceId: selectedDeviceId, saveDevice: saveDevice);
        view.DismissRequested += (_, _) =>
        {
            RecoveryHost.Content = null;
            RecoveryLayer.Visibility = Visibility.Collapsed;
        };
        RecoveryHost.Content = view;
        RecoveryLayer.Visibility = Visibility.Visible;
    }
}
