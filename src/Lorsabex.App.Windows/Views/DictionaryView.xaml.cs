/*
 * Code-behind for the personal dictionary view, which restyles and opens each entry's actions menu
 * and handles clicks, right clicks and wheel scrolling across the whole view. The constructor
 * registers tunnelling and context-menu handlers on the root, so they see input from every child,
 * including input an inner control has already handled. Both paths that open the actions menu use
 * IsActionsButton to find the button and ConfigureActionsMenu to build the menu. That method
 * renames the button and rebuilds the menu item headers each time. FindAncestors and
 * FindDescendants walk the element trees for these handlers and for the one-time text and button
 * tweaks done on load.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Views;

public partial class DictionaryView : UserControl
{
    public DictionaryView()
    {
        InitializeComponent();
        AddHandler(
            ContextMenuService.ContextMenuOpeningEvent,
            new ContextMenuEventHandler(OnContextMenuOpening));
        // The true argument means this handler still runs when a child has already marked the
        // press handled.
        AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown),
            true);
        AddHandler(
            UIElement.PreviewMouseRightButtonDownEvent,
            new MouseButtonEventHandler(OnPreviewMouseRightButtonDown),
            true);
        AddHandler(
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel),
            true);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs once per load over the visual tree as it exists then, so elements created later are
        // not rewritten.
        foreach (TextBlock textBlock in FindDescendants<TextBlock>(this)
                     .Where(block => block.Text.Contains(
                         "cloud flare",
                         StringComparison.OrdinalIgnoreCase)))
        {
            textBlock.Text = "Try “birth day” → “birthday”.";
        }

        // Matches only buttons whose Content is exactly the string "Edit"; buttons with other
        // content are left visible.
        foreach (Button button in FindDescendants<Button>(this)
                     .Where(button => string.Equals(
                         button.Content as string,
                         "Edit",
                         StringComparison.Ordinal)))
        {
            button.Visibility = Visibility.Collapsed;
        }
    }

    private void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        // A wheel event whose original source is itself a ComboBox is left alone, so the ComboBox
        // handles it.
        if (e.OriginalSource is not DependencyObject source || source is ComboBox)
        {
            return;
        }

        // Takes the nearest ancestor ScrollViewer that can show a vertical bar, skipping any with
        // a Hidden or Disabled bar.
        ScrollViewer? viewer = FindAncestors<ScrollViewer>(source)
            .FirstOrDefault(viewer =>
                viewer.VerticalScrollBarVisibility is ScrollBarVisibility.Auto or
                    ScrollBarVisibility.Visible);

        if (viewer is null)
        {
            return;
        }

        // Positive Delta scrolls up; for example, offset 300 with Delta 120 gives 180, and offset
        // 50 clamps to 0 instead of -70.
        viewer.ScrollToVerticalOffset(Math.Max(
            0,
            viewer.VerticalOffset - e.Delta));
        // Marking it handled stops inner controls from also scrolling on this wheel tick.
        e.Handled = true;
    }

    /// <summary>
    /// Yields the source itself first if it is a T, then each matching parent returned by
    /// DependencyObjectParents.GetParent, nearest first.
    /// </summary>
    internal static IEnumerable<T> FindAncestors<T>(DependencyObject source)
        where T : DependencyObject
    {
        var visited = new HashSet<DependencyObject>(
            ReferenceEqualityComparer.Instance);
        DependencyObject? current = source;

        // The reference-equality visited set ends the walk if a parent chain ever loops back on an
        // element already seen.
        while (current is not null && visited.Add(current))
        {
            if (current is T match)
            {
                yield return match;
            }

            current = DependencyObjectParents.GetParent(current);
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk over visual children only; a child is yielded before its own
    /// descendants.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);

            if (child is T match)
            {
                yield return match;
            }

            foreach (T descendant in FindDescendants<T>(child))
            {
                yield return descendant;
            }
        }
    }

    private void OnContextMenuOpening(
        object sender,
        ContextMenuEventArgs e)
    {
        // Accepts only a Button with a ContextMenu whose automation name has one of the two
        // actions prefixes, and only when the view's DataContext is a DictionaryViewModel.
        if (e.Source is not Button {
                ContextMenu: { } contextMenu
            } button ||
            (!AutomationProperties.GetName(button).StartsWith(
                    "More dictionary entry actions",
                    StringComparison.Ordinal) &&
             !AutomationProperties.GetName(button).StartsWith(
                    "Actions for ",
                    StringComparison.Ordinal)) ||
            DataContext is not DictionaryViewModel viewModel)
        {
            return;
        }

        ConfigureActionsMenu(button, contextMenu, viewModel);
    }

    private void ConfigureActionsMenu(
        Button button,
        ContextMenu contextMenu,
        DictionaryViewModel viewModel)
    {
        // The button's DataContext is the entry the menu acts on; it is null for buttons not bound
        // to a PersonalDictionaryEntryViewModel.
        var entry = button.DataContext as PersonalDictionaryEntryViewModel;

        if (entry is not null)
        {
            // The new name keeps the "Actions for " prefix, so IsActionsButton and the
            // context-menu check still match the button after renaming.
            AutomationProperties.SetName(
                button,
                $"Actions for {entry.ReplacementPreview}");
        }

        contextMenu.Style = TryFindResource("DictionaryActionsMenuStyle") as Style;
        var itemStyle = TryFindResource("DictionaryActionsMenuItemStyle") as Style;
        var destructiveItemStyle = TryFindResource(
            "DictionaryActionsMenuDeleteItemStyle") as Style;

        // The Tag check keeps repeated openings from inserting a second Edit item; the first one
        // goes at the top of the menu.
        if (!contextMenu.Items.OfType<MenuItem>().Any(item =>
                Equals(item.Tag, "edit")))
        {
            contextMenu.Items.Insert(
                0,
                new MenuItem
                {
                    Tag = "edit",
                    Command = viewModel.EditCommand,
                    CommandParameter = button.DataContext
                });
        }

        // Headers are rebuilt on every opening, so the toggle item's label matches the entry's
        // IsEnabled state at that moment.
        foreach (MenuItem menuItem in contextMenu.Items.OfType<MenuItem>())
        {
            (string label, HeroIconKind icon) = (menuItem.Tag as string) switch
            {
                "edit" => ("Edit", HeroIconKind.PencilSquare),
                "add-variant" => ("Add recognition variant", HeroIconKind.Plus),
                "improve-recognition" => ("Improve recognition", HeroIconKind.Microphone),
                "toggle" => entry?.Rule.IsEnabled == true
                    ? ("Disable", HeroIconKind.BellSlash)
                    : ("Enable", HeroIconKind.Bell),
                "delete" => ("Delete", HeroIconKind.Trash),
                _ => (menuItem.Header?.ToString() ?? string.Empty, HeroIconKind.QuestionMarkCircle)
            };
            // Only the "delete" item gets the destructive style and error brush.
            var destructive = Equals(menuItem.Tag, "delete");

            menuItem.Style = destructive ? destructiveItemStyle : itemStyle;
            menuItem.Header = CreateActionsMenuHeader(label, icon, destructive);
            AutomationProperties.SetName(menuItem, label);
        }
    }

    /// <summary>
    /// Builds a two-column header: a fixed 20-unit column holding a centred 16x16 icon, then the
    /// label in an auto-sized column.
    /// </summary>
    private static Grid CreateActionsMenuHeader(
        string label,
        HeroIconKind iconKind,
        bool isDestructive)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition {
            Width = new GridLength(20)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition {
            Width = GridLength.Auto
        });

        var icon = new HeroIcon
        {
            Kind = iconKind,
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Uses a resource reference, not a fixed brush, so the icon follows later changes to the
        // brush resources.
        icon.SetResourceReference(
            HeroIcon.BrushProperty,
            isDestructive ? "BrushError" : "BrushText");
        grid.Children.Add(icon);

        var text = new TextBlock
        {
            Text = label,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        if (isDestructive)
        {
            text.SetResourceReference(
                TextBlock.ForegroundProperty,
                "BrushError");
        }

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    private void OnPreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Takes only the nearest Button ancestor; buttons further up are not considered.
        Button? button = FindAncestors<Button>(source).FirstOrDefault();

        if (button is not null &&
            IsActionsButton(button) &&
            button.ContextMenu is { } contextMenu)
        {
            // Opens the menu on a left click, placed at the button, and handles the press so the
            // button itself does not act on it.
            PrepareActionsMenu(button, contextMenu);
            contextMenu.PlacementTarget = button;
            contextMenu.IsOpen = true;
            e.Handled = true;

            return;
        }

        // A press on a list item outside any button toggles that entry's details, provided the
        // command allows it.
        if (button is null &&
            FindAncestors<ListBoxItem>(source).FirstOrDefault()?.DataContext is PersonalDictionaryEntryViewModel entry &&
            DataContext is DictionaryViewModel viewModel &&
            viewModel.ToggleDetailsCommand.CanExecute(entry))
        {
            viewModel.ToggleDetailsCommand.Execute(entry);
            e.Handled = true;
        }
    }

    private void OnPreviewMouseRightButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source &&
            FindAncestors<Button>(source).FirstOrDefault() is { } button &&
            IsActionsButton(button))
        {
            // Right presses on actions buttons are consumed, so the left-click path is the one
            // that opens the menu.
            e.Handled = true;
        }
    }

    private void PrepareActionsMenu(
        Button button,
        ContextMenu contextMenu)
    {
        // Does nothing when the view has no DictionaryViewModel, leaving the menu as it is before
        // it opens.
        if (DataContext is DictionaryViewModel viewModel)
        {
            ConfigureActionsMenu(button, contextMenu, viewModel);
        }
    }

    /// <summary>
    /// Matches either the original name prefix or the one ConfigureActionsMenu sets, so a button is
    /// recognised both before and after its first configuration.
    /// </summary>
    private static bool IsActionsButton(Button button) =>
        AutomationProperties.GetName(button).StartsWith(
            "More dictionary entry actions",
            StringComparison.Ordinal) ||
        AutomationProperties.GetName(button).StartsWith(
            "Actions for ",
            StringComparison.Ordinal);
}
