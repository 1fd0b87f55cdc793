/*
 * Hosts the voice calibration steps for a dictionary entry as a user control and asks its host to
 * close through CloseRequested. Button handlers pass work to the DictionaryCalibrationViewModel;
 * most of them go through Run, which shows any exception from the work as an alert instead of
 * letting it escape. The _completed flag records whether Done was pressed. A later cancel checks
 * that flag before it stops a recording.
 */
using System.Windows;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Views.Windows;

public partial class DictionaryCalibrationWindow : System.Windows.Controls.UserControl
{
    private readonly DictionaryCalibrationViewModel _viewModel;
    /// <summary>
    /// Set only by Done; once true, CancelForNavigation no longer cancels an active recording.
    /// </summary>
    private bool _completed;

    public event EventHandler? CloseRequested;

    internal DictionaryCalibrationWindow(DictionaryCalibrationViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void Begin_OnClick(object sender, RoutedEventArgs e) =>
        Run(() =>
        {
            _viewModel.BeginCaptureSequence();

            return Task.CompletedTask;
        });

    /// <summary>
    /// Run catches failures from this call, whether it throws at once or its task faults later.
    /// </summary>
    private void StartRecording_OnClick(object sender, RoutedEventArgs e) =>
        Run(_viewModel.StartRecordingAsync);

    /// <summary>
    /// Called directly rather than through Run, so an exception here is not shown as an alert.
    /// </summary>
    private void PauseRecording_OnClick(object sender, RoutedEventArgs e) =>
        _viewModel.PauseSequence();

    private void Reanalyze_OnClick(object sender, RoutedEventArgs e) =>
        Run(() =>
        {
            _viewModel.Reanalyze();

            return Task.CompletedTask;
        });

    private void Save_OnClick(object sender, RoutedEventArgs e) =>
        Run(_viewModel.SaveAsync);

    private void Done_OnClick(object sender, RoutedEventArgs e)
    {
        _completed = true;
        _viewModel.Dispose();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        CancelForNavigation();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Public so a host can call it when navigating away; it cancels a live recording before
    /// disposing the view model.
    /// </summary>
    public void CancelForNavigation()
    {
        if (!_completed && _viewModel.IsRecording)
        {
            _viewModel.CancelRecording();
        }

        _viewModel.Dispose();
    }

    private void RetrySample_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { Tag: int number })
        {
            // The button Tag is a 1-based sample number and the view model takes a 0-based index;
            // Tag 3 retries index 2.
            _viewModel.RetrySample(number - 1);
        }
    }

    private void AmbiguousPicker_OnSelectionChanged(
        object sender,
        TranscriptSelectionChangedEventArgs e)
    {
        if (sender is TranscriptWordPicker { Tag: DictionaryCalibrationSampleViewModel sample })
        {
            // Writes the picker's selected text into the sample its Tag points at.
            sample.SelectedPhrase = e.SelectionText;
        }
    }

    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            // The alert uses the main window as owner when there is one and shows only the
            // exception message.
            DictionaryDialogWindow.Alert(
                Application.Current?.MainWindow,
                "Voice calibration",
                exception.Message);
        }
    }
}
