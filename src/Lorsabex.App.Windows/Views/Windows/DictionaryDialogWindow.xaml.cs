/*
 * Shows a modal message dialog that either asks the user to confirm something or tells them about
 * a problem. The private constructor fills in the title, message and primary button text. It hides
 * the secondary button when asked to, and for destructive actions it swaps the info icon for a
 * trash icon with the error brush and the danger button style. Confirm and Alert build the dialog,
 * choose an owner window and then block in ShowDialog. Confirm returns true only when the primary
 * button set DialogResult to true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lorsabex.App.Windows.Controls;

namespace Lorsabex.App.Windows.Views.Windows;

public partial class DictionaryDialogWindow : Window
{
    private DictionaryDialogWindow(string title, string message, string primaryText, bool showSecondary, bool destructive)
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        PrimaryButton.Content = primaryText;
        SecondaryButton.Visibility = showSecondary
            ? Visibility.Visible
            : Visibility.Collapsed;

        DialogIcon.Kind = destructive ? HeroIconKind.Trash : HeroIconKind.Info;

        if (destructive)
        {
            // These resources are looked up from the dialog, so they must be reachable from its
            // resource scope or FindResource throws.
            DialogIcon.Brush = (System.Windows.Media.Brush)FindResource("BrushError");
            PrimaryButton.Style = (Style)FindResource("DangerButtonStyle");
        }
    }

    public static bool Confirm(Window? owner, string title, string message, string primaryText, bool destructive = false)
    {
        var window = new DictionaryDialogWindow(title, message, primaryText, true, destructive);
        window.AssignOwner(owner);
        // ShowDialog returns a nullable bool, so closing by any route other than the primary
        // button gives false.
        return window.ShowDialog() == true;
    }

    public static void Alert(Window? owner, string title, string message)
    {
        var window = new DictionaryDialogWindow(title, message, "Close", false, false);
        // Alert sets this after construction because the constructor, called with destructive
        // false, has already chosen the Info icon.
        window.DialogIcon.Kind = HeroIconKind.ExclamationTriangle;
        window.DialogIcon.Brush = (System.Windows.Media.Brush)window.FindResource("BrushWarning");
        window.AssignOwner(owner);
        window.ShowDialog();
    }

    private void AssignOwner(Window? owner)
    {
        // The owner is resolved in this order: the window passed in, then the first active
        // application window, then the main window.
        var sourceWindow = owner ?? System.Windows.Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(window => window.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;

        // WPF rejects an owner that has not been shown or that is the dialog itself, so in those
        // cases the dialog opens with no owner.
        if (sourceWindow is { IsLoaded: true } && !ReferenceEquals(sourceWindow, this))
        {
            Owner = sourceWindow;
        }
    }

    private void Header_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is still down, because WPF throws
        // otherwise.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// The close button and the secondary button both end the dialog as a decline.
    /// </summary>
    private void Close_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Secondary_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Primary_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
