/*
 * Backs the privacy settings page by exposing each privacy setting from a shared AppSettings
 * object as a bindable property. Every setter that changes a value writes the whole object back
 * through AppSettingsStore.Save, then raises change notifications for that property and for any
 * label or description derived from it. Choosing twelve-month retention starts an asynchronous
 * prune through an injected callback. The reset command runs an injected reset callback after a
 * confirmation. Both operations report progress through IsUsageDataOperationInProgress and a
 * status string, and when the related callback is absent the action does nothing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class PrivacyViewModel : ViewModelBase
{
    private readonly AppSettings _settings;
    private readonly AppSettingsStore _settingsStore;
    /// <summary>
    /// Receives a cutoff time and returns how many usage sessions it removed; when null, selecting
    /// twelve-month retention only saves the setting.
    /// </summary>
    private readonly Func<DateTimeOffset, Task<int>>? _applyUsageRetention;
    private readonly Func<Task>? _resetUsage;
    /// <summary>
    /// Never null after construction, because the constructor falls back to the modal confirmation
    /// window, so a caller can supply a non-interactive answer instead.
    /// </summary>
    private readonly Func<bool> _confirmResetUsage;
    /// <summary>
    /// Shared busy flag for retention and reset; ResetPersonalUsageAsync refuses to start while it
    /// is true.
    /// </summary>
    private bool _isUsageDataOperationInProgress;
    private string _usageDataStatus = string.Empty;

    public PrivacyViewModel(
        AppSettings settings,
        AppSettingsStore settingsStore,
        Func<DateTimeOffset, Task<int>>? applyUsageRetention = null,
        Func<Task>? resetUsage = null,
        Func<bool>? confirmResetUsage = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _applyUsageRetention = applyUsageRetention;
        _resetUsage = resetUsage;
        _confirmResetUsage = confirmResetUsage ?? ShowResetUsageConfirmation;
        OpenPrivacyDataDetailsCommand = new RelayCommand(OpenPrivacyDataDetails);
        ResetPersonalUsageCommand = new RelayCommand(ResetPersonalUsage);

        // Because improvement is unavailable, any stored consent flags are cleared and persisted
        // at once, so saved settings match what the page can show and change.
        if (!IsTranscriptionModelImprovementAvailable
            && (_settings.HelpImproveTranscription
                || _settings.ShareTranscripts
                || _settings.ShareAudio))
        {
            _settings.HelpImproveTranscription = false;
            _settings.ShareTranscripts = false;
            _settings.ShareAudio = false;
            Save();
        }
    }

    public ICommand OpenPrivacyDataDetailsCommand { get; }

    public ICommand ResetPersonalUsageCommand { get; }

    /// <summary>
    /// Enum.GetValues yields every PersonalUsageRetentionPolicy member for the picker, ordered by
    /// underlying value.
    /// </summary>
    public Array PersonalUsageRetentionOptions => Enum.GetValues(typeof(PersonalUsageRetentionPolicy));

    public PersonalUsageRetentionPolicy PersonalUsageRetention
    {
        get => _settings.PersonalUsageRetention;
        set
        {
            // Returning on an unchanged value avoids a redundant save and, for TwelveMonths, a
            // second prune run.
            if (_settings.PersonalUsageRetention == value)
            {
                return;
            }

            _settings.PersonalUsageRetention = value;
            Save();
            OnPropertyChanged();
            OnPropertyChanged(nameof(PersonalUsageRetentionDescription));
            // Only a switch to TwelveMonths prunes; Indefinite and Disabled leave existing
            // sessions alone. The task is discarded, so the setter returns at once and results
            // arrive later through UsageDataStatus.
            if (value == PersonalUsageRetentionPolicy.TwelveMonths && _applyUsageRetention != null)
            {
                _ = ApplyTwelveMonthRetentionAsync();
            }
        }
    }

    /// <summary>
    /// Any value outside the three known policies yields an empty description.
    /// </summary>
    public string PersonalUsageRetentionDescription => PersonalUsageRetention switch
    {
        PersonalUsageRetentionPolicy.Indefinite => "Keep content-free usage totals and patterns until you reset them.",
        PersonalUsageRetentionPolicy.TwelveMonths => "Keep dated usage sessions for 12 months. All-time views will cover only the retained period.",
        PersonalUsageRetentionPolicy.Disabled => "Do not record future personal usage. Existing usage remains until you reset it.",
        _ => string.Empty
    };

    public bool IsUsageDataOperationInProgress
    {
        get => _isUsageDataOperationInProgress;
        private set => SetProperty(ref _isUsageDataOperationInProgress, value);
    }

    public string UsageDataStatus
    {
        get => _usageDataStatus;
        private set => SetProperty(ref _usageDataStatus, value);
    }

    /// <summary>
    /// Fixed at false, so HelpImproveTranscription always reads false and the constructor clears
    /// the stored sharing flags.
    /// </summary>
    public bool IsTranscriptionModelImprovementAvailable => false;
    public bool IsTranscriptionModelImprovementUnavailable => !IsTranscriptionModelImprovementAvailable;

    public string TranscriptionModelImprovementUnavailableMessage =>
        "Not active in this version. Lorsabex is not collecting transcription data for model improvement, so there is nothing to configure here.";

    public bool SaveHistory
    {
        get => _settings.SaveHistory;
        set
        {
            if (_settings.SaveHistory != value)
            {
                _settings.SaveHistory = value;
                Save();
                OnPropertyChanged();
                OnPropertyChanged(nameof(SaveHistoryToggleLabel));
            }
        }
    }

    public string SaveHistoryToggleLabel => SaveHistory ? "On" : "Off";

    public int HistoryLimit
    {
        get => _settings.HistoryLimit;
        set
        {
            if (_settings.HistoryLimit != value)
            {
                _settings.HistoryLimit = value;
                Save();
                OnPropertyChanged();
            }
        }
    }

    public bool PrivateMode
    {
        get => _settings.PrivateMode;
        set
        {
            if (_settings.PrivateMode != value)
            {
                _settings.PrivateMode = value;
                Save();
                OnPropertyChanged();
                OnPropertyChanged(nameof(PrivateModeToggleLabel));
                // TelemetrySharingStatus is derived from PrivateMode, so its text must be
                // refreshed whenever the toggle changes.
                OnPropertyChanged(nameof(TelemetrySharingStatus));
            }
        }
    }

    public string PrivateModeToggleLabel => PrivateMode ? "On" : "Off";

    public string TelemetrySharingStatus => PrivateMode
        ? "Private Mode is on. Local history and telemetry are disabled."
        : "Private Mode is off. Lorsabex sends content-free product telemetry and diagnostics. Transcript and audio content are never included.";

    public bool HelpImproveTranscription
    {
        // Reads false whenever improvement is unavailable, regardless of the stored flag.
        get => IsTranscriptionModelImprovementAvailable && _settings.HelpImproveTranscription;
        set
        {
            // Normalizes the request: with improvement unavailable, a value of true becomes false,
            // and if the stored flag is already false nothing is saved or raised.
            var normalized = IsTranscriptionModelImprovementAvailable && value;
            if (_settings.HelpImproveTranscription != normalized)
            {
                _settings.HelpImproveTranscription = normalized;
                Save();
                OnPropertyChanged();
            }
        }
    }

    public bool ShareTranscripts
    {
        get => _settings.ShareTranscripts;
        set
        {
            if (_settings.ShareTranscripts != value)
            {
                _settings.ShareTranscripts = value;
                Save();
                OnPropertyChanged();
            }
        }
    }

    public bool ShareAudio
    {
        get => _settings.ShareAudio;
        set
        {
            if (_settings.ShareAudio != value)
            {
                _settings.ShareAudio = value;
                Save();
                OnPropertyChanged();
            }
        }
    }

    public bool ReviewBeforeUpload
    {
        get => _settings.ReviewBeforeUpload;
        set
        {
            if (_settings.ReviewBeforeUpload != value)
            {
                _settings.ReviewBeforeUpload = value;
                Save();
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Writes the entire settings object on each change; with no catch here, a failure in the store
    /// surfaces to whoever set the property.
    /// </summary>
    private void Save()
    {
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Sets the busy flag, awaits the prune, turns the outcome into a status message and always
    /// clears the flag.
    /// </summary>
    private async Task ApplyTwelveMonthRetentionAsync()
    {
        IsUsageDataOperationInProgress = true;
        try
        {
            // The cutoff is twelve calendar months before the current UTC time. The returned count
            // picks the message; for example, 1500 is shown as 1,500 by the N0 format under an
            // English culture.
            var removed = await _applyUsageRetention!(DateTimeOffset.UtcNow.AddMonths(-12));
            UsageDataStatus = removed == 0
                ? "No older usage data needed removal."
                : $"Removed {removed:N0} usage sessions older than 12 months.";
        }
        catch
        {
            // Any failure becomes a status message instead of escaping the discarded task.
            UsageDataStatus = "Lorsabex couldn't apply usage retention. Your existing data was left unchanged.";
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag never stays set after an
            // attempt.
            IsUsageDataOperationInProgress = false;
        }
    }

    /// <summary>
    /// Lets the parameterless RelayCommand Action run the awaitable reset flow.
    /// </summary>
    private async void ResetPersonalUsage()
    {
        await ResetPersonalUsageAsync();
    }

    /// <summary>
    /// Checks run in order: a missing callback or an operation in progress returns silently before
    /// any dialog, and a declined confirmation returns without touching state.
    /// </summary>
    internal async Task ResetPersonalUsageAsync()
    {
        if (_resetUsage == null || IsUsageDataOperationInProgress)
        {
            return;
        }

        if (!_confirmResetUsage())
        {
            return;
        }

        IsUsageDataOperationInProgress = true;
        try
        {
            await _resetUsage();
            // Reached only when the callback completed without throwing.
            UsageDataStatus = "My Usage data was reset.";
        }
        catch
        {
            UsageDataStatus = "Lorsabex couldn't reset My Usage data. Your existing data was left unchanged.";
        }
        finally
        {
            // Clearing the flag in finally lets a later reset run after either outcome.
            IsUsageDataOperationInProgress = false;
        }
    }

    /// <summary>
    /// Parents the dialog to the main window only when that window exists and is visible.
    /// ShowDialog returns a nullable bool and only an explicit true counts, so closing the window
    /// is treated as a no.
    /// </summary>
    private static bool ShowResetUsageConfirmation()
    {
        var dialog = new UsageDataResetConfirmationWindow();
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner is not null && owner.IsVisible)
        {
            dialog.Owner = owner;
        }

        return dialog.ShowDialog() == true;
    }

    private static void OpenPrivacyDataDetails()
    {
        // The "not active" wording here mirrors IsTranscriptionModelImprovementAvailable returning
        // false, so the text and that property need to change together.
        LorsabexMessageBox.Show(
            "Telemetry and diagnostics\n" +
            "Data sent: content-free feature interactions, reliability and performance signals, app version, and reviewed diagnostic categories.\n" +
            "Content included: no transcript or audio content.\n" +
            "Purpose: product and reliability improvement. Private Mode is the single control for this collection.\n\n" +
            "Improve transcription\n" +
            "Status: not active in this version.\n" +
            "Data sent: none.\n" +
            "Content included: no transcript or audio content.\n" +
            "Purpose: no model-improvement data collection is currently enabled.",
            "Privacy and data details",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information,
            false);
    }

}
