using System.Windows.Controls;

namespace Lorsabex.App.Windows.Views;

/// <summary>The Microphone settings of <see cref="ViewModels.MicrophoneSettingsViewModel"/>: input, fallback and a live test.</summary>
public partial class MicrophoneSettingsView : UserControl
{
    public MicrophoneSettingsView() => InitializeComponent();
}
