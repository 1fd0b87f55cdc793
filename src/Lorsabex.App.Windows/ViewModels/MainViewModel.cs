using Lorsabex.App.Windows.Services;
using Lorsabex.Core;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Output;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// The app-wide state behind the tray and dashboard: settings (loaded and saved through
/// <see cref="AppSettingsStore"/>), status, automatic setup progress, models, language favourites and
/// usage totals. It is the transcript sink and insertion-mode provider of the dictation session.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase, ITranscriptSink, IInsertionModeProvider, IDisposable
{
    private readonly AppSettingsStore _settingsStore;
    private readonly CancellationTokenSource _shutdownCancellation = new();
    private string _status = "Starting...";
    private string _lastTranscript = string.Empty;
    private bool _isAutoSetupVisible;
    private bool _isAutoSetupIndeterminate;
    private double _autoSetupProgress;
    private string _autoSetupTitle = string.Empty;
    private string _autoSetupMessage = string.Empty;
    private string _autoSetupAvailabilityMessage = string.Empty;

    public MainViewModel()
        : this(new AppSettingsStore())
    {
    }

    internal MainViewModel(AppSettingsStore settingsStore)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        Settings = _settingsStore.Load();
        InitializeModelCommands();
    }

    partial void InitializeModelCommands();

    public event EventHandler<ActivationHotkeyChangeRequestedEventArgs>? ActivationHotkeyChangeRequested;
    public event EventHandler? PreferredTranscriptionLanguageChanged;
    public event EventHandler? FavoriteTranscriptionLanguagesChanged;

    public AppSettings Settings { get; }

    internal AppSettingsStore SettingsStore => _settingsStore;

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value ?? string.Empty);
    }

    public string LastTranscript
    {
        get => _lastTranscript;
        private set => SetProperty(ref _lastTranscript, value);
    }

    private CancellationToken ShutdownToken => _shutdownCancellation.Token;

    // ── Settings wrappers ─────────────────────────────────────────────────

    public InsertionMode PreferredInsertionMode => Settings.PreferredInsertionMode;

    public bool PrivateMode
    {
        get => Settings.PrivateMode;
        set => SetSetting(Settings.PrivateMode, value, v => Settings.PrivateMode = v);
    }

    /// <summary>Private mode was changed on the shared settings elsewhere (the Privacy page).</summary>
    public void NotifyPrivateModeChanged() => OnPropertyChanged(nameof(PrivateMode));

    public DictationActivationMode ActivationMode
    {
        get => Settings.ActivationMode;
        set => SetSetting(Settings.ActivationMode, value, v => Settings.ActivationMode = v);
    }

    public bool StartWithWindows
    {
        get => Settings.StartWithWindows;
        set => SetSetting(Settings.StartWithWindows, value, v => Settings.StartWithWindows = v);
    }

    public bool MuteBackgroundAudioWhileSpeaking
    {
        get => Settings.MuteBackgroundAudioWhileSpeaking;
        set => SetSetting(Settings.MuteBackgroundAudioWhileSpeaking, value, v => Settings.MuteBackgroundAudioWhileSpeaking = v);
    }

    public TranscriptionOverlayStyle TranscriptionOverlayStyle
    {
        get => Settings.TranscriptionOverlayStyle;
        set => SetSetting(Settings.TranscriptionOverlayStyle, value, v => Settings.TranscriptionOverlayStyle = v);
    }

    public AccelerationPreference AccelerationPreference
    {
        get => Settings.AccelerationPreference;
        set => SetSetting(Settings.AccelerationPreference, value, v => Settings.AccelerationPreference = v);
    }

    public WeeklyGoalMode WeeklyGoalMode => Settings.WeeklyGoalMode;
    public int? WeeklyWordGoal => Settings.WeeklyWordGoal;

    public HotkeyShortcut ActivationHotkey => AppHotkeys.ResolveDictation(Settings);

    public void SaveSettings() => _settingsStore.Save(Settings);

    /// <summary>Asks the running hotkey registration to take <paramref name="shortcut"/>; stores it only when accepted.</summary>
    public bool TrySetActivationHotkey(HotkeyShortcut shortcut, out string? validationError)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        var validation = HotkeyValidator.Validate(shortcut);
        if (!validation.IsValid)
        {
            validationError = validation.Message;
            return false;
        }

        var normalized = shortcut with { Modifiers = HotkeyValidator.NormalizeModifiers(shortcut.Modifiers) };
        if (normalized == ActivationHotkey)
        {
            validationError = null;
            return true;
        }

        var request = new ActivationHotkeyChangeRequestedEventArgs(normalized);
        if (ActivationHotkeyChangeRequested is { } handler)
        {
            handler(this, request);
        }
        else
        {
            request.Accept();
        }

        if (!request.Accepted)
        {
            validationError = request.ErrorMessage;
            return false;
        }

        Settings.ActivationHotkeyModifiers = normalized.Modifiers;
        Settings.ActivationHotkeyKey = normalized.Key;
        SaveSettings();
        OnPropertyChanged(nameof(ActivationHotkey));
        validationError = null;
        return true;
    }

    public void ResetActivationHotkey() => TrySetActivationHotkey(AppHotkeys.DefaultDictation, out _);

    public void SetWeeklyGoalPreference(WeeklyGoalMode mode, int? goal)
    {
        Settings.WeeklyGoalMode = mode;
        Settings.WeeklyWordGoal = mode == WeeklyGoalMode.Custom ? goal : null;
        SaveSettings();
        OnPropertyChanged(nameof(WeeklyGoalMode));
        OnPropertyChanged(nameof(WeeklyWordGoal));
    }

    private void SetSetting<T>(T current, T value, Action<T> assign, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(current, value))
            return;

        assign(value);
        SaveSettings();
        OnPropertyChanged(propertyName);
    }

    // ── Transcription languages ───────────────────────────────────────────

    public IReadOnlyList<string> FavoriteTranscriptionLanguageCodes => Settings.FavoriteTranscriptionLanguageCodes;

    public void SetPreferredTranscriptionLanguage(string languageCode)
    {
        string normalized = TranscriptionLanguagePreference.Normalize(languageCode);
        if (string.Equals(Settings.PreferredTranscriptionLanguageCode, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        Settings.PreferredTranscriptionLanguageCode = normalized;
        SaveSettings();
        PreferredTranscriptionLanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsFavoriteTranscriptionLanguage(string languageCode) =>
        Settings.FavoriteTranscriptionLanguageCodes.Contains(
            TranscriptionLanguagePreference.Normalize(languageCode),
            StringComparer.OrdinalIgnoreCase);

    public bool CanAddFavoriteTranscriptionLanguage(string languageCode) =>
        IsFavoriteTranscriptionLanguage(languageCode)
        || Settings.FavoriteTranscriptionLanguageCodes.Count < AppSettingsDefaults.MaxFavoriteTranscriptionLanguages;

    public void ToggleFavoriteTranscriptionLanguage(string languageCode)
    {
        string normalized = TranscriptionLanguagePreference.Normalize(languageCode);
        var codes = Settings.FavoriteTranscriptionLanguageCodes;
        int index = codes.FindIndex(code => string.Equals(code, normalized, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            codes.RemoveAt(index);
        else if (CanAddFavoriteTranscriptionLanguage(normalized))
            codes.Add(normalized);
        else
            return;

        Settings.FavoriteTranscriptionLanguageCodes = AppSettingsDefaults.NormalizeFavoriteTranscriptionLanguageCodes(codes);
        SaveSettings();
        OnPropertyChanged(nameof(FavoriteTranscriptionLanguageCodes));
        FavoriteTranscriptionLanguagesChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── Usage totals ──────────────────────────────────────────────────────

    public long TotalWordsDictated => Settings.TotalWordsDictated;
    public double TotalSpeakingDurationSeconds => Settings.TotalSpeakingDurationSeconds;
    public long TotalSpeakingWords => Settings.TotalSpeakingWords;
    public double TotalTimeSavedSeconds => Settings.TotalTimeSavedSeconds;

    // ── Automatic setup ───────────────────────────────────────────────────

    public bool IsAutoSetupVisible
    {
        get => _isAutoSetupVisible;
        private set => SetProperty(ref _isAutoSetupVisible, value);
    }

    public bool IsAutoSetupIndeterminate
    {
        get => _isAutoSetupIndeterminate;
        private set => SetProperty(ref _isAutoSetupIndeterminate, value);
    }

    public double AutoSetupProgress
    {
        get => _autoSetupProgress;
        private set
        {
            if (SetProperty(ref _autoSetupProgress, value))
            {
                OnPropertyChanged(nameof(AutoSetupProgressText));
                OnPropertyChanged(nameof(AutoSetupTimeEstimate));
            }
        }
    }

    public string AutoSetupTitle
    {
        get => _autoSetupTitle;
        private set => SetProperty(ref _autoSetupTitle, value);
    }

    public string AutoSetupMessage
    {
        get => _autoSetupMessage;
        private set => SetProperty(ref _autoSetupMessage, value);
    }

    public string AutoSetupAvailabilityMessage
    {
        get => _autoSetupAvailabilityMessage;
        private set => SetProperty(ref _autoSetupAvailabilityMessage, value);
    }

    public string AutoSetupProgressText => IsAutoSetupIndeterminate ? string.Empty : $"{AutoSetupProgress:0}%";

    public string AutoSetupTimeEstimate => AutoSetupProgress switch
    {
        < 10 => "This usually takes a few minutes.",
        < 80 => "Downloading and preparing files.",
        < 100 => "Almost done.",
        _ => string.Empty
    };

    public void BeginAutoSetup(string message)
    {
        AutoSetupTitle = "Setting up Lorsabex";
        AutoSetupMessage = message;
        AutoSetupAvailabilityMessage = "You can keep using your PC while setup finishes.";
        IsAutoSetupIndeterminate = true;
        AutoSetupProgress = 0;
        IsAutoSetupVisible = true;
        Settings.LastAutoSetupStatus = "running";
    }

    /// <summary>Reports setup progress (0-100); at 100 the setup is complete and the panel closes.</summary>
    public void UpdateAutoSetup(string message, double progress)
    {
        AutoSetupMessage = message;
        IsAutoSetupIndeterminate = false;
        AutoSetupProgress = Math.Clamp(progress, 0, 100);
        if (AutoSetupProgress >= 100)
        {
            IsAutoSetupVisible = false;
            Settings.LastAutoSetupStatus = "completed";
            Settings.AutoSetupCompletedVersion = ApplicationVersionInfo.GetDisplayVersion();
            SaveSettings();
        }
    }

    public void FailAutoSetup(string message)
    {
        AutoSetupTitle = "Setup needs your attention";
        AutoSetupMessage = message;
        AutoSetupAvailabilityMessage = "Choose a model in Models to continue.";
        IsAutoSetupIndeterminate = false;
        IsAutoSetupVisible = true;
        Settings.LastAutoSetupStatus = "failed";
        SaveSettings();
    }

    // ── Dictation session joins ───────────────────────────────────────────

    public void OnPartialResult(string text)
    {
        Status = "Listening...";
    }

    public void OnFinalResult(string text)
    {
        LastTranscript = text ?? string.Empty;
        Status = "Ready";
    }

    /// <summary>Stops long-running work (downloads) when the app shuts down.</summary>
    public void CancelForShutdown()
    {
        if (!_shutdownCancellation.IsCancellationRequested)
            _shutdownCancellation.Cancel();
    }

    public void Dispose()
    {
        CancelForShutdown();
        _shutdownCancellation.Dispose();
    }
}
