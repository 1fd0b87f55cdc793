/*
 * Drives a microphone settings page: it lists the active input devices, saves the chosen device
 * and fallback mode into the main view model's settings, runs a test on the chosen input, and
 * keeps a live level meter running while the page is active. Device loading and testing are
 * versioned operations started by BeginOperation, which cancels the previous one and advances a
 * counter. Results that arrive after the counter has moved on, or after the page is deactivated,
 * are dropped. The live monitor runs under its own cancellation source; it is stopped for a test
 * and restarted afterwards. Device-change events are posted to the captured synchronization
 * context, and they refresh the list at once or, during a test, once the test ends.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class MicrophoneSettingsViewModel : ViewModelBase, IViewActivationAware, IViewDeactivationAware
{
    private readonly MainViewModel _mainViewModel;
    private readonly IMicrophoneDeviceService _deviceService;
    private readonly IMicrophoneTestService _testService;
    private readonly IWindowsSettingsLauncher _settingsLauncher;
    /// <summary>
    /// Captured at construction so that device-change events raised on another thread can be posted
    /// back to it; when it is null they are handled inline.
    /// </summary>
    private readonly SynchronizationContext? _synchronizationContext;
    /// <summary>
    /// Cancellation for the load or test now running, or null when none is. BeginOperation replaces
    /// it, and EndOperation clears it only if it is still the same instance.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Kept separate from the operation source, so cancelling a load or test does not by itself
    /// stop the meter.
    /// </summary>
    private CancellationTokenSource? _monitorCancellation;
    private MicrophoneInputOption? _selectedInput;
    private MicrophoneSettingsState _state;
    private float _inputLevel;
    /// <summary>
    /// True while PopulateInputs rebuilds the list, so selection changes made during Clear and Add
    /// are stored without saving settings or restarting the monitor.
    /// </summary>
    private bool _isPopulating;
    private bool _isActive;
    /// <summary>
    /// Advanced by CancelCurrentOperation and again by BeginOperation, so starting from 3 a refresh
    /// runs as version 5. If the user then picks another input, the counter moves to 6, and the
    /// refresh's result, checked against 5, is discarded.
    /// </summary>
    private int _operationVersion;
    /// <summary>
    /// Set when devices change during a test; the test's finally block consumes it and starts a
    /// refresh.
    /// </summary>
    private bool _deviceRefreshPending;
    /// <summary>
    /// Written by PopulateInputs when it falls back to the Windows default. RefreshDevicesAsync
    /// shows it after SetReadyState has set the ordinary text, then clears it.
    /// </summary>
    private string? _fallbackNotice;
    private string _statusHeadline = "Choose an input device";
    private string _statusDescription = "Select a microphone, then run a short test to check its input.";

    public ObservableCollection<MicrophoneInputOption> Inputs { get; } = [];
    /// <summary>
    /// The order matters, because the SelectedFallback getter returns the first entry when the
    /// saved mode matches neither.
    /// </summary>
    public IReadOnlyList<MicrophoneFallbackOption> FallbackOptions { get; } =
    [
        new(MicrophoneFallbackMode.WindowsDefault,
            "Switch to Windows default",
            "Keeps Lorsabex available when a pinned microphone disconnects."),
        new(MicrophoneFallbackMode.KeepSelection,
            "Keep selection and warn",
            "Waits for the selected microphone to reconnect.")
    ];

    internal MicrophoneSettingsViewModel(
        MainViewModel mainViewModel,
        IMicrophoneDeviceService? deviceService = null,
        IMicrophoneTestService? testService = null,
        IWindowsSettingsLauncher? settingsLauncher = null)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        // Any service that is not supplied falls back to its concrete implementation.
        _deviceService = deviceService ?? new MicrophoneDeviceService();
        _testService = testService ?? new MicrophoneTestService();
        _settingsLauncher = settingsLauncher ?? new WindowsSettingsLauncher();
        _synchronizationContext = SynchronizationContext.Current;
        _deviceService.DevicesChanged += OnDevicesChanged;

        // These predicates depend on State. RaiseStatePropertiesChanged and the operation helpers
        // call CommandManager.InvalidateRequerySuggested so that WPF re-evaluates them.
        RefreshDevicesCommand = new RelayCommand(
            async () => await RefreshDevicesAsync(),
            () => !IsBusy);
        TestMicrophoneCommand = new RelayCommand(
            async () => await TestMicrophoneAsync(),
            CanTestMicrophone);
        // The settings commands have no predicate; a launch failure is reported as the Error state
        // by OpenSettingsAsync.
        OpenSoundSettingsCommand = new RelayCommand(
            async () => await OpenSettingsAsync("ms-settings:sound"));
        OpenPrivacySettingsCommand = new RelayCommand(
            async () => await OpenSettingsAsync("ms-settings:privacy-microphone"));
    }

    public MicrophoneFallbackOption SelectedFallback
    {
        get => FallbackOptions.FirstOrDefault(option => option.Mode == _mainViewModel.Settings.MicrophoneFallbackMode)
            ?? FallbackOptions[0];
        set
        {
            // A null or unchanged mode returns early, so nothing is saved twice.
            if (value is null || value.Mode == _mainViewModel.Settings.MicrophoneFallbackMode)
                return;

            _mainViewModel.Settings.MicrophoneFallbackMode = value.Mode;
            _mainViewModel.SaveSettings();
            OnPropertyChanged(nameof(SelectedFallback));

            // When the mode switches to Windows default while the pinned device is missing, a
            // refresh lets PopulateInputs apply the fallback right away.
            if (value.Mode == MicrophoneFallbackMode.WindowsDefault && SelectedInput?.IsAvailable == false)
                _ = RefreshDevicesAsync();
        }
    }

    public MicrophoneInputOption? SelectedInput
    {
        get => _selectedInput;
        set
        {
            // SetProperty returns false when the value is unchanged; during population the value
            // is only stored.
            if (!SetProperty(ref _selectedInput, value) || _isPopulating)
                return;

            // Cancels any load or test still running, so its late result cannot overwrite the
            // status of the new selection.
            CancelCurrentOperation();
            // The Windows default entry is saved as a null id and name, so the preference follows
            // whatever Windows reports as default.
            MicrophonePreference.ApplySelection(
                _mainViewModel.Settings,
                value?.IsWindowsDefault == true ? null : value?.DeviceId,
                value?.IsWindowsDefault == true ? null : value?.Name);
            _mainViewModel.SaveSettings();
            // The level is reset, the status is recomputed, and StartLiveMonitor replaces any
            // existing monitor with one on the new input.
            InputLevel = 0;
            SetReadyState();
            OnPropertyChanged(nameof(IsMeterListening));
            StartLiveMonitor();
        }
    }

    public MicrophoneSettingsState State
    {
        get => _state;
        private set
        {
            if (SetProperty(ref _state, value))
                RaiseStatePropertiesChanged();
        }
    }

    public float InputLevel
    {
        get => _inputLevel;
        // Clamped to the meter's 0 to 1 range; a reported 1.3 shows as 1.
        private set => SetProperty(ref _inputLevel, Math.Clamp(value, 0f, 1f));
    }

    public string StatusHeadline
    {
        get => _statusHeadline;
        private set => SetProperty(ref _statusHeadline, value);
    }

    public string StatusDescription
    {
        get => _statusDescription;
        private set => SetProperty(ref _statusDescription, value);
    }

    /// <summary>
    /// Loading and Testing count as busy, which disables refreshing, testing and input changes.
    /// </summary>
    public bool IsBusy => State is MicrophoneSettingsState.Loading or MicrophoneSettingsState.Testing;
    public bool CanChangeInput => !IsBusy;
    public bool IsTesting => State == MicrophoneSettingsState.Testing;
    /// <summary>
    /// Depends on _isActive and the selection rather than on State, so the callers that change
    /// those raise its notification themselves.
    /// </summary>
    public bool IsMeterListening => _isActive && (SelectedInput?.IsAvailable ?? false);
    public bool HasSuccessfulTest => State == MicrophoneSettingsState.Working;

    public bool HasTestFailure => State
        is MicrophoneSettingsState.VeryQuiet
            or MicrophoneSettingsState.Clipping
            or MicrophoneSettingsState.HighBackgroundNoise
            or MicrophoneSettingsState.NoSignal
            or MicrophoneSettingsState.PermissionBlocked
            or MicrophoneSettingsState.NoDevice
            or MicrophoneSettingsState.DeviceUnavailable
            or MicrophoneSettingsState.DeviceInUse
            or MicrophoneSettingsState.AudioServiceUnavailable
            or MicrophoneSettingsState.Error;

    /// <summary>
    /// Both Windows Settings shortcuts appear together for every failure state.
    /// </summary>
    public bool ShowPrivacyAction => HasTestFailure;
    public bool ShowSoundAction => HasTestFailure;

    public HeroIconKind StatusIcon => State switch
    {
        MicrophoneSettingsState.Working => HeroIconKind.CheckCircle,
        MicrophoneSettingsState.VeryQuiet or MicrophoneSettingsState.Clipping or MicrophoneSettingsState.HighBackgroundNoise => HeroIconKind.ExclamationTriangle,
        MicrophoneSettingsState.NoSignal => HeroIconKind.Signal,
        MicrophoneSettingsState.PermissionBlocked => HeroIconKind.ShieldCheck,
        MicrophoneSettingsState.NoDevice or MicrophoneSettingsState.DeviceUnavailable or
        MicrophoneSettingsState.DeviceInUse or MicrophoneSettingsState.AudioServiceUnavailable or
        MicrophoneSettingsState.Error => HeroIconKind.ExclamationTriangle,
        _ => HeroIconKind.Microphone
    };

    public ICommand RefreshDevicesCommand { get; }
    public ICommand TestMicrophoneCommand { get; }
    public ICommand OpenSoundSettingsCommand { get; }
    public ICommand OpenPrivacySettingsCommand { get; }

    /// <summary>
    /// _isActive must be set before the refresh starts, because IsCurrent treats any result as
    /// stale while the page is inactive.
    /// </summary>
    public Task ActivateAsync()
    {
        _isActive = true;
        OnPropertyChanged(nameof(IsMeterListening));
        return RefreshDevicesAsync();
    }

    /// <summary>
    /// Clearing _isActive makes every pending result stale. A page that was loading or testing gets
    /// a non-busy status here, so it does not stay stuck when it is shown again.
    /// </summary>
    public void Deactivate()
    {
        _isActive = false;
        OnPropertyChanged(nameof(IsMeterListening));
        CancelCurrentOperation();
        StopLiveMonitor();
        InputLevel = 0;
        if (IsBusy)
            SetReadyState();
    }

    internal async Task RefreshDevicesAsync()
    {
        var operation = BeginOperation(MicrophoneSettingsState.Loading);
        StatusHeadline = "Finding microphones";
        StatusDescription = "Checking the active Windows audio input devices.";

        try
        {
            var devices = await _deviceService.GetActiveInputsAsync(operation.Token);
            // The selection or page may have changed during the await; a stale result leaves the
            // list untouched.
            if (!IsCurrent(operation.Version))
                return;

            PopulateInputs(devices);
            // SetReadyState derives the status from the rebuilt list and selection, and any
            // fallback notice then overrides its text.
            SetReadyState();
            if (_fallbackNotice is not null)
            {
                StatusHeadline = "Microphone switched automatically";
                StatusDescription = _fallbackNotice;
                _fallbackNotice = null;
            }

            OnPropertyChanged(nameof(IsMeterListening));
            StartLiveMonitor();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the current operation reports errors. A cancelled operation leaves the status
            // to whatever cancelled it.
            if (IsCurrent(operation.Version))
            {
                State = MicrophoneSettingsState.Error;
                StatusHeadline = "Microphones could not be loaded";
                StatusDescription = "Refresh the list or open Windows sound settings. (" + ex.Message + ")";
            }
        }
        finally
        {
            // Runs on every path; EndOperation leaves the cancellation source alone if a newer
            // operation already owns it.
            EndOperation(operation);
        }
    }

    internal async Task TestMicrophoneAsync()
    {
        if (!CanTestMicrophone())
            return;

        // The monitor is stopped so that only the test's progress drives the meter; the monitor's
        // handler also ignores levels while IsTesting.
        StopLiveMonitor();
        var operation = BeginOperation(MicrophoneSettingsState.Testing);
        InputLevel = 0;
        StatusHeadline = "Listening for five seconds";
        StatusDescription = "Speak normally into the selected microphone.";
        // A null id asks the test service for the Windows default input.
        var deviceId = SelectedInput?.IsWindowsDefault == true ? null : SelectedInput?.DeviceId;
        // Progress<T> posts to the synchronization context current when it is created, so this
        // handler runs there; levels from a superseded test are ignored.
        var progress = new Progress<float>(level =>
        {
            if (IsCurrent(operation.Version))
                InputLevel = level;
        });

        try
        {
            var result = await _testService.TestAsync(deviceId, progress, operation.Token);
            if (!IsCurrent(operation.Version))
                return;

            ApplyTestResult(result);
            // Only whether a signal was detected is saved with the settings.
            MicrophonePreference.ApplyTestResult(_mainViewModel.Settings, result.SignalDetected);
            _mainViewModel.SaveSettings();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (IsCurrent(operation.Version))
            {
                State = MicrophoneSettingsState.Error;
                StatusHeadline = "Microphone test failed";
                StatusDescription = "Lorsabex could not complete the test. Try again or check Windows sound settings. (" + ex.Message + ")";
            }
        }
        finally
        {
            // EndOperation runs first, and by then State is a result, Error or Ready rather than
            // Testing, so StartLiveMonitor's busy check can pass. If a newer load has started, the
            // monitor stays off.
            EndOperation(operation);
            StartLiveMonitor();
            // A device change deferred during the test is handled now, but only while the page is
            // still active.
            if (_deviceRefreshPending && _isActive)
            {
                _deviceRefreshPending = false;
                _ = RefreshDevicesAsync();
            }
        }
    }

    /// <summary>
    /// With devices A (default) and B, the list becomes "Windows default — A", then A and B as
    /// pinnable entries. The default entry exists only when some device is marked default.
    /// </summary>
    private void PopulateInputs(IReadOnlyList<MicrophoneDeviceSnapshot> devices)
    {
        var preferredId = _mainViewModel.Settings.PreferredAudioInputDeviceId;
        var preferredName = _mainViewModel.Settings.PreferredAudioInputDeviceName;
        var defaultDevice = devices.FirstOrDefault(d => d.IsDefault);

        _isPopulating = true;
        try
        {
            Inputs.Clear();
            if (defaultDevice is not null)
                Inputs.Add(new MicrophoneInputOption(
                    null,
                    "Windows default — " + (defaultDevice.Name ?? "Default microphone"),
                    "Follows changes made in Windows sound settings.",
                    true,
                    true));

            foreach (var device in devices)
                Inputs.Add(new MicrophoneInputOption(
                    device.Id,
                    device.Name ?? "Unnamed microphone",
                    device.IsDefault ? "Current Windows default · pinned to this device" : "Available microphone",
                    false,
                    device.IsAvailable));

            // Matches the saved id ordinally against pinned entries only. When the saved id is
            // null or blank, nothing matches and the default entry is chosen below.
            var selected = Inputs.FirstOrDefault(input => !input.IsWindowsDefault
                && string.Equals(input.DeviceId, preferredId, StringComparison.Ordinal));

            // The saved device is absent from the current list.
            if (selected is null && !string.IsNullOrWhiteSpace(preferredId))
            {
                // In Windows-default fallback mode, when a default exists, the saved pin is
                // cleared and the default entry is selected, with a notice for the status area.
                if (_mainViewModel.Settings.MicrophoneFallbackMode == MicrophoneFallbackMode.WindowsDefault && defaultDevice is not null)
                {
                    _fallbackNotice = (preferredName ?? "The selected microphone")
                        + " became unavailable. Lorsabex will use Windows default — "
                        + (defaultDevice.Name ?? "Default microphone")
                        + " for the next dictation.";
                    MicrophonePreference.ApplySelection(_mainViewModel.Settings, null, null);
                    _mainViewModel.SaveSettings();
                    selected = Inputs.FirstOrDefault(input => input.IsWindowsDefault);
                }
                else
                {
                    // Otherwise an unavailable placeholder for the saved device is shown first,
                    // and SetReadyState then reports it as unavailable.
                    selected = new MicrophoneInputOption(
                        preferredId,
                        preferredName ?? "Previously selected microphone",
                        "Unavailable · connect it or choose another input",
                        false,
                        false);
                    Inputs.Insert(0, selected);
                }
            }

            // The field is assigned directly to bypass the setter's save and monitor restart. With
            // no default device and no saved device, the selection ends up null.
            _selectedInput = selected ?? Inputs.FirstOrDefault(input => input.IsWindowsDefault);
            OnPropertyChanged(nameof(SelectedInput));
        }
        finally
        {
            _isPopulating = false;
        }
    }

    /// <summary>
    /// When a signal is detected, the quality picks the state, and any quality not listed counts as
    /// Working. Otherwise the capture error kind picks the state, and any kind not listed maps to
    /// Error. A message from the service replaces the default description.
    /// </summary>
    private void ApplyTestResult(MicrophoneTestResult result)
    {
        if (result.SignalDetected)
        {
            State = result.Quality switch
            {
                MicrophoneSignalQuality.VeryQuiet => MicrophoneSettingsState.VeryQuiet,
                MicrophoneSignalQuality.Clipping => MicrophoneSettingsState.Clipping,
                MicrophoneSignalQuality.HighBackgroundNoise => MicrophoneSettingsState.HighBackgroundNoise,
                _ => MicrophoneSettingsState.Working
            };
            StatusHeadline = result.Quality switch
            {
                MicrophoneSignalQuality.VeryQuiet => "Your input is very quiet",
                MicrophoneSignalQuality.Clipping => "Your microphone is clipping",
                MicrophoneSignalQuality.HighBackgroundNoise => "Background noise is high",
                _ => "Your microphone sounds ready"
            };
            StatusDescription = result.Message ?? "Lorsabex can hear this microphone. It is ready for your next dictation.";
            return;
        }

        State = result.ErrorKind switch
        {
            Lorsabex.Core.Platform.AudioCaptureErrorKind.PermissionDenied => MicrophoneSettingsState.PermissionBlocked,
            Lorsabex.Core.Platform.AudioCaptureErrorKind.NoDevice => MicrophoneSettingsState.NoDevice,
            Lorsabex.Core.Platform.AudioCaptureErrorKind.DeviceUnavailable => MicrophoneSettingsState.DeviceUnavailable,
            Lorsabex.Core.Platform.AudioCaptureErrorKind.DeviceInUse => MicrophoneSettingsState.DeviceInUse,
            Lorsabex.Core.Platform.AudioCaptureErrorKind.AudioServiceUnavailable => MicrophoneSettingsState.AudioServiceUnavailable,
            Lorsabex.Core.Platform.AudioCaptureErrorKind.NoSignal => MicrophoneSettingsState.NoSignal,
            _ => MicrophoneSettingsState.Error
        };
        // The headline is derived from the State just assigned, so an unmapped error kind gets the
        // generic failure headline.
        StatusHeadline = State switch
        {
            MicrophoneSettingsState.PermissionBlocked => "Microphone access is blocked",
            MicrophoneSettingsState.NoDevice => "No microphone is available",
            MicrophoneSettingsState.DeviceUnavailable => "The selected microphone is unavailable",
            MicrophoneSettingsState.DeviceInUse => "The microphone could not be opened",
            MicrophoneSettingsState.AudioServiceUnavailable => "Windows audio is unavailable",
            MicrophoneSettingsState.NoSignal => "The microphone is detected, but no sound is reaching the app",
            _ => "Microphone test failed"
        };
        StatusDescription = result.Message ?? "Choose another input, check its mute and volume controls, then test again.";
    }

    /// <summary>
    /// Placeholder entries for missing devices are unavailable, so they cannot be tested.
    /// </summary>
    private bool CanTestMicrophone() => !IsBusy && SelectedInput?.IsAvailable == true;

    /// <summary>
    /// _isActive is checked here and again in HandleDevicesChanged, because it can change between
    /// posting and running.
    /// </summary>
    private void OnDevicesChanged(object? sender, EventArgs args)
    {
        if (!_isActive)
            return;

        if (_synchronizationContext is null)
        {
            HandleDevicesChanged();
            return;
        }

        _synchronizationContext.Post(_ => HandleDevicesChanged(), null);
    }

    /// <summary>
    /// The previous monitor is always stopped first, so at most one monitor source is held.
    /// </summary>
    private void StartLiveMonitor()
    {
        StopLiveMonitor();
        if (!_isActive || IsBusy || SelectedInput?.IsAvailable != true)
            return;

        var cancellation = new CancellationTokenSource();
        _monitorCancellation = cancellation;
        // SelectedInput cannot be null here, because the check above required IsAvailable to be
        // true.
        var deviceId = SelectedInput.IsWindowsDefault ? null : SelectedInput.DeviceId;
        var progress = new Progress<float>(level =>
        {
            // Levels from a monitor that has since been replaced, or that arrive during a test,
            // are ignored.
            if (_isActive && ReferenceEquals(_monitorCancellation, cancellation) && !IsTesting)
                InputLevel = level;
        });
        var resultProgress = new Progress<MicrophoneTestResult>(_ =>
        {
        });
        // Not awaited. MonitorLiveInputAsync swallows every exception, so a monitoring failure
        // simply stops the meter without changing State.
        _ = MonitorLiveInputAsync(deviceId, progress, resultProgress,
            cancellation);
    }

    private async Task MonitorLiveInputAsync(
        string? deviceId,
        IProgress<float> levelProgress,
        IProgress<MicrophoneTestResult> resultProgress,
        CancellationTokenSource cancellation)
    {
        try
        {
            await _testService.MonitorAsync(levelProgress, resultProgress, cancellation.Token, deviceId);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private void StopLiveMonitor()
    {
        var monitor = _monitorCancellation;
        // The field is cleared before cancelling, so the old monitor's progress handler sees that
        // it is no longer current.
        _monitorCancellation = null;
        if (monitor is null)
            return;

        monitor.Cancel();
        monitor.Dispose();
    }

    /// <summary>
    /// Not a versioned operation: a launch failure sets the Error status directly and does not
    /// cancel a running load or test.
    /// </summary>
    private async Task OpenSettingsAsync(string uri)
    {
        try
        {
            await _settingsLauncher.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            State = MicrophoneSettingsState.Error;
            StatusHeadline = "Windows Settings could not be opened";
            StatusDescription = "Open Windows Settings manually and check Sound > Input. (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Cancels the previous operation, installs a fresh source and version, and sets the busy
    /// State, which notifies bindings and commands.
    /// </summary>
    private Operation BeginOperation(MicrophoneSettingsState state)
    {
        CancelCurrentOperation();
        var cancellation = new CancellationTokenSource();
        _operationCancellation = cancellation;
        var version = ++_operationVersion;
        State = state;
        return new(version, cancellation);
    }

    private void EndOperation(Operation operation)
    {
        // An older operation that finishes late must not dispose or clear the source of a newer
        // one. State is left for the caller to set.
        if (ReferenceEquals(_operationCancellation, operation.Cancellation))
        {
            _operationCancellation.Dispose();
            _operationCancellation = null;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void CancelCurrentOperation()
    {
        // The version advances even when nothing is running, so any continuation still pending is
        // treated as stale. State is not changed here.
        _operationVersion++;
        var cancellation = _operationCancellation;
        _operationCancellation = null;
        if (cancellation is not null)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// True only while the page is active and no operation has started or been cancelled since this
    /// one began.
    /// </summary>
    private bool IsCurrent(int version) => _isActive && version == _operationVersion;

    /// <summary>
    /// The checks run in order: no inputs at all means NoDevice, no selection asks for a choice, an
    /// unavailable selection reports DeviceUnavailable, and anything else is Ready.
    /// </summary>
    private void SetReadyState()
    {
        if (Inputs.Count == 0)
        {
            State = MicrophoneSettingsState.NoDevice;
            StatusHeadline = "No microphone was found";
            StatusDescription = "Connect or enable an input device, then refresh the list.";
            return;
        }

        if (SelectedInput is null)
        {
            State = MicrophoneSettingsState.Ready;
            StatusHeadline = "Choose an input device";
            StatusDescription = "Windows has no default input. Select an active microphone to use for dictation.";
            return;
        }

        if (!SelectedInput.IsAvailable)
        {
            State = MicrophoneSettingsState.DeviceUnavailable;
            StatusHeadline = "The saved microphone is unavailable";
            StatusDescription = "Connect it, choose Windows default, or select another active microphone.";
            return;
        }

        State = MicrophoneSettingsState.Ready;
        StatusHeadline = "Ready to test";
        StatusDescription = "The selection is saved. Run the short test to confirm that Lorsabex can hear it.";
    }

    /// <summary>
    /// Each of these properties is computed from State, so they are raised together whenever State
    /// changes.
    /// </summary>
    private void RaiseStatePropertiesChanged()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanChangeInput));
        OnPropertyChanged(nameof(IsTesting));
        OnPropertyChanged(nameof(HasSuccessfulTest));
        OnPropertyChanged(nameof(HasTestFailure));
        OnPropertyChanged(nameof(ShowPrivacyAction));
        OnPropertyChanged(nameof(ShowSoundAction));
        OnPropertyChanged(nameof(StatusIcon));
        CommandManager.InvalidateRequerySuggested();
    }

    private void HandleDevicesChanged()
    {
        if (!_isActive)
            return;

        // A refresh during a test would cancel it, so the refresh is deferred to the test's
        // finally block.
        if (IsTesting)
        {
            _deviceRefreshPending = true;
            return;
        }

        _ = RefreshDevicesAsync();
    }

    /// <summary>
    /// Pairs a version with its cancellation source, so each finally block can tell whether it
    /// still owns the current operation.
    /// </summary>
    private sealed record Operation(int Version, CancellationTokenSource Cancellation)
    {
        public CancellationToken Token => Cancellation.Token;
    }
}
