/*
 * Hosts the dictionary entry editor as a control bound to its view model. Token button clicks and
 * transcript phrase selections are passed on to the view model, and the replacement text box is
 * resized to fit its content as it loads and changes. The host is told to remove the editor
 * through CloseRequested. Save raises that event only after SaveAsync succeeds; Cancel asks before
 * dropping unsaved changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Views.Windows;

public partial class DictionaryEntryEditorWindow : UserControl
{
    private readonly DictionaryEntryEditorViewModel _viewModel;
    /// <summary>
    /// This is set after a successful save, so a later Cancel does not ask about discarding
    /// changes.
    /// </summary>
    private bool _saved;

    public DictionaryEntryEditorWindow(DictionaryEntryEditorViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    public event EventHandler? CloseRequested;

    private void TokenButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a string insert a token; clicks from any other sender are
        // ignored.
        if (sender is Button { Tag: string token })
        {
            _viewModel.InsertToken(token);
        }
    }

    private void ReplacementTextBox_OnLoaded(object sender, RoutedEventArgs e)
    {
        AdjustReplacementEditorHeight(sender as TextBox);
    }

    private void ReplacementTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        AdjustReplacementEditorHeight(sender as TextBox);
    }

    private static void AdjustReplacementEditorHeight(TextBox? textBox)
    {
        if (textBox is null)
        {
            return;
        }

        // Resetting to Auto height makes Measure report the content's natural height instead of
        // the last fixed height.
        textBox.Height = double.NaN;
        // The current width is used so that wrapped lines count toward the height; before layout,
        // ActualWidth is 0, so unlimited width is used instead.
        textBox.Measure(new Size(
            textBox.ActualWidth > 0 ? textBox.ActualWidth : double.PositiveInfinity,
            double.PositiveInfinity));
        // For example, a desired height of 40 with MinHeight 60 and MaxHeight 200 gives 60, and a
        // desired height of 250 gives 200.
        textBox.Height = Math.Clamp(
            textBox.DesiredSize.Height,
            textBox.MinHeight,
            textBox.MaxHeight);
    }

    private void TranscriptWordPicker_OnSelectionChanged(object sender, TranscriptSelectionChangedEventArgs e)
    {
        _viewModel.SelectTranscriptPhrase(e.SelectionText);
    }

    private async void Save_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.SaveAsync();
            _saved = true;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            // Any failure from SaveAsync is caught here, so the editor stays open and shows the
            // exception message.
            DictionaryDialogWindow.Alert(Application.Current?.MainWindow, "Could not save entry", exception.Message);
        }
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_saved && _viewModel.HasUnsavedChanges)
        {
            var discard = DictionaryDialogWindow.Confirm(Application.Current?.MainWindow, "Discard changes", "Discard the unsaved dictionary changes?", "Discard", destructive: true);
            if (!discard) return;
        }

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
