/*
 * Lets the mouse wheel scroll the surrounding page while the pointer is over a text box or
 * password box, so the wheel doesn't stop at the text input. Register installs class handlers once
 * for the whole app. On each wheel turn, the handler walks up from the input to the nearest
 * ScrollViewer that can still move in that direction and scrolls it. The event is marked handled
 * only when something scrolled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Lorsabex.App.Windows.Controls;

internal static class TextInputMouseWheelNavigation
{
    private static int _isRegistered;

    internal static void Register()
    {
        // Interlocked.Exchange ensures that repeated or concurrent calls register the handlers
        // only once.
        if (Interlocked.Exchange(ref _isRegistered, 1) != 0)
        {
            return;
        }

        EventManager.RegisterClassHandler(
            typeof(TextBoxBase),
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));
        EventManager.RegisterClassHandler(
            typeof(PasswordBox),
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Events that earlier handlers already handled are left alone.
        if (e.Handled || sender is not DependencyObject textInput)
        {
            return;
        }

        // Preview and bubbling wheel events share their arguments, so marking this handled also
        // stops the text input's own wheel handling for this turn.
        e.Handled = TryScrollEnclosingPage(textInput, e.Delta);
    }

    internal static bool TryScrollEnclosingPage(DependencyObject textInput, int wheelDelta)
    {
        if (wheelDelta == 0
            || FindScrollableAncestor(textInput, wheelDelta) is not { } scrollViewer)
        {
            return false;
        }

        if (scrollViewer.CanContentScroll)
        {
            // Line-based content scrolls one line per wheel event, whatever the size of the delta.
            if (wheelDelta > 0)
            {
                scrollViewer.LineUp();
            }
            else
            {
                scrollViewer.LineDown();
            }
        }
        else
        {
            // Pixel scrolling moves by the raw delta: a notch of +120 at offset 300 goes to 180.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - wheelDelta);
        }

        return true;
    }

    private static ScrollViewer? FindScrollableAncestor(DependencyObject textInput, int wheelDelta)
    {
        // The walk starts at the parent, so a ScrollViewer inside the text input's own template is
        // never chosen, and ancestors that can't move further are skipped so that an outer one can
        // take over.
        for (var current = GetParent(textInput); current is not null; current = GetParent(current))
        {
            if (current is ScrollViewer scrollViewer && CanScroll(scrollViewer, wheelDelta))
            {
                return scrollViewer;
            }
        }

        return null;
    }

    private static bool CanScroll(ScrollViewer scrollViewer, int wheelDelta)
    {
        // A disabled vertical bar, or content that fits, rules out scrolling.
        if (scrollViewer.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled
            || scrollViewer.ScrollableHeight <= 0)
        {
            return false;
        }

        return wheelDelta > 0
            ? scrollViewer.VerticalOffset > 0
            : scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight;
    }

    private static DependencyObject? GetParent(DependencyObject child)
    {
        // Uses the visual parent when there is one, and otherwise the logical parent, which covers
        // content elements and elements whose visual parent is null.
        var parent = child is Visual or Visual3D
            ? VisualTreeHelper.GetParent(child)
            : null;

        return parent ?? LogicalTreeHelper.GetParent(child);
    }
}
