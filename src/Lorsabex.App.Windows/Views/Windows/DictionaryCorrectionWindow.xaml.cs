/*
 * Binds a terminology-correction view model as the control's data context, passes transcript text
 * selections to it as the source phrase, saves the correction on click and shows an alert if
 * saving fails, and raises an event asking its host to close it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Views.Windows;

public partial class DictionaryCorrectionWindow : UserControl
{
    private readonly TerminologyCorrectionViewModel _viewModel;

    public DictionaryCorrectionWindow(TerminologyCorrectionViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
    }

    public event EventHandler? CloseRequested;

    private void TranscriptWordPicker_OnSelectionChanged(object sender, TranscriptSelectionChangedEventArgs e)
    {
        _viewModel.SelectSourcePhrase(e.SelectionText);
    }

    private async void Remember_OnClick(object sender, RoutedEventArgs e)
    {
        // Catching here matters because exceptions from an async void handler would otherwise
        // surface on the UI dispatcher instead of in an alert.
        try { await _viewModel.RememberAsync(); }
        catch (Exception exception)
        {
            DictionaryDialogWindow.Alert(Application.Current?.MainWindow, "Could not remember correction", exception.Message);
        }
    }

    /// <summary>
    /// Nothing closes the control itself; with no subscriber attached, the click has no effect.
    /// </summary>
    private void Close_OnClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
