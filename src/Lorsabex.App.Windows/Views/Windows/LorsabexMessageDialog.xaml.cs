/*
 * Modal dialog with the same shape as the standard message box. Show builds the dialog, and the
 * constructor sets the caption, message, icon and buttons from the arguments. Show then assigns an
 * owner, blocks in ShowDialog and returns Result. Each visible button maps to a MessageBoxResult
 * through Finish. The header close button closes without calling Finish, so Result stays at its
 * default of None.
 */
using Lorsabex.App.Windows.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorsabex.App.Windows;

public partial class LorsabexMessageDialog : Window
{
    /// <summary>
    /// Chosen button set. It decides the button captions and which results the primary and
    /// secondary buttons return.
    /// </summary>
    private readonly MessageBoxButton _buttons;
    private readonly bool _isDestructive;

    private LorsabexMessageDialog(
        string messageBoxText,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        bool isDestructive)
    {
        InitializeComponent();

        _buttons = buttons;
        _isDestructive = isDestructive;
        Title = caption;
        TitleText.Text = caption;
        MessageText.Text = messageBoxText;
        AutomationProperties.SetName(this, caption);
        ConfigureIcon(icon);
        ConfigureButtons();

        // Focusing on Loaded gives keyboard focus to the primary button once the visual tree
        // exists.
        Loaded += (_, _) => PrimaryButton.Focus();
    }

    /// <summary>
    /// Stays MessageBoxResult.None when the window closes without a button choice.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public static MessageBoxResult Show(
        string messageBoxText,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        bool destructive = false)
    {
        return Show(null, messageBoxText, caption, buttons, icon, destructive);
    }

    public static MessageBoxResult Show(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        bool destructive = false)
    {
        var dialog = new LorsabexMessageDialog(messageBoxText, caption, buttons, icon, destructive);
        dialog.AssignOwner(owner);
        // Blocks until the window closes, so Result is read only after the user has acted.
        dialog.ShowDialog();
        return dialog.Result;
    }

    /// <summary>
    /// YesNo and YesNoCancel give Yes; OK and OKCancel give OK.
    /// </summary>
    internal static MessageBoxResult GetPrimaryResult(MessageBoxButton buttons)
    {
        return buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? MessageBoxResult.Yes
            : MessageBoxResult.OK;
    }

    /// <summary>
    /// YesNo gives No and OKCancel gives Cancel. OK also gives Cancel, but its secondary button is
    /// never made visible.
    /// </summary>
    internal static MessageBoxResult GetSecondaryResult(MessageBoxButton buttons)
    {
        return buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? MessageBoxResult.No
            : MessageBoxResult.Cancel;
    }

    private void ConfigureIcon(MessageBoxImage icon)
    {
        // MessageBoxImage aliases share values, so Hand and Stop match Error, and Exclamation
        // matches Warning. None, Information and Asterisk all fall to the check icon.
        var (iconKind, resourceKey) = icon switch
        {
            MessageBoxImage.Error => (HeroIconKind.ExclamationTriangle, "BrushError"),
            MessageBoxImage.Warning => (HeroIconKind.ExclamationTriangle, "BrushWarning"),
            MessageBoxImage.Question => (HeroIconKind.QuestionMarkCircle, "BrushBrandBlue"),
            _ => (HeroIconKind.CheckCircle, "BrushBrandBlue")
        };

        DialogIcon.Kind = iconKind;
        DialogIcon.Brush = (Brush)FindResource(resourceKey);
        // None is announced as "Information"; every other value uses its enum name.
        AutomationProperties.SetName(DialogIcon, icon == MessageBoxImage.None ? "Information" : icon.ToString());
    }

    private void ConfigureButtons()
    {
        PrimaryButton.Content = _buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel ? "Yes" : "OK";
        AutomationProperties.SetName(PrimaryButton, PrimaryButton.Content.ToString());

        // YesNoCancel needs a third button: secondary becomes No and the separate cancel button
        // shows Cancel. An unlisted value throws from the constructor, so Show fails before any
        // window appears.
        switch (_buttons)
        {
            case MessageBoxButton.OK:
                break;
            case MessageBoxButton.OKCancel:
                ConfigureSecondaryButton("Cancel", isCancel: true);
                break;
            case MessageBoxButton.YesNo:
                ConfigureSecondaryButton("No", isCancel: false);
                break;
            case MessageBoxButton.YesNoCancel:
                ConfigureSecondaryButton("No", isCancel: false);
                CancelButton.Content = "Cancel";
                CancelButton.Visibility = Visibility.Visible;
                AutomationProperties.SetName(CancelButton, "Cancel");
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(_buttons), _buttons, "Unsupported message-box button set.");
        }

        // Only the primary button is restyled. FindResource throws if the style key is not found.
        if (_isDestructive)
        {
            PrimaryButton.Style = (Style)FindResource("DangerButtonStyle");
        }
    }

    private void ConfigureSecondaryButton(string content, bool isCancel)
    {
        SecondaryButton.Content = content;
        SecondaryButton.IsCancel = isCancel;
        SecondaryButton.Visibility = Visibility.Visible;
        AutomationProperties.SetName(SecondaryButton, content);
    }

    /// <summary>
    /// The owner is taken from the explicit argument, then the active window, then the main window.
    /// A candidate is used only if it is loaded and is not this dialog, because WPF rejects an
    /// owner that has not been shown.
    /// </summary>
    private void AssignOwner(Window? owner)
    {
        var candidate = owner
            ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? Application.Current?.MainWindow;

        if (candidate is not null && candidate.IsLoaded && !ReferenceEquals(candidate, this))
        {
            Owner = candidate;
        }
    }

    /// <summary>
    /// DragMove throws unless the left button is down, so the check guards it.
    /// </summary>
    private void Header_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PrimaryButton_OnClick(object sender, RoutedEventArgs e)
    {
        Finish(GetPrimaryResult(_buttons));
    }

    private void SecondaryButton_OnClick(object sender, RoutedEventArgs e)
    {
        Finish(GetSecondaryResult(_buttons));
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        Finish(MessageBoxResult.Cancel);
    }

    /// <summary>
    /// Result must be set first, because setting DialogResult closes the window and returns control
    /// to Show.
    /// </summary>
    private void Finish(MessageBoxResult result)
    {
        Result = result;
        DialogResult = true;
    }
}
