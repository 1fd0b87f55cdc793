/*
 * Walks the user through a staged update: it opens in Available or ReadyToInstall, the update
 * button downloads the package through IUpdateService with progress, and a second press applies
 * it. SetState rewrites labels, panel visibility and buttons on every change, so the visible UI
 * always follows _state. _state and _operationInProgress together decide, through CanDismiss,
 * whether Escape, Close, Later or the window closing may dismiss it. Failures from either service
 * call move to an Error state whose exception text can be copied and whose update button retries.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Updates;

namespace Lorsabex.App.Windows;

public partial class UpdateNotificationWindow : Window
{
    private readonly IUpdateService _updateService;
    private readonly UpdateInfo _updateInfo;
    private readonly bool _allowExternalNavigation;
    /// <summary>
    /// Last state passed to SetState; UpdateNow_Click uses it to pick download or apply, and
    /// CanDismiss uses it to allow closing.
    /// </summary>
    private UpdateUiState _state;
    /// <summary>
    /// Set while a service call is awaited and cleared on failure; it is not cleared after a
    /// successful apply, so from then on the window cannot be dismissed.
    /// </summary>
    private bool _operationInProgress;
    /// <summary>
    /// Full exception text of the most recent failure, null until the first one.
    /// </summary>
    private string? _errorDetails;

    public UpdateNotificationWindow(IUpdateService updateService, UpdateInfo updateInfo, UpdateNotificationInitialStage initialStage = UpdateNotificationInitialStage.Review, bool allowExternalNavigation = true)
    {
        InitializeComponent();
        _updateService = updateService;
        _updateInfo = updateInfo;
        _allowExternalNavigation = allowExternalNavigation;

        CurrentVersionText.Text = $"v{updateService.CurrentVersion}";
        NewVersionText.Text = $"v{updateInfo.NewVersion}";
        DownloadSizeText.Text = FormatFileSize(updateInfo.DownloadSizeBytes);
        PackageTypeText.Text = updateInfo.IsDelta ? "Delta update" : "Full update";
        AutomationProperties.SetName(
            SummaryCard,
            $"Current version {updateService.CurrentVersion}. New version {updateInfo.NewVersion}. {DownloadSizeText.Text}, {PackageTypeText.Text}.");

        // Ready skips the download stage for an update that is already prepared; every other stage
        // starts at Available.
        SetState(initialStage == UpdateNotificationInitialStage.Ready ? UpdateUiState.ReadyToInstall : UpdateUiState.Available);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && CanDismiss())
        {
            // Handling the preview event stops Escape from routing further once the dialog
            // dismisses.
            e.Handled = true;
            Dismiss();
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress)
            return;

        // From the Error state this falls through to PrepareUpdateAsync, so "Try again" downloads
        // again even when the apply step failed.
        if (_state == UpdateUiState.ReadyToInstall)
        {
            await RestartWithPreparedUpdateAsync();
            return;
        }

        await PrepareUpdateAsync();
    }

    private async Task PrepareUpdateAsync()
    {
        _operationInProgress = true;
        SetState(UpdateUiState.Downloading);

        try
        {
            // Progress<T> captures the UI synchronization context here, so ReportDownloadProgress
            // runs on the UI thread and can touch controls.
            var progress = new Progress<int>(ReportDownloadProgress);
            await _updateService.PrepareUpdateAsync(_updateInfo, progress);
            // Cleared before SetState so CanDismiss already allows closing once ReadyToInstall is
            // shown.
            _operationInProgress = false;
            SetState(UpdateUiState.ReadyToInstall);
        }
        catch (Exception exception)
        {
            _operationInProgress = false;
            ShowError("The update couldn't be downloaded. Check your connection, then try again.", exception);
        }
    }

    private async Task RestartWithPreparedUpdateAsync()
    {
        _operationInProgress = true;
        SetState(UpdateUiState.Installing);

        try
        {
            // On success nothing here changes the state, so the window stays in Installing.
            await _updateService.ApplyPreparedUpdateAsync(_updateInfo);
        }
        catch (Exception exception)
        {
            _operationInProgress = false;
            ShowError("Lorsabex couldn't restart to finish the update. The downloaded update is still available.", exception);
        }
    }

    private void SetState(UpdateUiState state)
    {
        _state = state;
        // 308 for Available, 344 whenever the progress panel is shown, 380 for the error panel.
        Height = state switch
        {
            UpdateUiState.Downloading => 344,
            UpdateUiState.ReadyToInstall => 344,
            UpdateUiState.Installing => 344,
            UpdateUiState.Error => 380,
            _ => 308
        };

        // Defaults shared by all states; each case below only overrides what differs.
        ErrorPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Collapsed;
        ViewChangelogButton.Visibility = Visibility.Visible;
        LaterButton.Visibility = Visibility.Collapsed;
        CloseButton.IsEnabled = true;
        UpdateButton.IsEnabled = true;

        switch (state)
        {
            case UpdateUiState.Available:
                TitleText.Text = "Lorsabex update available";
                SubtitleText.Text = "A new version is ready to install.";
                UpdateButton.Content = "Install update";
                break;

            case UpdateUiState.Downloading:
                TitleText.Text = "Downloading Lorsabex update";
                SubtitleText.Text = "Please keep Lorsabex open.";
                ProgressPanel.Visibility = Visibility.Visible;
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = 0;
                // Starts as e.g. "0 B of 12.0 MB"; later progress reports replace the first part
                // with FormatFileSize output.
                ProgressStatusText.Text = "0 B of " + DownloadSizeText.Text;
                ProgressText.Text = "0%";
                UpdateButton.Content = "Downloading…";
                UpdateButton.IsEnabled = false;
                CloseButton.IsEnabled = false;
                ViewChangelogButton.Visibility = Visibility.Collapsed;
                break;

            case UpdateUiState.ReadyToInstall:
                TitleText.Text = "Update ready to install";
                SubtitleText.Text = "Lorsabex will restart to finish the update.";
                ProgressPanel.Visibility = Visibility.Visible;
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = 100;
                ProgressStatusText.Text = "Update downloaded and verified";
                ProgressText.Text = "100%";
                UpdateButton.Content = "Restart and update";
                LaterButton.Content = "Later";
                LaterButton.Visibility = Visibility.Visible;
                break;

            case UpdateUiState.Installing:
                TitleText.Text = "Installing update";
                SubtitleText.Text = "Lorsabex will restart when installation is complete.";
                ProgressPanel.Visibility = Visibility.Visible;
                // Applying reports no percentage, so the bar switches to indeterminate and the
                // percent text is cleared.
                DownloadProgress.IsIndeterminate = true;
                ProgressStatusText.Text = "Preparing to restart";
                ProgressText.Text = string.Empty;
                UpdateButton.Content = "Installing…";
                UpdateButton.IsEnabled = false;
                CloseButton.IsEnabled = false;
                ViewChangelogButton.Visibility = Visibility.Collapsed;
                break;

            case UpdateUiState.Error:
                TitleText.Text = "We couldn't install the update";
                SubtitleText.Text = "Lorsabex is still available to use.";
                ErrorPanel.Visibility = Visibility.Visible;
                UpdateButton.Content = "Try again";
                LaterButton.Content = "Close";
                LaterButton.Visibility = Visibility.Visible;
                ViewChangelogButton.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void ReportDownloadProgress(int percent)
    {
        // Out-of-range reports are pinned so the bar and text never exceed 0–100.
        percent = Math.Clamp(percent, 0, 100);
        DownloadProgress.Value = percent;
        ProgressText.Text = $"{percent}%";

        // Multiplies before dividing to keep precision: 10,485,760 bytes at 25% gives 2,621,440,
        // shown as "2.5 MB of 10.0 MB".
        var downloadedBytes = _updateInfo.DownloadSizeBytes * percent / 100;
        ProgressStatusText.Text = FormatFileSize(downloadedBytes) + " of " + DownloadSizeText.Text;
    }

    private void ShowError(string summary, Exception exception)
    {
        _errorDetails = exception.ToString();
        SetState(UpdateUiState.Error);
        ErrorSummaryText.Text = summary;
    }

    private void ViewChangelog_Click(object sender, RoutedEventArgs e)
    {
        if (!_allowExternalNavigation)
        {
            LorsabexMessageBox.Show("External navigation is disabled in the updater preview host.", "Updater Preview", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // On failure TryOpen supplies an error message, which is appended to the warning below.
        if (ChangelogLinkService.TryOpen(_updateInfo.NewVersion, out var error))
            return;

        LorsabexMessageBox.Show("Lorsabex couldn't open the release notes in your default browser.\n\n" + error, "Release Notes Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void CopyErrorDetails_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to copy before any error has occurred.
        if (string.IsNullOrWhiteSpace(_errorDetails))
            return;

        try
        {
            // Clipboard access can throw; a failure only changes the button label.
            System.Windows.Clipboard.SetText(_errorDetails);
            CopyErrorDetailsButton.Content = "Copied";
        }
        catch (Exception)
        {
            CopyErrorDetailsButton.Content = "Couldn't copy";
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // Dismiss rechecks CanDismiss, so Later does nothing during an operation.
        Dismiss();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (CanDismiss())
            Dismiss();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Vetoes any close request, including from the title bar, while a download or apply is
        // running.
        if (!CanDismiss())
            e.Cancel = true;
    }

    /// <summary>
    /// The or-pattern applies only to _state; Downloading and Installing are never dismissable, and
    /// the other listed states still need no operation in progress.
    /// </summary>
    private bool CanDismiss() => !_operationInProgress && _state is UpdateUiState.Available or UpdateUiState.ReadyToInstall or UpdateUiState.Error;

    private void Dismiss()
    {
        if (!CanDismiss())
            return;

        // Reports false to a ShowDialog caller before closing.
        DialogResult = false;
        Close();
    }

    private static string FormatFileSize(long bytes)
    {
        // Below 1 MiB, kilobytes with at most one decimal (1024 gives "1 KB", 1536 gives "1.5
        // KB"); otherwise megabytes with exactly one decimal.
        if (bytes < 1024 * 1024)
            return $"{Convert.ToDouble(bytes) / 1024:0.#} KB";
        return $"{Convert.ToDouble(bytes) / (1024 * 1024):0.0} MB";
    }
}
