using System.Windows;

namespace Lorsabex.App.Windows.Services;

/// <summary>Brings an app window to the front, restoring it from the tray or the taskbar.</summary>
public static class WindowManagementService
{
    public static void ActivateWindow(Window? window)
    {
        if (window == null)
            return;

        if (!window.IsVisible)
            window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        // Windows only lets a background process take the foreground briefly; toggling Topmost
        // raises the window above the current foreground app without keeping it on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Activate();
        window.Focus();
    }
}
