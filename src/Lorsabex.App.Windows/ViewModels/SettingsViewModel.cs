/*
 * Backs the settings screen by exposing dictation, startup, shortcut, update and tab state, most
 * of it read from and written to a shared MainViewModel. Changes on MainViewModel are relayed as
 * this class's own property notifications, so bindings here refresh whichever side made the
 * change. Tab switches go through SetActiveSettingsCategory, which raises the per-tab flags and
 * starts or stops the microphone child view model. Shortcut capture is a small state machine:
 * BeginHotkeyCapture arms it, the key handlers feed keys into ApplyCapturedShortcut, and success,
 * cancel or reset disarm it. Update checks run once on the first activation or on demand, and
 * every outcome is shown through SetUpdateStatus.
 */
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Updates;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Settings view model that coordinates child view models, shortcut capture and update status on
/// top of MainViewModel, which owns the stored values.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase, IViewActivationAware, IViewDeactivationAware
{
    private const string ChangelogUrl = "https://lorsabex.example/changelog/";
    private const string GeneralSettingsCategory = "General";
    private const string MicrophoneSettingsCategory = "Microphone";
    private const string AccelerationSettingsCategory = "Acceleration";
    private const string PrivacySettingsCategory = "Privacy";
    private const string AccountSettingsCategory = "Account";
    private const string LicensingSettingsCategory = "Licensing";
    private readonly MainViewModel _mainViewModel;
    private readonly IUpdateService _updateService;
    private readonly Action<UpdateInfo> _showUpdateNotification;
    /// <summary>
    /// Set before the first automatic update check is awaited, so later activations skip it even
    /// while that check is still running.
    /// </summary>
    private bool _hasCheckedForUpdatesOnActivation;
    private bool _isCheckingForUpdates;
    private bool _isCapturingHotkey;
    /// <summary>
    /// Modifier-only shortcut held between a valid modifier KeyDown and a modifier KeyUp; null
    /// whenever no such combination is waiting to be committed.
    /// </summary>
    private HotkeyShortcut? _pendingModifierOnlyShortcut;

    /// <summary>
    /// Convenience constructor that builds its own AccelerationViewModel from the same
    /// MainViewModel.
    /// </summary>
    public SettingsViewModel(MainViewModel mainViewModel)
        : this(mainViewModel, new AccelerationViewModel(mainViewModel))
    {
    }

    public SettingsViewModel(MainViewModel mainViewModel, AccelerationViewModel accelerationViewModel)
        : this(mainViewModel, accelerationViewModel, null, null, null)
    {
    }

    /// <summary>
    /// Each null service or child view model below is replaced by a default instance, except the
    /// microphone services, which are passed through unchanged to MicrophoneSettingsViewModel.
    /// </summary>
    internal SettingsViewModel(
        MainViewModel mainViewModel,
        AccelerationViewModel accelerationViewModel,
        IMicrophoneDeviceService? microphoneDeviceService = null,
        IMicrophoneTestService? microphoneTestService = null,
        IWindowsSettingsLauncher? settingsLauncher = null,
        IUpdateService? updateService = null,
        Action<UpdateInfo>? showUpdateNotification = null,
        PrivacyViewModel? privacyViewModel = null,
        AccountViewModel? accountViewModel = null,
        LicensingViewModel? licensingViewModel = null)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        AccelerationViewModel = accelerationViewModel ?? throw new ArgumentNullException(nameof(accelerationViewModel));
        MicrophoneViewModel = new MicrophoneSettingsViewModel(
            mainViewModel,
            microphoneDeviceService,
            microphoneTestService,
            settingsLauncher);
        PrivacyViewModel = privacyViewModel ?? new PrivacyViewModel(mainViewModel.Settings, new AppSettingsStore());
        AccountViewModel = accountViewModel ?? new AccountViewModel();
        LicensingViewModel = licensingViewModel ?? new LicensingViewModel();
        _updateService = updateService ?? new VelopackUpdateService();
        // Unless a callback is injected, the private modal-window method is used to present a
        // found update.
        _showUpdateNotification = showUpdateNotification ?? ShowUpdateNotification;
        ShowGeneralSettingsCommand = new RelayCommand(ShowGeneralSettings);
        ShowAccelerationSettingsCommand = new RelayCommand(async () => await ShowAccelerationSettingsAsync());
        SelectSettingsTabCommand = new RelayCommand<string?>(SelectSettingsTab);
        // CanCheckForUpdates disables the command while a check runs; IsCheckingForUpdates calls
        // InvalidateRequerySuggested so WPF re-queries it.
        CheckForUpdatesCommand = new RelayCommand(
            async () => await CheckForUpdatesAsync(),
            CanCheckForUpdates);
        OpenChangelogCommand = new RelayCommand(OpenChangelog);
        BeginHotkeyCaptureCommand = new RelayCommand(BeginHotkeyCapture);
        CancelHotkeyCaptureCommand = new RelayCommand(CancelHotkeyCapture);
        ResetHotkeyCommand = new RelayCommand(ResetHotkey);
        // Relays MainViewModel changes under this class's wrapper property names, because bindings
        // here observe this object, not MainViewModel; a hotkey change refreshes all nine derived
        // shortcut properties at once.
        _mainViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ActivationMode))
            {
                OnPropertyChanged(nameof(ActivationMode));
            }

            if (e.PropertyName == nameof(MainViewModel.TranscriptionOverlayStyle))
            {
                OnPropertyChanged(nameof(TranscriptionOverlayStyle));
            }

            if (e.PropertyName == nameof(MainViewModel.StartWithWindows))
            {
                OnPropertyChanged(nameof(StartWithWindows));
            }

            if (e.PropertyName == nameof(MainViewModel.MuteBackgroundAudioWhileSpeaking))
            {
                OnPropertyChanged(nameof(MuteBackgroundAudioWhileSpeaking));
            }

            if (e.PropertyName == nameof(MainViewModel.ActivationHotkey))
            {
                RaiseShortcutPropertiesChanged();
            }
        };

        // Field initializers run before this body, so this replaces the "Not checked" defaults at
        // once when updates cannot be checked; the text matches the unsupported branch of
        // CheckForUpdatesAsync.
        if (!_updateService.IsUpdateSupported)
        {
            SetUpdateStatus(
                HeroIconKind.ExclamationTriangle,
                "Changelog only",
                "Automatic update checks require the installed app.",
                "Install Lorsabex normally to enable update checks.",
                "Unavailable",
                "Use the changelog for release history.");
        }
    }

    /// <summary>
    /// Each Key matches a category constant, so it is the value SelectSettingsTab switches on and
    /// the Is*CategoryActive properties compare against.
    /// </summary>
    public IReadOnlyList<SettingsNavigationItem> SettingsTabs { get; } =
    [
        new(GeneralSettingsCategory, "General", HeroIconKind.PencilSquare),
        new(MicrophoneSettingsCategory, "Microphone", HeroIconKind.Microphone),
        new(AccelerationSettingsCategory, "Acceleration", HeroIconKind.RocketLaunch),
        new(PrivacySettingsCategory, "Privacy", HeroIconKind.ShieldCheck),
        new(AccountSettingsCategory, "Account", HeroIconKind.UserCircle),
        new(LicensingSettingsCategory, "Licensing", HeroIconKind.Key)
    ];

    public DictationActivationMode ActivationMode
    {
        get => _mainViewModel.ActivationMode;
        set => _mainViewModel.ActivationMode = value;
    }

    public TranscriptionOverlayStyle TranscriptionOverlayStyle
    {
        get => _mainViewModel.TranscriptionOverlayStyle;
        set => _mainViewModel.TranscriptionOverlayStyle = value;
    }

    /// <summary>
    /// The setter writes MainViewModel and the startup registration on every assignment, with no
    /// equality check.
    /// </summary>
    public bool StartWithWindows
    {
        get => _mainViewModel.StartWithWindows;
        set
        {
            _mainViewModel.StartWithWindows = value;
            new StartupRegistrationService().SetEnabled(value);
        }
    }

    public bool MuteBackgroundAudioWhileSpeaking
    {
        get => _mainViewModel.MuteBackgroundAudioWhileSpeaking;
        set => _mainViewModel.MuteBackgroundAudioWhileSpeaking = value;
    }

    /// <summary>
    /// Stored straight on the settings object and saved; the early return skips the save and
    /// notification when the value is unchanged.
    /// </summary>
    public bool AutomaticRecapPopupsEnabled
    {
        get => _mainViewModel.Settings.AutomaticRecapPopupsEnabled;
        set
        {
            if (_mainViewModel.Settings.AutomaticRecapPopupsEnabled == value)
            {
                return;
            }

            _mainViewModel.Settings.AutomaticRecapPopupsEnabled = value;
            _mainViewModel.SaveSettings();
            OnPropertyChanged();
        }
    }
    public string CurrentVersion => ApplicationVersionInfo.GetDisplayVersion();
    public string CurrentReleaseHeadline => $"v{CurrentVersion}";
    public string CurrentReleaseDetails =>
        _updateService.IsUpdateSupported
            ? "Can check and install updates."
            : "Release history is available in the changelog.";
    public string ReleaseChannel =>
        _updateService.IsUpdateSupported ? "Auto-update" : "Changelog only";
    /// <summary>
    /// The shortcut texts below are computed from MainViewModel.ActivationHotkey on each read;
    /// RaiseShortcutPropertiesChanged tells bindings to read them again.
    /// </summary>
    public IReadOnlyList<string> ShortcutKeyParts => _mainViewModel.ActivationHotkey.DisplayParts;
    public string ShortcutModifierKeyText => _mainViewModel.ActivationHotkey.ModifierDisplayText;
    public string ShortcutKeyText => _mainViewModel.ActivationHotkey.KeyDisplayText;
    public string ShortcutDisplayText => _mainViewModel.ActivationHotkey.DisplayText;
    public string ShortcutIdleText => IsCapturingHotkey ? "Press the new shortcut" : "Press all keys together";
    public string ShortcutSuccessText => IsCapturingHotkey ? "Capturing shortcut" : "Shortcut recognized";
    public string HotkeyGuidanceText =>
        "Use Ctrl, Alt, Shift, or Win with another key, or hold at least two modifiers such as Ctrl + Alt.";
    /// <summary>
    /// Null when HotkeyValidator finds nothing to warn about; HasHotkeyWarning then turns false,
    /// and whitespace-only messages count as no warning too.
    /// </summary>
    public string? HotkeyWarningText => HotkeyValidator.GetWarning(_mainViewModel.ActivationHotkey)?.Message;
    public bool HasHotkeyWarning => !string.IsNullOrWhiteSpace(HotkeyWarningText);
    public string ShortcutAccessibilityText =>
        $"Keyboard shortcut: {_mainViewModel.ActivationHotkey.AccessibilityText}. {HotkeyGuidanceText}";
    /// <summary>
    /// Only the capture methods change this; each real change also refreshes the button and prompt
    /// texts and asks WPF to re-query CanExecute.
    /// </summary>
    public bool IsCapturingHotkey
    {
        get => _isCapturingHotkey;
        private set
        {
            if (SetProperty(ref _isCapturingHotkey, value))
            {
                OnPropertyChanged(nameof(HotkeyCaptureButtonText));
                OnPropertyChanged(nameof(ShortcutIdleText));
                OnPropertyChanged(nameof(ShortcutSuccessText));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    public AccelerationViewModel AccelerationViewModel { get; }
    public MicrophoneSettingsViewModel MicrophoneViewModel { get; }
    public PrivacyViewModel PrivacyViewModel { get; }
    public AccountViewModel AccountViewModel { get; }
    public LicensingViewModel LicensingViewModel { get; }
    public string ActiveSettingsCategory => _activeSettingsCategory;
    public bool IsGeneralCategoryActive => ActiveSettingsCategory == GeneralSettingsCategory;
    public bool IsMicrophoneCategoryActive => ActiveSettingsCategory == MicrophoneSettingsCategory;
    public bool IsAccelerationCategoryActive => ActiveSettingsCategory == AccelerationSettingsCategory;
    public bool IsPrivacyCategoryActive => ActiveSettingsCategory == PrivacySettingsCategory;
    public bool IsAccountCategoryActive => ActiveSettingsCategory == AccountSettingsCategory;
    public bool IsLicensingCategoryActive => ActiveSettingsCategory == LicensingSettingsCategory;
    /// <summary>
    /// The six Is*CategoryActive flags are only raised when the category actually changes, which
    /// SetProperty reports.
    /// </summary>
    private void SetActiveSettingsCategory(string category)
    {
        if (SetProperty(ref _activeSettingsCategory, category))
        {
            OnPropertyChanged(nameof(IsGeneralCategoryActive));
            OnPropertyChanged(nameof(IsMicrophoneCategoryActive));
            OnPropertyChanged(nameof(IsAccelerationCategoryActive));
            OnPropertyChanged(nameof(IsPrivacyCategoryActive));
            OnPropertyChanged(nameof(IsAccountCategoryActive));
            OnPropertyChanged(nameof(IsLicensingCategoryActive));
        }
    }
    public string HotkeyCaptureButtonText => IsCapturingHotkey ? "Listening..." : "Change";
    public string HotkeyFeedbackText
    {
        get => _hotkeyFeedbackText;
        private set => SetProperty(ref _hotkeyFeedbackText, value);
    }
    public HeroIconKind UpdateStatusIcon
    {
        get => _updateStatusIcon;
        private set => SetProperty(ref _updateStatusIcon, value);
    }
    public string UpdateStatusHeadline
    {
        get => _updateStatusHeadline;
        private set => SetProperty(ref _updateStatusHeadline, value);
    }
    public string UpdateStatusDescription
    {
        get => _updateStatusDescription;
        private set => SetProperty(ref _updateStatusDescription, value);
    }
    public string UpdateStatusTooltip
    {
        get => _updateStatusTooltip;
        private set => SetProperty(ref _updateStatusTooltip, value);
    }
    public string LatestVersionLabel
    {
        get => _latestVersionLabel;
        private set => SetProperty(ref _latestVersionLabel, value);
    }
    public string LatestReleaseDetails
    {
        get => _latestReleaseDetails;
        private set => SetProperty(ref _latestReleaseDetails, value);
    }
    public string LastCheckedText
    {
        get => _lastCheckedText;
        private set => SetProperty(ref _lastCheckedText, value);
    }
    /// <summary>
    /// Flipping this also swaps the button label and re-queries CanExecute, so the check button
    /// disables for the whole check.
    /// </summary>
    public bool IsCheckingForUpdates
    {
        get => _isCheckingForUpdates;
        private set
        {
            if (SetProperty(ref _isCheckingForUpdates, value))
            {
                CheckForUpdatesButtonLabel = value ? "Checking..." : "Check for Updates";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    public string CheckForUpdatesButtonLabel
    {
        get => _checkForUpdatesButtonLabel;
        private set => SetProperty(ref _checkForUpdatesButtonLabel, value);
    }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand OpenChangelogCommand { get; }
    public ICommand ShowGeneralSettingsCommand { get; }
    public ICommand ShowAccelerationSettingsCommand { get; }
    public ICommand SelectSettingsTabCommand { get; }
    public ICommand BeginHotkeyCaptureCommand { get; }
    public ICommand CancelHotkeyCaptureCommand { get; }
    public ICommand ResetHotkeyCommand { get; }
    /// <summary>
    /// These defaults are shown until the first check; the constructor may overwrite the update
    /// fields immediately.
    /// </summary>
    private string _activeSettingsCategory = GeneralSettingsCategory;
    private HeroIconKind _updateStatusIcon = HeroIconKind.QuestionMarkCircle;
    private string _updateStatusHeadline = "Not checked";
    private string _updateStatusDescription = "Check for the current release.";
    private string _updateStatusTooltip = "Update status has not been checked yet.";
    private string _latestVersionLabel = "Not checked";
    private string _latestReleaseDetails = "No release data loaded.";
    private string _lastCheckedText = "Not yet";
    private string _checkForUpdatesButtonLabel = "Check for Updates";
    private string _hotkeyFeedbackText = "Current shortcut is ready.";
    /// <summary>
    /// Keys are ignored outside capture; inside it every key is marked handled so it does not reach
    /// other controls. Escape cancels before any modifier logic runs. A modifier press builds a
    /// Key.None preview from the current modifier state and keeps it pending only if the validator
    /// accepts it, for example Ctrl + Alt as the guidance text describes; a rejected lone modifier
    /// changes nothing. Any other key drops the pending preview and applies the modifiers plus that
    /// key.
    /// </summary>
    public void HandleShortcutCaptureKeyDown(KeyEventArgs e)
    {
        if (!IsCapturingHotkey)
        {
            return;
        }

        e.Handled = true;
        Key key = NormalizeEventKey(e);
        if (key == Key.Escape)
        {
            CancelHotkeyCapture();
            return;
        }

        ModifierKeys modifiers = HotkeyValidator.NormalizeModifiers(Keyboard.Modifiers);
        if (HotkeyValidator.IsModifierKey(key))
        {
            var preview = new HotkeyShortcut(modifiers, Key.None);
            if (HotkeyValidator.Validate(preview).IsValid)
            {
                _pendingModifierOnlyShortcut = preview;
                HotkeyFeedbackText =
                    $"{preview.DisplayText} is ready. Release either modifier to use it, or press another key to add it.";
            }

            return;
        }

        _pendingModifierOnlyShortcut = null;
        ApplyCapturedShortcut(modifiers, key);
    }
    /// <summary>
    /// Commits the pending modifier-only shortcut when any modifier key is released, so pressing
    /// Ctrl + Alt and releasing Alt sets Ctrl + Alt; releasing a non-modifier key does nothing. If
    /// ApplyCapturedShortcut rejects it, capture stays active.
    /// </summary>
    public void HandleShortcutCaptureKeyUp(KeyEventArgs e)
    {
        if (!IsCapturingHotkey)
        {
            return;
        }

        e.Handled = true;
        HotkeyShortcut? pendingShortcut = _pendingModifierOnlyShortcut;
        Key releasedKey = NormalizeEventKey(e);
        if (pendingShortcut is not null && HotkeyValidator.IsModifierKey(releasedKey))
        {
            _pendingModifierOnlyShortcut = null;
            ApplyCapturedShortcut(pendingShortcut.Modifiers, Key.None);
        }
    }

    /// <summary>
    /// The microphone is started only when its tab is already showing; otherwise it waits until
    /// that tab is chosen.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (IsMicrophoneCategoryActive)
        {
            await MicrophoneViewModel.ActivateAsync();
        }

        if (_hasCheckedForUpdatesOnActivation)
        {
            return;
        }

        _hasCheckedForUpdatesOnActivation = true;
        await CheckForUpdatesAsync();
    }

    /// <summary>
    /// Stops only the microphone; the acceleration and update state are left as they are.
    /// </summary>
    public void Deactivate() => MicrophoneViewModel.Deactivate();
    private bool CanCheckForUpdates() => !IsCheckingForUpdates;

    /// <summary>
    /// Each tab switch other than Microphone deactivates the microphone first so it is not left
    /// running on a hidden tab.
    /// </summary>
    private void ShowGeneralSettings()
    {
        MicrophoneViewModel.Deactivate();
        SetActiveSettingsCategory(GeneralSettingsCategory);
    }

    /// <summary>
    /// The category is set before awaiting activation, so the tab shows at once while the
    /// microphone starts.
    /// </summary>
    private async Task ShowMicrophoneSettingsAsync()
    {
        SetActiveSettingsCategory(MicrophoneSettingsCategory);
        await MicrophoneViewModel.ActivateAsync();
    }

    private async Task ShowAccelerationSettingsAsync()
    {
        MicrophoneViewModel.Deactivate();
        SetActiveSettingsCategory(AccelerationSettingsCategory);
        await AccelerationViewModel.RefreshCachedStateAsync();
    }

    /// <summary>
    /// async void because the command takes a synchronous action; null or unrecognised categories
    /// fall through and change nothing.
    /// </summary>
    private async void SelectSettingsTab(string? category)
    {
        switch (category)
        {
            case GeneralSettingsCategory:
                ShowGeneralSettings();
                break;
            case MicrophoneSettingsCategory:
                await ShowMicrophoneSettingsAsync();
                break;
            case AccelerationSettingsCategory:
                await ShowAccelerationSettingsAsync();
                break;
            case PrivacySettingsCategory:
            case AccountSettingsCategory:
            case LicensingSettingsCategory:
                MicrophoneViewModel.Deactivate();
                SetActiveSettingsCategory(category);
                break;
        }
    }
    /// <summary>
    /// Modifiers are normalized, and a modifier key passed as the main key is cleared, so (Ctrl,
    /// LeftCtrl) becomes the modifier-only Ctrl. MainViewModel validates and stores the candidate.
    /// On rejection capture stays on and the error or a fallback text is shown; on success capture
    /// ends and any validator warning is appended to the confirmation. Returns whether the shortcut
    /// was stored.
    /// </summary>
    internal bool ApplyCapturedShortcut(ModifierKeys modifiers, Key key)
    {
        modifiers = HotkeyValidator.NormalizeModifiers(modifiers);
        if (HotkeyValidator.IsModifierKey(key))
        {
            key = Key.None;
        }

        var candidate = new HotkeyShortcut(modifiers, key);
        if (!_mainViewModel.TrySetActivationHotkey(candidate, out string? validationError))
        {
            HotkeyFeedbackText = validationError ?? "That shortcut cannot be used.";
            return false;
        }

        IsCapturingHotkey = false;
        HotkeyWarning? warning = HotkeyValidator.GetWarning(_mainViewModel.ActivationHotkey);
        HotkeyFeedbackText = warning is null
            ? $"Shortcut set to {_mainViewModel.ActivationHotkey.DisplayText}."
            : $"Shortcut set to {_mainViewModel.ActivationHotkey.DisplayText}. Warning: {warning.Message}";
        RaiseShortcutPropertiesChanged();
        return true;
    }
    /// <summary>
    /// Clearing the pending shortcut drops a modifier combination left from an earlier capture.
    /// </summary>
    private void BeginHotkeyCapture()
    {
        IsCapturingHotkey = true;
        _pendingModifierOnlyShortcut = null;
        HotkeyFeedbackText = "Press the shortcut you want to use.";
    }

    private void CancelHotkeyCapture()
    {
        IsCapturingHotkey = false;
        _pendingModifierOnlyShortcut = null;
        HotkeyFeedbackText = "Shortcut change cancelled.";
    }

    /// <summary>
    /// MainViewModel chooses the default shortcut; the feedback text reads it back after the reset.
    /// </summary>
    private void ResetHotkey()
    {
        _mainViewModel.ResetActivationHotkey();
        IsCapturingHotkey = false;
        HotkeyFeedbackText = $"Shortcut reset to {_mainViewModel.ActivationHotkey.DisplayText}.";
        RaiseShortcutPropertiesChanged();
    }

    /// <summary>
    /// WPF reports Alt combinations as Key.System and IME input as Key.ImeProcessed, with the real
    /// key in SystemKey or ImeProcessedKey; without this, Alt + letter shortcuts would capture the
    /// wrong key.
    /// </summary>
    private static Key NormalizeEventKey(KeyEventArgs e) => e.Key switch
    {
        Key.System => e.SystemKey,
        Key.ImeProcessed => e.ImeProcessedKey,
        _ => e.Key
    };

    private void RaiseShortcutPropertiesChanged()
    {
        OnPropertyChanged(nameof(ShortcutKeyParts));
        OnPropertyChanged(nameof(ShortcutModifierKeyText));
        OnPropertyChanged(nameof(ShortcutKeyText));
        OnPropertyChanged(nameof(ShortcutDisplayText));
        OnPropertyChanged(nameof(ShortcutIdleText));
        OnPropertyChanged(nameof(ShortcutSuccessText));
        OnPropertyChanged(nameof(ShortcutAccessibilityText));
        OnPropertyChanged(nameof(HotkeyWarningText));
        OnPropertyChanged(nameof(HasHotkeyWarning));
    }

    /// <summary>
    /// Guards re-entry itself because ActivateAsync calls it directly, bypassing the command's
    /// CanExecute. LastCheckedText is stamped in the current culture's short date and time ("g")
    /// after a reply or a failure. The finally block clears the busy flag on every path, including
    /// the early returns.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (IsCheckingForUpdates)
        {
            return;
        }

        IsCheckingForUpdates = true;
        LastCheckedText = "Checking...";

        try
        {
            if (!_updateService.IsUpdateSupported)
            {
                SetUpdateStatus(
                    HeroIconKind.ExclamationTriangle,
                    "Changelog only",
                    "Automatic update checks require the installed app.",
                    "Install Lorsabex normally to enable update checks.",
                    "Unavailable",
                    "Use the changelog for release history.");
                return;
            }

            UpdateInfo? update = await _updateService.CheckForUpdatesAsync();
            LastCheckedText = DateTime.Now.ToString("g");

            if (update is null)
            {
                SetUpdateStatus(
                    HeroIconKind.CheckBadge,
                    "Up to date",
                    "Installed version matches the current release.",
                    $"v{CurrentVersion} is current.",
                    "Current",
                    "No update available.");
                return;
            }

            // Size example: 5,242,880 bytes / 1024 / 1024 = 5.0, which F1 formats as "5.0 MB delta
            // update." before the summarized notes.
            string updateType = update.IsDelta ? "delta update" : "full update";
            double sizeMb = update.DownloadSizeBytes / 1024d / 1024d;
            string releaseNotes = SummarizeReleaseNotes(update.ReleaseNotes);
            SetUpdateStatus(
                HeroIconKind.ArrowDownTray,
                $"Update available: v{update.NewVersion}",
                "A newer release is available.",
                $"Update available: v{update.NewVersion}.",
                $"v{update.NewVersion}",
                $"{sizeMb:F1} MB {updateType}. {releaseNotes}");
            // Marshalled to the UI thread; awaiting it waits for the callback, so with the default
            // modal window the check stays busy until the dialog closes.
            await Application.Current!.Dispatcher.InvokeAsync(() => _showUpdateNotification(update));
        }
        catch (Exception)
        {
            LastCheckedText = DateTime.Now.ToString("g");
            SetUpdateStatus(
                HeroIconKind.ExclamationTriangle,
                "Check failed",
                "Could not verify the current release.",
                "Could not verify the current release.",
                "Unknown",
                "Try again or open the changelog.");
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
    }

    /// <summary>
    /// Opened modally and owned by the main window, so it centres on it and blocks it until closed.
    /// </summary>
    private void ShowUpdateNotification(UpdateInfo update)
    {
        var window = new UpdateNotificationWindow(_updateService, update, UpdateNotificationInitialStage.Review, true)
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    /// <summary>
    /// UseShellExecute is needed so the operating system opens the address in the default handler;
    /// .NET Core defaults it to false, and Process.Start would then treat the address as an
    /// executable.
    /// </summary>
    private void OpenChangelog()
    {
        try
        {
            Process.Start(new ProcessStartInfo(ChangelogUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Passes the current latest-version values back in, so a failed launch changes only
            // the status line and keeps earlier release data.
            SetUpdateStatus(
                HeroIconKind.ExclamationTriangle,
                "Changelog unavailable",
                "Could not open the changelog link.",
                "Could not open the changelog link.",
                LatestVersionLabel,
                LatestReleaseDetails);
        }
    }
    /// <summary>
    /// Every update outcome goes through here, so the six displayed fields always change together.
    /// </summary>
    private void SetUpdateStatus(
        HeroIconKind icon,
        string headline,
        string description,
        string tooltip,
        string latestVersionLabel,
        string latestReleaseDetails)
    {
        UpdateStatusIcon = icon;
        UpdateStatusHeadline = headline;
        UpdateStatusDescription = description;
        UpdateStatusTooltip = tooltip;
        LatestVersionLabel = latestVersionLabel;
        LatestReleaseDetails = latestReleaseDetails;
    }

    /// <summary>
    /// Builds a one-line summary from at most three release-note lines. Carriage returns are
    /// removed, lines are split on line feeds with empty ones dropped, and leading markdown markers
    /// and spaces are stripped. Example: "## v2\r\n- Fix A\r\n\r\n* Fix B\n- Fix C" gives "v2",
    /// "Fix A", "Fix B" and stops at three, returning "v2 Fix A Fix B".
    /// </summary>
    private static string SummarizeReleaseNotes(string? releaseNotes)
    {
        if (string.IsNullOrWhiteSpace(releaseNotes))
        {
            return "See the changelog for release notes.";
        }

        string[] lines = releaseNotes
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var selected = new List<string>();
        foreach (string line in lines)
        {
            string cleaned = line.Trim().TrimStart('#', '-', '*', '>', ' ');
            // A line made only of markers, such as "- ", is empty after trimming and is skipped
            // without counting toward the three.
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                continue;
            }

            selected.Add(cleaned);
            if (selected.Count == 3)
            {
                break;
            }
        }

        // Null, blank or all-marker notes all lead to the same changelog hint.
        return selected.Count == 0
            ? "See the changelog for release notes."
            : string.Join(" ", selected);
    }
}

/// <summary>
/// Describes one settings tab: Key is the category string passed to SelectSettingsTab, Label is the
/// shown text, and IconKind is its icon.
/// </summary>
public sealed record SettingsNavigationItem(string Key, string Label, HeroIconKind IconKind);
