using System.Windows.Controls;
using System.Windows.Input;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Views;

/// <summary>The Settings section of <see cref="SettingsViewModel"/>: its tabs, shortcut capture, start-up, overlay and updates.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    private void OnShortcutKeyDown(object sender, KeyEventArgs e) => (DataContext as SettingsViewModel)?.HandleShortcutCaptureKeyDown(e);

    private void OnShortcutKeyUp(object sender, KeyEventArgs e) => (DataContext as SettingsViewModel)?.HandleShortcutCaptureKeyUp(e);
}
