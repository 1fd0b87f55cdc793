/*
 * Code-behind for the onboarding control. It takes keyboard focus when loaded so key presses reach
 * it. It then passes each normalized key and the current modifiers to the view model's shortcut
 * practice. It also opens the changelog and shows a warning if the browser cannot be opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Windows;

public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Focus();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not OnboardingViewModel viewModel)
        {
            return;
        }

        var key = NormalizeEventKey(e);
        if (viewModel.TryCompleteShortcutPractice(Keyboard.Modifiers, key))
        {
            // Only keys accepted by the practice are marked handled; all other keys keep their
            // normal routing.
            e.Handled = true;
        }
    }

    private void ViewChangelog_Click(object sender, RoutedEventArgs e)
    {
        // An unparsable display version is passed on as null instead of failing.
        var currentVersion = Version.TryParse(ApplicationVersionInfo.GetDisplayVersion(), out var parsed)
            ? parsed
            : null;
        if (!ChangelogLinkService.TryOpen(currentVersion, out var error))
        {
            LorsabexMessageBox.Show(
                "Lorsabex couldn't open the changelog in your default browser.\n\n" + error,
                "Changelog Unavailable",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private static Key NormalizeEventKey(KeyEventArgs e)
    {
        // WPF reports Alt combinations as Key.System; for example, Alt+S arrives with SystemKey S,
        // which is the key the practice needs.
        if (e.Key == Key.System)
        {
            return e.SystemKey;
        }

        // Keys consumed by an active IME report ImeProcessed, and the physical key is read from
        // ImeProcessedKey instead.
        if (e.Key == Key.ImeProcessed)
        {
            return e.ImeProcessedKey;
        }

        return e.Key;
    }
}
