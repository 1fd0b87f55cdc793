/*
 * Drives a microphone recovery panel that re-checks input devices, runs a live level test and
 * shows readiness, fix advice and a level meter. The panel starts in a state derived from the
 * reported error, then runs RefreshAsync on load, on an automatic timer, on "check again", when
 * the device choice changes and when the host becomes active after Windows Settings was opened.
 * RefreshAsync lists the devices, picks one and streams peak levels and test results through
 * Progress callbacks into shared fields, which RenderState and the meter renderer read. A second
 * timer eases the displayed meter level toward the latest target. Deactivate stops all of this for
 * good.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows;

/// <summary>
/// In-app microphone recovery that gently monitors whether Lorsabex can hear input.
/// </summary>
public partial class MicrophoneRecoveryView : UserControl
{
    /// <summary>
    /// One meter cell: the scale transform that sets how much of the cell is filled, the outline
    /// border and the gradient brush the outline takes once the cell is lit.
    /// </summary>
    private sealed record MeterCellVisual(
        ScaleTransform FillScale,
        Border Outline,
        Brush ActiveBrush);

    /// <summary>
    /// Thirty cells split into three zones of ten, so cells 0–9 are quiet, 10–19 good and 20–29
    /// loud.
    /// </summary>
    private const int MeterCellsPerZone = 10;
    private const int MeterCellCount = 30;
    private const int QuietZoneMaximum = 10;
    private const int GoodZoneMaximum = 20;

    private readonly MicrophoneRecoveryContent _content;
    private readonly IWindowsSettingsLauncher _settingsLauncher;
    private readonly IMicrophoneTestService _testService;
    private readonly IMicrophoneDeviceService _deviceService;
    /// <summary>
    /// Receives the chosen device id and name when the user picks a device; may be null, in which
    /// case the choice is used but not stored.
    /// </summary>
    private readonly Action<string, string>? _saveDevice;
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _meterDecayTimer;
    /// <summary>
    /// Filled once by InitializeMeterCells in left-to-right order, so an index here matches a
    /// cell's position on screen.
    /// </summary>
    private readonly List<MeterCellVisual> _meterCells = [];
    /// <summary>
    /// Non-null exactly while RefreshAsync or RefreshWorkingDeviceAsync is running; both return at
    /// once if it is set, so it also acts as the busy marker.
    /// </summary>
    private CancellationTokenSource? _testCancellation;
    private MicrophoneSetupState _state;
    private string? _deviceName;
    private string? _selectedDeviceId;
    /// <summary>
    /// Item shown in the device combo box; Id is compared ordinally with the selected snapshot's
    /// id.
    /// </summary>
    private sealed record MicrophoneDeviceChoice(string Id, string Name, bool IsDefault)
    {
        /// <summary>
        /// For example, a default device named "Headset" shows as "Headset (Windows default)".
        /// </summary>
        public string DisplayName => IsDefault ? $"{Name} (Windows default)" : Name;
    }
    /// <summary>
    /// True while the combo box items and selection are being set from code, so the
    /// selection-changed handler ignores those changes.
    /// </summary>
    private bool _isPopulatingDevices;
    /// <summary>
    /// Latest meter level in 0..1, written by the peak-level callback; _meterDisplayedLevel moves
    /// toward it on each animation tick.
    /// </summary>
    private double _meterTargetLevel;
    private double _meterDisplayedLevel;
    private bool _hasLoaded;
    /// <summary>
    /// Set when the primary action opens Windows Settings; NotifyHostActivated refreshes only while
    /// this is true.
    /// </summary>
    private bool _settingsOpened;
    private bool _isDeactivated;
    /// <summary>
    /// Last feedback shown on the meter, kept so UpdateMeterFeedback rewrites the status text only
    /// when the category changes.
    /// </summary>
    private MeterFeedback _meterFeedback;
    private enum MeterFeedback
    {
        Unavailable,
        Listening,
        NoSignal,
        Detected,
        Quiet,
        Good,
        TooLoud
    }

    /// <summary>
    /// The automatic check runs every four seconds, and only after the first load-time refresh has
    /// finished.
    /// </summary>
    private static readonly TimeSpan AutomaticRefreshInterval = TimeSpan.FromSeconds(4);

    /// <summary>
    /// About 60 animation ticks per second; each tick's smoothing step uses this interval as its
    /// elapsed time.
    /// </summary>
    private static readonly TimeSpan MeterAnimationInterval = TimeSpan.FromMilliseconds(16);
    /// <summary>
    /// Rising levels move with a 55 ms time constant and falling ones with 240 ms, so the meter
    /// jumps up fast and drops back slowly.
    /// </summary>
    private const double MeterAttackSeconds = 0.055;
    private const double MeterReleaseSeconds = 0.240;
    /// <summary>
    /// Decibel breakpoints for the meter: -58 to -36 dB fills 0–0.25, -36 to -10 dB fills 0.25–0.75
    /// and -10 to -1 dB fills 0.75–1.
    /// </summary>
    private const double MeterNoiseFloorDb = -58;
    private const double MeterQuietBoundaryDb = -36;
    private const double MeterLoudBoundaryDb = -10;
    private const double MeterMaximumDb = -1;

    /// <summary>
    /// Creates the permanent microphone recovery surface for a normalized audio failure.
    /// </summary>
    /// <param name="content">Normalized recovery wording and settings destination.</param>
    /// <param name="settingsLauncher">Launcher for the relevant Windows settings page.</param>
    /// <param name="testService">Optional test service for constrained test environments.</param>
    /// <param name="deviceService">Optional input-device service for constrained test environments.</param>
    /// <param name="selectedDeviceId">The saved preferred input device id, if available.</param>
    /// <param name="saveDevice">Persists the selected input device preference.</param>
    internal MicrophoneRecoveryView(
        MicrophoneRecoveryContent content,
        IWindowsSettingsLauncher? settingsLauncher = null,
        IMicrophoneTestService? testService = null,
        IMicrophoneDeviceService? deviceService = null,
        string? selectedDeviceId = null,
        Action<string, string>? saveDevice = null)
    {
        InitializeComponent();
        // Cells are built right after InitializeComponent, because they are added to the zone
        // panels and read colour and brush resources.
        InitializeMeterCells();

        _content = content;
        // Each service falls back to a concrete implementation when none is passed in.
        _settingsLauncher = settingsLauncher ?? new WindowsSettingsLauncher();
        _testService = testService ?? new MicrophoneTestService();
        _deviceService = deviceService ?? new MicrophoneDeviceService();
        _selectedDeviceId = selectedDeviceId;
        _saveDevice = saveDevice;
        // The first render shows the state implied by the reported error until the first refresh
        // replaces it.
        _state = MicrophoneSetupStateFactory.FromError(content.ErrorKind);
        _refreshTimer = new DispatcherTimer
        {
            Interval = AutomaticRefreshInterval
        };
        _refreshTimer.Tick += RefreshTimer_OnTick;
        // Runs at render priority on this view's dispatcher, so each tick can change the meter
        // visuals directly.
        _meterDecayTimer = new DispatcherTimer(
            MeterAnimationInterval,
            DispatcherPriority.Render,
            MeterDecayTimer_OnTick,
            Dispatcher);

        // Loading starts the checks and unloading stops them for good, because Deactivate cannot
        // be undone.
        Loaded += View_OnLoaded;
        Unloaded += View_OnUnloaded;

        ErrorCodeText.Text = $"Error code: {content.ErrorCode}";
        RenderState();
    }

    /// <summary>
    /// Raised when the user chooses to return without blocking their session.
    /// </summary>
    internal event EventHandler? DismissRequested;

    /// <summary>
    /// Refreshes state after returning from Windows settings while the host is visible again.
    /// </summary>
    internal async void NotifyHostActivated()
    {
        // Ignored before the first load, after deactivation, or when Settings was not opened from
        // this panel, so an ordinary window activation does not restart the test.
        if (!_hasLoaded || !_settingsOpened || _isDeactivated)
        {
            return;
        }

        // The flag is cleared before refreshing, so only the first activation after opening
        // Settings triggers a check.
        _settingsOpened = false;
        await RefreshAsync();
    }

    /// <summary>
    /// Stops the background check and live test when the recovery surface is hidden or replaced.
    /// </summary>
    internal void Deactivate()
    {
        if (_isDeactivated)
        {
            return;
        }

        // Set first so that callbacks, loops and finally blocks still in flight see the view as
        // stopped and do not touch it further.
        _isDeactivated = true;
        _refreshTimer.Stop();
        _meterDecayTimer.Stop();
        // Cancelling ends the running device query or monitor; RefreshAsync then clears its own
        // token source in its finally block.
        _testCancellation?.Cancel();
    }

    private async void View_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Guards against a second Loaded event, which would start a second timer, and against
        // loading again after deactivation.
        if (_hasLoaded || _isDeactivated)
        {
            return;
        }

        _hasLoaded = true;
        await RefreshAsync();
        // The refresh can end because the view was deactivated, in which case the timer must stay
        // stopped.
        if (!_isDeactivated)
        {
            _refreshTimer.Start();
        }
    }

    private void View_OnUnloaded(object sender, RoutedEventArgs e)
        => Deactivate();

    /// <summary>
    /// Every four seconds the tick either re-reads devices while the microphone is working or runs
    /// a full refresh otherwise; both return at once if a test is already holding the token source.
    /// </summary>
    private async void RefreshTimer_OnTick(object? sender, EventArgs e)
    {
        // While working we still need device state but not signal amplitude.
        // Let the timer work by re-querying the device state without restarting the monitor.
        if (_state == MicrophoneSetupState.Working)
        {
            await RefreshWorkingDeviceAsync();
            return;
        }

        await RefreshAsync();
    }

    private async void CheckAgainButton_OnClick(object sender, RoutedEventArgs e)
        => await RefreshAsync();

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        => DismissRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// When the state is Working, this button only closes the panel; in any other state it opens
    /// the Settings page chosen by GetSettingsUri and marks that Settings was opened.
    /// </summary>
    private async void PrimaryActionButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_state == MicrophoneSetupState.Working)
        {
            // Nothing to fix — close the panel.
            DismissRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        try
        {
            _settingsOpened = true;
            await _settingsLauncher.OpenAsync(GetSettingsUri());
        }
        catch (Exception ex)
        {
            // The flag is reset on failure, so a later activation does not start a refresh for a
            // Settings page that never opened.
            _settingsOpened = false;
            TestStatusText.Foreground = GetBrush("BrushError");
            TestStatusText.Text = $"Windows Settings could not be opened. Open Settings manually. ({ex.Message})";
        }
    }

    /// <summary>
    /// Runs one full check: read devices, choose one, then monitor it until the token is cancelled
    /// or the test service finishes.
    /// </summary>
    private async Task RefreshAsync()
    {
        // Only one check runs at a time; a tick or button press during a test does nothing.
        if (_testCancellation is not null || _isDeactivated)
        {
            return;
        }

        _testCancellation = new CancellationTokenSource();
        RecoveryLoadingOrb.Visibility = Visibility.Visible;
        CardCheckAgainButton.IsEnabled = false;
        // The meter drops to empty at the start of every check, so levels from the previous device
        // are not shown.
        ResetInputLevel();

        try
        {
            var devices = await _deviceService.GetActiveInputsAsync(_testCancellation.Token);
            // The chosen device also becomes the saved selection for later checks, or null when no
            // device could be chosen.
            var selected = PopulateAndSelectDevice(devices);
            _deviceName = selected?.Name;
            _selectedDeviceId = selected?.Id;

            // With no device the state becomes NoDevice, and the return still runs the finally
            // block, which clears the token source and re-enables the button.
            if (selected is null)
            {
                _state = MicrophoneSetupState.NoDevice;
                RenderState();
                return;
            }

            _state = MicrophoneSetupState.Listening;
            RenderState();
            // The animation runs only while a monitor is active; the finally block stops it again.
            _meterDecayTimer.Start();

            // Both Progress objects are created on the UI thread, so their callbacks are posted
            // back to it and may touch controls; each checks _isDeactivated first because reports
            // can still arrive after teardown.
            var peakLevel = new Progress<float>(level =>
            {
                if (!_isDeactivated)
                {
                    UpdateInputLevel(level);
                }
            });

            var progress = new Progress<MicrophoneTestResult>(result =>
            {
                if (_isDeactivated)
                {
                    return;
                }

                // Each test result replaces the state and passes its message to RenderState, where
                // it is used only in the NoSignal case.
                _state = MicrophoneSetupStateFactory.FromTestResult(result);
                if (result.ErrorCode is not null)
                {
                    ErrorCodeText.Text = $"Error code: {result.ErrorCode}";
                }
                RenderState(result.Message);
            });

            // Awaited for as long as monitoring lasts; cancelling the token from Deactivate or
            // from a device change ends it through the OperationCanceledException branch.
            await _testService.MonitorAsync(peakLevel, progress, _testCancellation.Token, _selectedDeviceId);
        }
        catch (OperationCanceledException)
        {
            // The user navigated away or the test was restarted.
        }
        finally
        {
            RecoveryLoadingOrb.Visibility = Visibility.Collapsed;
            _meterDecayTimer.Stop();
            _testCancellation.Dispose();
            _testCancellation = null;
            // The button stays disabled after deactivation, so the stopped view cannot start a new
            // check.
            if (!_isDeactivated)
            {
                CardCheckAgainButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Only the target changes here; the visible meter moves on the next animation tick.
    /// </summary>
    private void UpdateInputLevel(float rawLevel) => _meterTargetLevel = NormalizeMeterLevel(rawLevel);

    /// <summary>
    /// Each tick moves the displayed level one smoothing step toward the target and redraws the
    /// cells.
    /// </summary>
    private void MeterDecayTimer_OnTick(object? sender, EventArgs e)
    {
        _meterDisplayedLevel = CalculateSmoothedLevel(
            _meterDisplayedLevel,
            _meterTargetLevel,
            MeterAnimationInterval.TotalSeconds,
            MeterAttackSeconds,
            MeterReleaseSeconds);
        RenderMeterLevel(_meterDisplayedLevel);
    }

    /// <summary>
    /// Turns an RMS amplitude in 0..1 into a meter fraction through decibels. For example, 0.1 is
    /// -20 dB, which falls in the middle band: (−20+36)/26 ≈ 0.615, giving 0.25+0.5×0.615 ≈ 0.56.
    /// An amplitude of 0.01 is -40 dB and gives 0.25×18/22 ≈ 0.20. Zero or negative input gives 0.
    /// </summary>
    internal static double NormalizeMeterLevel(double rawRmsLevel)
    {
        if (rawRmsLevel <= 0)
        {
            return 0;
        }

        // Decibels make soft speech, normal speech, and clipping easier to distinguish.
        var decibels = 20 * Math.Log10(Math.Clamp(rawRmsLevel, double.Epsilon, 1.0));

        // Anything at or below -58 dB clamps to 0, so background noise leaves the meter empty.
        if (decibels <= MeterQuietBoundaryDb)
        {
            return ScaleRange(decibels, MeterNoiseFloorDb, MeterQuietBoundaryDb, 0.00, 0.25);
        }

        // Levels above -1 dB, up to full scale at 0 dB, clamp to 1.
        return decibels <= MeterLoudBoundaryDb
            ? ScaleRange(decibels, MeterQuietBoundaryDb, MeterLoudBoundaryDb, 0.25, 0.75)
            : ScaleRange(decibels, MeterLoudBoundaryDb, MeterMaximumDb, 0.75, 1.00);
    }

    /// <summary>
    /// Maps value linearly from the source range onto the target range, clamping to the target's
    /// ends for values outside the source range.
    /// </summary>
    private static double ScaleRange(
        double value,
        double sourceMinimum,
        double sourceMaximum,
        double targetMinimum,
        double targetMaximum)
    {
        var normalized = Math.Clamp((value - sourceMinimum) / (sourceMaximum - sourceMinimum), 0, 1);
        return targetMinimum + ((targetMaximum - targetMinimum) * normalized);
    }

    /// <summary>
    /// Exponential smoothing toward the target, clamped to 0..1. With a 16 ms step the rise blends
    /// 1−e^(−0.016/0.055) ≈ 25% of the gap per tick and the fall about 6.5%, so going from 0 to 1
    /// gives 0.25 after one tick.
    /// </summary>
    internal static double CalculateSmoothedLevel(double displayedLevel,
                                                  double targetLevel,
                                                  double elapsedSeconds,
                                                  double attackSeconds,
                                                  double releaseSeconds)
    {
        var clampedTarget = Math.Clamp(targetLevel, 0, 1);
        // The rise or fall time is chosen by comparing the clamped target with the current
        // displayed value.
        var timeConstant = clampedTarget > displayedLevel ? attackSeconds : releaseSeconds;
        // A zero elapsed time or a zero time constant jumps straight to the target instead of
        // dividing by zero.
        if (elapsedSeconds <= 0 || timeConstant <= 0)
        {
            return clampedTarget;
        }

        // Frame-rate independent smoothing keeps the meter calm without
        // keeping stale high levels on screen after speaking stops.
        var blend = 1 - Math.Exp(-elapsedSeconds / timeConstant);
        var smoothedLevel = displayedLevel + ((clampedTarget - displayedLevel) * blend);
        // Snaps to the target once within 0.0005, so the meter settles on exact values instead of
        // creeping forever.
        return Math.Abs(smoothedLevel - clampedTarget) < 0.0005 ? clampedTarget : smoothedLevel;
    }

    /// <summary>
    /// Clears both the target and the displayed level, so the animation does not bring the old
    /// value back.
    /// </summary>
    private void ResetInputLevel()
    {
        _meterTargetLevel = 0;
        _meterDisplayedLevel = 0;
        RenderMeterLevel(0);
    }

    /// <summary>
    /// Lightweight device-state refresh used while the test is still running
    /// but the device is already confirmed working. Avoids restarting the monitor.
    /// </summary>
    private async Task RefreshWorkingDeviceAsync()
    {
        // Shares the busy marker with RefreshAsync, so it does nothing while any check holds a
        // token source.
        if (_testCancellation is not null || _isDeactivated)
        {
            return;
        }

        _testCancellation = new CancellationTokenSource();

        try
        {
            var devices = await _deviceService.GetActiveInputsAsync(_testCancellation.Token);
            var selected = PopulateAndSelectDevice(devices);

            if (selected is null)
            {
                _deviceName = null;
                _state = MicrophoneSetupState.NoDevice;
                RenderState();
                return;
            }

            _deviceName = selected.Name;
            // Only the device label changes; the state, meter and running monitor are left as they
            // are.
            ListeningDeviceText.Text = _deviceName ?? "Default microphone";
        }
        catch (OperationCanceledException)
        {
            // Benign.
        }
        finally
        {
            _testCancellation.Dispose();
            _testCancellation = null;
        }
    }

    /// <summary>
    /// Rebuilds the combo box from the device list and returns the device chosen by
    /// MicrophoneDeviceService.SelectInput for the saved id, or null.
    /// </summary>
    private MicrophoneDeviceSnapshot? PopulateAndSelectDevice(IReadOnlyList<MicrophoneDeviceSnapshot> devices)
    {
        var selected = MicrophoneDeviceService.SelectInput(devices, _selectedDeviceId);
        // The flag is cleared in finally, so an exception while binding cannot leave the selection
        // handler disabled for good.
        _isPopulatingDevices = true;

        try
        {
            InputDeviceComboBox.ItemsSource = devices
                .Select(device => new MicrophoneDeviceChoice(
                    device.Id,
                    device.Name ?? "Unnamed microphone",
                    device.IsDefault))
                .ToList();

            // The choice is matched by id because the list holds new records, not the snapshots
            // themselves; with no device chosen, the box shows no selection.
            InputDeviceComboBox.SelectedItem = selected is null
                ? null
                : InputDeviceComboBox.Items
                                    .Cast<MicrophoneDeviceChoice>()
                                    .FirstOrDefault(choice => string.Equals(choice.Id, selected.Id, StringComparison.Ordinal));
            // An empty list disables the box, so there is nothing left to pick.
            InputDeviceComboBox.IsEnabled = devices.Count > 0;
        }
        finally
        {
            _isPopulatingDevices = false;
        }

        return selected;
    }

    /// <summary>
    /// A user's pick is stored, passed to the save callback, and then restarts the test on the new
    /// device.
    /// </summary>
    private async void InputDeviceComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made from code, changes after deactivation, and cleared selections are all
        // ignored.
        if (_isPopulatingDevices ||
            _isDeactivated ||
            InputDeviceComboBox.SelectedItem is not MicrophoneDeviceChoice selected)
        {
            return;
        }

        _selectedDeviceId = selected.Id;
        _deviceName = selected.Name;
        _saveDevice?.Invoke(selected.Id, selected.Name);

        // Wait for the running test to release the audio device before restarting.
        _testCancellation?.Cancel();
        // RefreshAsync returns at once while a token source exists, so this polls every 25 ms
        // until the cancelled run's finally block has cleared it; deactivation also ends the wait.
        while (_testCancellation is not null && !_isDeactivated)
        {
            await Task.Delay(25);
        }

        await RefreshAsync();
    }

    /// <summary>
    /// Sets every readiness row, fix text, device text and meter status for the current state;
    /// detail is used only for NoSignal.
    /// </summary>
    private void RenderState(string? detail = null)
    {
        switch (_state)
        {
            case MicrophoneSetupState.PermissionBlocked:
                SetReadiness(PermissionStatusIcon, PermissionStatusText, "Blocked", "BrushError");
                SetReadiness(DeviceStatusIcon,
                             DeviceStatusText,
                             _deviceName is null ? "Checking" : "Detected",
                             _deviceName is null ? "BrushTextSecondary" : "BrushSuccess");
                SetReadiness(SignalStatusIcon, SignalStatusText, "Waiting", "BrushTextSecondary");
                SetReadiness(ReadyStatusIcon, ReadyStatusText, "Not ready", "BrushError");
                SetFix(
                    "Your microphone is connected, but Windows is blocking Lorsabex from using it. Allow microphone access in Windows settings, then come back and check again.",
                    "Allow microphone",
                    "Opens Windows Settings → Privacy & security → Microphone");
                SetDevice(
                    _deviceName ?? "Microphone unavailable",
                    _deviceName is null
                        ? "Lorsabex will check for an input device after access is allowed."
                        : "Your microphone is connected.");
                SetMeterState(
                    "Speak into your microphone after allowing access. Sound will appear here.",
                    "Waiting for microphone permission",
                    "Allow microphone access to start the live test.",
                    "BrushTextSecondary",
                    MeterFeedback.Unavailable);
                break;

            case MicrophoneSetupState.NoDevice:
                SetReadiness(PermissionStatusIcon, PermissionStatusText, "Allowed", "BrushSuccess");
                SetReadiness(DeviceStatusIcon, DeviceStatusText, "Not detected", "BrushError");
                SetReadiness(SignalStatusIcon, SignalStatusText, "Waiting", "BrushTextSecondary");
                SetReadiness(ReadyStatusIcon, ReadyStatusText, "Not ready", "BrushError");
                SetFix(
                    "Connect a microphone or select a different input device in Windows. Lorsabex will check again automatically.",
                    "Check input device",
                    "Opens Windows Settings → Sound → Input");
                SetDevice(
                    "No input device detected",
                    "Connect or enable a microphone in Windows input settings.");
                SetMeterState(
                    "Speak into your microphone after connecting an input device. Sound will appear here.",
                    "Waiting for input device",
                    "The live test will start when a microphone is available.",
                    "BrushTextSecondary",
                    MeterFeedback.Unavailable);
                break;

            case MicrophoneSetupState.Listening:
                SetReadiness(PermissionStatusIcon, PermissionStatusText, "Allowed", "BrushSuccess");
                SetReadiness(DeviceStatusIcon, DeviceStatusText, "Detected", "BrushSuccess");
                SetReadiness(SignalStatusIcon, SignalStatusText, "Listening", "BrushAccent");
                SetReadiness(ReadyStatusIcon, ReadyStatusText, "Not ready yet", "BrushWarning");
                SetFix(
                    "Speak into your microphone. If the level does not move, check your selected input device in Windows sound settings.",
                    "Check input device",
                    "Opens Windows Settings → Sound → Input");
                SetDevice(_deviceName ?? "Default microphone", "Your microphone is detected.");
                SetMeterState(
                    "Speak into your microphone. The level should move as you talk.",
                    "Listening for input",
                    "Sound will appear in the meter above.",
                    "BrushAccent",
                    MeterFeedback.Listening);
                break;

            case MicrophoneSetupState.NoSignal:
                SetReadiness(PermissionStatusIcon, PermissionStatusText, "Allowed", "BrushSuccess");
                SetReadiness(DeviceStatusIcon, DeviceStatusText, "Detected", "BrushSuccess");
                SetReadiness(SignalStatusIcon, SignalStatusText, "Not detected", "BrushWarning");
                SetReadiness(ReadyStatusIcon, ReadyStatusText, "Not ready", "BrushError");
                SetFix(
                    "Speak into your microphone. If the level does not move, check your selected input device in Windows sound settings.",
                    "Check input device",
                    "Opens Windows Settings → Sound → Input");
                SetDevice(_deviceName ?? "Default microphone",
                          "Your microphone is detected, but no input signal has been received.");
                SetMeterState(
                    "Speak into your microphone. The level should move as you talk.",
                    "No input detected",
                    detail ?? "Check whether the microphone is muted or try another input device.",
                    "BrushWarning",
                    MeterFeedback.NoSignal);
                break;

            case MicrophoneSetupState.Working:
                SetReadiness(PermissionStatusIcon, PermissionStatusText, "Allowed", "BrushSuccess");
                SetReadiness(DeviceStatusIcon, DeviceStatusText, "Detected", "BrushSuccess");
                SetReadiness(SignalStatusIcon, SignalStatusText, "Detected", "BrushSuccess");
                SetReadiness(ReadyStatusIcon, ReadyStatusText, "Ready to go", "BrushSuccess");
                SetDevice(_deviceName ?? "Default microphone",
                          "Your microphone is detected and receiving sound.");
                SetMeterState(
                    "Speak into your microphone. The level should move as you talk.",
                    "Input detected. Your microphone is working.",
                    "Your microphone is ready to use.",
                    "BrushSuccess",
                    MeterFeedback.Detected);
                break;
        }

        // A working microphone hides the fix card and shows the primary button, which then closes
        // the panel.
        var isWorking = _state == MicrophoneSetupState.Working;
        ActionCard.Visibility = isWorking ? Visibility.Collapsed : Visibility.Visible;
        PrimaryActionButton.Visibility = isWorking ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetFix(string text, string actionLabel, string destinationText)
    {
        FixText.Text = text;
        CardActionButton.Content = actionLabel;
        ActionDestinationText.Text = destinationText;
    }

    private void SetDevice(string deviceText, string helpText)
    {
        ListeningDeviceText.Text = deviceText;
        DeviceHelpText.Text = helpText;
    }

    /// <summary>
    /// Sets the meter texts and feedback. Unavailable also stops the animation and empties the
    /// meter, which avoids showing a stale level with no test running. The accessible name is then
    /// set from the current displayed level.
    /// </summary>
    private void SetMeterState(
        string instruction,
        string status,
        string helpText,
        string brushName,
        MeterFeedback feedback)
    {
        MeterInstructionText.Text = instruction;
        MeterStatusText.Text = status;
        MeterStatusText.Foreground = GetBrush(brushName);
        TestStatusText.Text = helpText;
        _meterFeedback = feedback;
        if (feedback == MeterFeedback.Unavailable)
        {
            _meterDecayTimer.Stop();
            ResetInputLevel();
        }
        AutomationProperties.SetName(
            InputLevelCells,
            feedback == MeterFeedback.Unavailable
                ? $"Microphone input level unavailable. {status}."
                : $"Microphone input level: {CalculateFilledCellCount(_meterDisplayedLevel)} " +
                  $"of {MeterCellCount}.");
    }

    /// <summary>
    /// Gives the icon and value text the same brush, so colour and wording stay matched for each
    /// row.
    /// </summary>
    private void SetReadiness(
        HeroIcon icon,
        TextBlock value,
        string text,
        string brushName)
    {
        var brush = GetBrush(brushName);
        icon.Brush = brush;
        value.Foreground = brush;
        value.Text = text;
    }

    /// <summary>
    /// Builds the three semantic meter zones and blends the cyan and green
    /// accent tokens into each cell. Speech fills left to right.
    /// </summary>
    private void InitializeMeterCells()
    {
        // The gradient runs from the highlight colour at cell 0 to the accent colour at cell 29,
        // at index/29 of the way along.
        var lowColor = GetColor("ColorHighlight");
        var highColor = GetColor("ColorAccent");

        for (var index = 0; index < MeterCellCount; index++)
        {
            // Starts at zero width; an origin of (0, 0.5) makes the fill grow from the left edge
            // as ScaleX rises.
            var transform = new ScaleTransform(0, 1);
            var activeFill = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(
                    InterpolateColor(lowColor, highColor, index / (double)(MeterCellCount - 1))),
                RenderTransform = transform,
                RenderTransformOrigin = new Point(0, 0.5)
            };
            var outline = new Border
            {
                CornerRadius = new CornerRadius(2),
                BorderBrush = GetBrush("BrushStrokeStrong"),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false
            };
            // The grid clips the fill to the cell and stacks the outline on top of it.
            var cell = new Grid
            {
                Margin = new Thickness(1, 0, 1, 0),
                ClipToBounds = true
            };

            cell.Children.Add(activeFill);
            cell.Children.Add(outline);
            GetMeterZonePanel(index).Children.Add(cell);
            // The fill's own gradient brush is kept so the outline can switch to it when the cell
            // lights up.
            _meterCells.Add(new MeterCellVisual(transform, outline, activeFill.Background));
        }

        RenderMeterLevel(0);
    }

    /// <summary>
    /// Index 0–9 goes to the quiet panel, 10–19 to the good panel and 20–29 to the loud panel.
    /// </summary>
    private UniformGrid GetMeterZonePanel(int cellIndex) => cellIndex switch
    {
        < MeterCellsPerZone => QuietLevelCells,
        < GoodZoneMaximum => GoodLevelCells,
        _ => LoudLevelCells
    };

    /// <summary>
    /// Fills cells up to level×30, with one partly filled cell. At 0.56 the position is 16.8, so
    /// cells 0–15 are full, cell 16 is 80% filled and the rest are empty.
    /// </summary>
    private void RenderMeterLevel(double normalizedLevel)
    {
        var activePosition = Math.Clamp(normalizedLevel, 0, 1) * MeterCellCount;

        for (var index = 0; index < _meterCells.Count; index++)
        {
            var visual = _meterCells[index];
            var segmentFill = Math.Clamp(activePosition - index, 0, 1);
            visual.FillScale.ScaleX = segmentFill;
            // An outline takes its cell's colour only once the cell is more than 1% filled, so a
            // barely started cell still looks empty.
            visual.Outline.BorderBrush = segmentFill > 0.01
                ? visual.ActiveBrush
                : GetBrush("BrushStrokeStrong");
        }

        // The accessible name is rewritten on every draw; 17 cells reads as "good level" and 6 as
        // "quiet".
        var filledCells = CalculateFilledCellCount(normalizedLevel);
        var meterState = filledCells switch
        {
            0 => "no current input",
            <= MeterCellsPerZone => "quiet",
            <= GoodZoneMaximum => "good level",
            _ => "too loud"
        };
        AutomationProperties.SetName(
            InputLevelCells,
            $"Microphone input level: {filledCells} of {MeterCellCount}, {meterState}.");

        // Live level advice appears only once the test has confirmed a working microphone.
        if (_state == MicrophoneSetupState.Working)
        {
            UpdateMeterFeedback(filledCells);
        }
    }

    /// <summary>
    /// Rounds level×30 to the nearest whole cell, so 0.56 gives 17 and 0.01 gives 0.
    /// </summary>
    internal static int CalculateFilledCellCount(double normalizedLevel) =>
        Math.Clamp((int)Math.Round(Math.Clamp(normalizedLevel, 0, 1) * MeterCellCount),
                   0,
                   MeterCellCount);

    /// <summary>
    /// Blends each ARGB channel on its own, with progress clamped to 0..1.
    /// </summary>
    internal static Color InterpolateColor(Color start, Color end, double progress)
    {
        var clampedProgress = Math.Clamp(progress, 0, 1);
        return Color.FromArgb(
            InterpolateByte(start.A, end.A, clampedProgress),
            InterpolateByte(start.R, end.R, clampedProgress),
            InterpolateByte(start.G, end.G, clampedProgress),
            InterpolateByte(start.B, end.B, clampedProgress));
    }

    /// <summary>
    /// Math.Round uses banker's rounding here, so halfway from 0 to 255 (127.5) gives 128.
    /// </summary>
    private static byte InterpolateByte(byte start, byte end, double progress) =>
        (byte)Math.Round(start + (end - start) * progress);

    /// <summary>
    /// Maps filled cells to feedback: 0 keeps the plain "detected" wording, 1–10 is quiet, 11–20 is
    /// good and 21–30 is too loud.
    /// </summary>
    private void UpdateMeterFeedback(int filledCells)
    {
        var feedback = filledCells switch
        {
            0 => MeterFeedback.Detected,
            <= MeterCellsPerZone => MeterFeedback.Quiet,
            <= GoodZoneMaximum => MeterFeedback.Good,
            _ => MeterFeedback.TooLoud
        };

        // Called on every animation tick, so the text is rewritten only when the category changes.
        if (feedback == _meterFeedback)
        {
            return;
        }

        _meterFeedback = feedback;

        switch (feedback)
        {
            case MeterFeedback.Quiet:
                MeterStatusText.Text = "Input detected, but the level is low.";
                MeterStatusText.Foreground = GetBrush("BrushWarning");
                TestStatusText.Text = "Move closer to the microphone or increase the input volume.";
                break;

            case MeterFeedback.Good:
                MeterStatusText.Text = "Input detected. Your microphone is working.";
                MeterStatusText.Foreground = GetBrush("BrushSuccess");
                TestStatusText.Text = "Your microphone level looks good.";
                break;

            case MeterFeedback.TooLoud:
                MeterStatusText.Text = "Input is very loud.";
                MeterStatusText.Foreground = GetBrush("BrushError");
                TestStatusText.Text = "Lower your microphone volume to avoid distortion.";
                break;

            case MeterFeedback.Detected:
                MeterStatusText.Text = "Input detected. Your microphone is working.";
                MeterStatusText.Foreground = GetBrush("BrushSuccess");
                TestStatusText.Text = "Speak normally to check your microphone level.";
                break;
        }
    }

    /// <summary>
    /// A blocked permission always opens the microphone privacy page. In any other state, a stored
    /// privacy URI is swapped for the sound settings page, because the problem is no longer about
    /// permission; any other stored URI is used as it is.
    /// </summary>
    private string GetSettingsUri()
    {
        return _state switch
        {
            MicrophoneSetupState.PermissionBlocked => "ms-settings:privacy-microphone",
            _ when _content.SettingsUri == "ms-settings:privacy-microphone" => "ms-settings:sound",
            _ => _content.SettingsUri
        };
    }

    /// <summary>
    /// Both lookups cast the resource directly, so a missing resource or one of the wrong type
    /// throws.
    /// </summary>
    private Brush GetBrush(string resourceName) => (Brush)FindResource(resourceName);

    private Color GetColor(string resourceName) => (Color)FindResource(resourceName);
}
