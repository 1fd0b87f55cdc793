/*
 * Static entry point with the same shape as MessageBox.Show. It forwards every call unchanged to
 * LorsabexMessageDialog, which builds and shows the modal dialog and returns its result.
 */
using System.Windows;

namespace Lorsabex.App.Windows;

public static class LorsabexMessageBox
{
    public static MessageBoxResult Show(
        string messageBoxText,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        bool destructive = false)
    {
        return LorsabexMessageDialog.Show(messageBoxText, caption, buttons, icon, destructive);
    }

    /// <summary>
    /// When owner is null, the dialog picks the active window or the main window itself.
    /// </summary>
    public static MessageBoxResult Show(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        bool destructive = false)
    {
        return LorsabexMessageDialog.Show(owner, messageBoxText, caption, buttons, icon, destructive);
    }
}
