/*
 * Runs a topmost overlay window that does not take focus. It shows dictation status, the
 * transcript, a 24-bar audio level history, and undo or error action buttons, and it can pair with
 * a separate 3D voice sphere window. Callers push state through the Set and Show methods. Each of
 * these updates the 2D controls and the VoiceSphere view model, then sends a snapshot to the 3D
 * window when CanShowVoiceSphere3D allows it. Show and hide run cloned storyboards, and a version
 * counter makes a late Completed callback from an interrupted animation do nothing. A thrown
 * InvalidOperationException or COMException from warming, showing, updating, resetting or feeding
 * the 3D window, or a scene error it reports, switches the overlay to the 2D orb for the rest of
 * its life.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Controls.ThinkingOrb;
using Lorsabex.App.Windows.Interop;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Displayed levels from 0 to 1 map linearly onto bar heights from 3 to 20 units; see
    /// GetAudioBarHeight.
    /// </summary>
    private const double AudioBarMinHeight = 3;
    private const double AudioBarMaxHeight = 20;
    /// <summary>
    /// ApplyOverlayLayout forces the window to 424x92. The surface width and insets below feed the
    /// 3D window placement in PositionVoiceSphere3DWindow.
    /// </summary>
    private const double TopTabWindowWidth = 424;
    private const double TopTabWindowHeight = 92;
    private const double TopTabSurfaceWidth = 344;
    private const double TopTabVisualSlotSize = 64;
    private const double TopTabContentLeftInset = 8;
    private const double TopTabContentTopInset = 8;
    private const double VoiceSphereSize = 136;

    /// <summary>
    /// Set to true by ShowWithAnimation and back to false only when a hide completes. It stays true
    /// while the hide animation runs, which _isHideAnimationRunning tracks separately.
    /// </summary>
    private bool _isShown;
    /// <summary>
    /// Native handle, which is zero until SourceInitialized. Click-through and topmost calls are
    /// skipped while it is zero.
    /// </summary>
    private IntPtr _hwnd;
    private bool _isWarmed;
    private bool _isHideAnimationRunning;
    /// <summary>
    /// Every show, hide and immediate hide increments this. Storyboard Completed handlers compare
    /// their captured value against it, so a stale animation cannot change Opacity or hide the
    /// window.
    /// </summary>
    private int _animationVersion;
    private Storyboard? _showStoryboard;
    private Storyboard? _hideStoryboard;

    /// <summary>
    /// Undo callback. Its bool result tells UndoButton_OnClick whether the undo was handled or
    /// whether the countdown should restart.
    /// </summary>
    private Func<Task<bool>>? _undoAction;
    private Func<Task>? _errorAction;
    /// <summary>
    /// Kept so that a declined undo can restart the countdown from the remaining time; see
    /// ResolveUndoDuration.
    /// </summary>
    private TimeSpan? _undoTimelineDuration;
    private DateTimeOffset? _undoTimelineExpiresAt;
    private VoiceSphere3DOverlayWindow? _voiceSphere3DWindow;
    /// <summary>
    /// Outcome state sent to the 3D window alongside every view model snapshot.
    /// </summary>
    private VoiceSphereVisualState _voiceSphereVisualState = VoiceSphereVisualState.Listening;
    /// <summary>
    /// One-way switch that nothing in this class clears. Once set, the 3D sphere stays off and the
    /// 2D orb shows for the rest of the window's life.
    /// </summary>
    private bool _isVoiceSphere3DUnavailable;
    private bool _isRenderDiagnosticsActive;
    internal bool IsVoiceSphere3DWindowCreated => _voiceSphere3DWindow != null;
    /// <summary>
    /// Render cadence counters, reset in StartRenderDiagnostics and reported in
    /// StopRenderDiagnostics.
    /// </summary>
    private DateTimeOffset _lastRenderTimestamp;
    private int _renderIntervalCount;
    private int _renderStallCount;
    private double _maxRenderIntervalMs;

    /// <summary>
    /// Stopwatch timestamp of the show request, held until the first rendering callback consumes
    /// it.
    /// </summary>
    private long? _showRequestedTimestamp;
    private bool _isFirstPresentPending;
    private bool _isAudioFeedbackVisible;

    /// <summary>
    /// Default before SetOverlayStyle runs. WarmUp prepares the 3D window only when this is already
    /// ParticleOrb3D.
    /// </summary>
    private TranscriptionOverlayStyle _overlayStyle = TranscriptionOverlayStyle.ThinkingOrb;

    /// <summary>
    /// View model whose snapshot ApplyVoiceSphere3DState sends to the 3D window.
    /// </summary>
    public VoiceSphereViewModel VoiceSphere { get; } = new();

    /// <summary>
    /// Rolling history of displayed levels, one slot per bar from Bar1 to Bar24. Index 0 holds the
    /// oldest sample and the last index holds the newest.
    /// </summary>
    private readonly double[] _audioHistory = new double[24];
    /// <summary>
    /// SetAudioLevel drops samples until this time, which each show sets to 300 ms later.
    /// </summary>
    private DateTime _warmupEndTime = DateTime.MinValue;

    /// <summary>
    /// The window starts fully transparent, and handle-dependent setup waits for SourceInitialized.
    /// Closing tears down the first-present hook, the render diagnostics and the 3D window.
    /// </summary>
    public OverlayWindow()
    {
        InitializeComponent();
        Opacity = 0;
        SourceInitialized += OnSourceInitialized;
        Closed += (_, _) =>
        {
            StopFirstPresentMeasurement();
            StopRenderDiagnostics();
            DisposeVoiceSphere3DWindow();
        };
    }

    /// <summary>
    /// Shows the window once, far off-screen at zero opacity, and lays it out; this creates the
    /// handle and runs OnSourceInitialized before the first real show. It then hides the window and
    /// warms the 3D window, which happens only if the style is already ParticleOrb3D. Later calls
    /// do nothing.
    /// </summary>
    internal void WarmUp()
    {
        if (_isWarmed)
        {
            return;
        }

        _isWarmed = true;
        Left = -10000;
        Top = -10000;
        Opacity = 0;
        Show();
        UpdateLayout();
        Hide();
        WarmUpVoiceSphere3DWindow();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The handle exists only from this point, so click-through and topmost settings requested
        // earlier were skipped and are applied here.
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        SetClickThroughEnabled(isEnabled: true);
        EnsureTopmostNoActivate();
    }

    /// <summary>
    /// Centers the window horizontally on the work area of the monitor under the foreground window
    /// and pins it to the top. Example: a work area with Left 1920 and Right 3840 and a width of
    /// 424 gives Left = 1920 + (1920 - 424) / 2 = 2668. If no such work area is found, it falls
    /// back to the primary screen.
    /// </summary>
    public void PositionOnActiveMonitor()
    {
        if (!OverlayWindowNative.TryGetForegroundMonitorWorkArea(out var workArea))
        {
            Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
            Top = SystemParameters.WorkArea.Top;
            return;
        }

        var screenWidth = workArea.Right - workArea.Left;
        // ActualWidth is zero before the first layout, so the requested Width is used then.
        var windowWidth = ActualWidth > 0 ? ActualWidth : Width;
        Left = workArea.Left + ((screenWidth - windowWidth) / 2);
        Top = workArea.Top;
    }

    /// <summary>
    /// showRequestedTimestamp is passed to Stopwatch.GetElapsedTime, so it must be a
    /// Stopwatch.GetTimestamp value.
    /// </summary>
    public void ShowWithAnimation(long showRequestedTimestamp)
    {
        // A second show while visible is ignored. A show during a running hide cancels that hide
        // and shows the window again.
        if (_isShown && !_isHideAnimationRunning)
        {
            return;
        }

        // Bumping the version makes the interrupted hide's CompleteHide return early instead of
        // hiding the window that was just shown.
        var animationVersion = ++_animationVersion;
        StopWindowAnimations();
        _isHideAnimationRunning = false;
        _isShown = true;

        ((TranslateTransform)RenderTransform).Y = 0;
        ResetAudioVisualizer();
        // Each show clears the undo and error actions, and through them turns click-through back
        // on.
        SetUndoState(false, null);
        SetErrorAction(false, null, null);
        // Audio samples are ignored for 300 ms after the show; see SetAudioLevel.
        _warmupEndTime = DateTime.UtcNow.AddMilliseconds(300);

        Show();
        // Positioning and the 3D window come after Show because CanShowVoiceSphere3D requires
        // IsVisible to be true.
        PositionOnActiveMonitor();
        EnsureTopmostNoActivate();
        PositionVoiceSphere3DWindow();
        StartFirstPresentMeasurement(showRequestedTimestamp);
        StartRenderDiagnostics();

        // When client-area animations are off in system settings, the window appears at full
        // opacity without a storyboard.
        if (!SystemParameters.ClientAreaAnimation)
        {
            Opacity = 1;
            return;
        }

        // The resource is cloned so that each run has its own storyboard and Completed handler.
        // The handler sets Opacity to 1 only if no newer show or hide has started.
        _showStoryboard = ((Storyboard)FindResource("ShowAnimation")).Clone();
        _showStoryboard.Completed += (_, _) =>
        {
            if (_animationVersion == animationVersion)
            {
                Opacity = 1;
            }
        };
        _showStoryboard.Begin(this, true);
    }

    /// <summary>
    /// Unset maps to ParticleOrb3D and Pill maps to ThinkingOrb, so _overlayStyle never holds
    /// either of those two values. While the overlay is hidden, CanShowVoiceSphere3D is false, so
    /// the 3D window is hidden rather than created.
    /// </summary>
    public void SetOverlayStyle(TranscriptionOverlayStyle style)
    {
        if (style == TranscriptionOverlayStyle.Unset)
        {
            style = TranscriptionOverlayStyle.ParticleOrb3D;
        }

        if (style == TranscriptionOverlayStyle.Pill)
        {
            style = TranscriptionOverlayStyle.ThinkingOrb;
        }

        _overlayStyle = style;
        ApplyOverlayLayout();

        if (CanShowVoiceSphere3D())
        {
            EnsureVoiceSphere3DWindow();
            ApplyVoiceSphere3DState();
            PositionVoiceSphere3DWindow();
        }
        else
        {
            HideVoiceSphere3DWindow();
        }
    }

    /// <summary>
    /// The 2D orb stays in Composing for every state. Listening only flips the flags and keeps the
    /// current input level. Every other state clears the level and recording flags, and marks
    /// processing only for Processing.
    /// </summary>
    public void SetVisualizerState(VoiceSphereVisualState state)
    {
        AudioReactiveThinkingOrb.State = ThinkingOrbState.Composing;

        if (state == VoiceSphereVisualState.Listening)
        {
            _voiceSphereVisualState = VoiceSphereVisualState.Listening;
            VoiceSphere.IsProcessing = false;
            VoiceSphere.IsListening = true;
            ApplyVoiceSphere3DState();
            return;
        }

        _voiceSphereVisualState = state;
        ClearVoiceSphereRecordingState(isProcessing: state == VoiceSphereVisualState.Processing);
        ApplyVoiceSphere3DState();
    }

    /// <summary>
    /// Ignored when already hidden or already hiding. CompleteHide runs at once when animations are
    /// off, otherwise after the cloned HideAnimation completes. It acts only if no show or hide
    /// began in the meantime; otherwise onComplete is skipped.
    /// </summary>
    public void HideWithAnimation(Action? onComplete = null)
    {
        if (!_isShown || _isHideAnimationRunning)
        {
            return;
        }

        var animationVersion = ++_animationVersion;
        StopWindowAnimations();
        _isHideAnimationRunning = true;

        if (!SystemParameters.ClientAreaAnimation)
        {
            CompleteHide(animationVersion, onComplete);
            return;
        }

        _hideStoryboard = ((Storyboard)FindResource("HideAnimation")).Clone();
        _hideStoryboard.Completed += (s, e) => CompleteHide(animationVersion, onComplete);
        _hideStoryboard.Begin(this, true);
    }

    /// <summary>
    /// Performs the actual hide: it clears the flags, hides both windows, stops the diagnostics,
    /// and calls onComplete last.
    /// </summary>
    private void CompleteHide(int animationVersion, Action? onComplete)
    {
        if (_animationVersion != animationVersion)
        {
            return;
        }

        _isHideAnimationRunning = false;
        _isShown = false;
        Opacity = 0;
        Hide();
        HideVoiceSphere3DWindow();
        StopFirstPresentMeasurement();
        StopRenderDiagnostics();
        onComplete?.Invoke();
    }

    /// <summary>
    /// Unlike HideWithAnimation, this runs even when the overlay is not shown and also wipes the
    /// transcript, status, actions and audio state. The version bump cancels any pending show or
    /// hide Completed handler, so a pending onComplete never runs.
    /// </summary>
    public void HideImmediately()
    {
        _animationVersion++;
        StopWindowAnimations();
        _isHideAnimationRunning = false;
        StopUndoTimelineAnimation();
        SetUndoState(false, null);
        SetErrorAction(false, null, null);
        SetTranscript(string.Empty);
        SetStatus(string.Empty);
        SetAudioFeedbackVisible(false);
        ClearAudioHistory();
        // _isShown is still true here, so ApplyVoiceSphere3DState can still send the cleared state
        // to the 3D window before both windows hide.
        ClearVoiceSphereRecordingState(isProcessing: false);
        ApplyVoiceSphere3DState();
        ApplyAudioBarHeights();
        _isShown = false;
        Opacity = 0;
        ((TranslateTransform)RenderTransform).Y = 0;
        Hide();
        HideVoiceSphere3DWindow();
        StopFirstPresentMeasurement();
        StopRenderDiagnostics();
    }

    /// <summary>
    /// Skips text that is identical under ordinal comparison, so repeated updates do not replay the
    /// content pulse animation. New text is also copied into VoiceSphere.StatusText.
    /// </summary>
    public void SetStatus(string status)
    {
        if (string.Equals(StatusLabel.Text, status, StringComparison.Ordinal))
        {
            return;
        }

        StatusLabel.Text = status;
        VoiceSphere.StatusText = status;
        AnimateContentChange();
    }

    public void SetTranscript(string transcript)
    {
        TranscriptLabel.Text = transcript;
    }

    /// <summary>
    /// Sets the starting text and returns to the idle listening state. Unlike HideImmediately, it
    /// leaves window visibility unchanged.
    /// </summary>
    public void ResetForNewSession()
    {
        ResetMicIcon();
        SetStatus("Getting ready");
        SetTranscript("Starting Lorsabex");
        SetUndoState(false, null);
        SetErrorAction(false, null, null);
        ResetAudioVisualizer();
    }

    /// <summary>
    /// Either countdown source may be given. ResolveUndoDuration prefers the time left until
    /// undoExpiresAt, then undoWindowDuration, then five seconds. With a null action the button is
    /// still shown but stays disabled.
    /// </summary>
    public void SetUndoState(
        bool isVisible,
        Func<Task<bool>>? undoAction,
        TimeSpan? undoWindowDuration = null,
        DateTimeOffset? undoExpiresAt = null)
    {
        _undoAction = isVisible ? undoAction : null;
        _undoTimelineDuration = isVisible ? undoWindowDuration : null;
        _undoTimelineExpiresAt = isVisible ? undoExpiresAt : null;
        UndoButton.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        UndoButton.IsEnabled = isVisible && undoAction != null;
        UndoTimelineHost.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        UpdateAudioFeedbackVisibility();
        ApplyOverlayLayout();
        // Click-through is off while the button is shown so that it can be clicked. SetErrorAction
        // writes the same setting, so whichever of the two methods ran last decides it.
        SetClickThroughEnabled(!isVisible);

        if (isVisible)
        {
            StartUndoTimelineAnimation(ResolveUndoDuration(undoWindowDuration, undoExpiresAt));
        }
        else
        {
            StopUndoTimelineAnimation();
        }
    }

    /// <summary>
    /// A blank label falls back to "Fix This". The label is written even when the button is hidden.
    /// </summary>
    public void SetErrorAction(bool isVisible, string? label, Func<Task>? action)
    {
        _errorAction = isVisible ? action : null;
        ErrorActionButton.Content = string.IsNullOrWhiteSpace(label) ? "Fix This" : label;
        ErrorActionButton.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        ErrorActionButton.IsEnabled = isVisible && action != null;
        UpdateAudioFeedbackVisibility();
        ApplyOverlayLayout();
        SetClickThroughEnabled(!isVisible);
    }

    private void ClearAudioHistory()
    {
        Array.Clear(_audioHistory, 0, _audioHistory.Length);
    }

    /// <summary>
    /// Returns the view model to idle listening while keeping the current status text. The 3D scene
    /// reset happens only if that window already exists.
    /// </summary>
    public void ResetAudioVisualizer()
    {
        ResetVoiceSphere3DScene(animated: false);
        AudioReactiveThinkingOrb.AudioLevel = 0;
        ClearAudioHistory();
        VoiceSphere.Apply(new VoiceSphereState(
            InputLevel: 0,
            IsListening: true,
            IsUserSpeaking: false,
            IsProcessing: false,
            StatusText: VoiceSphere.StatusText));
        _voiceSphereVisualState = VoiceSphereVisualState.Listening;
        ApplyVoiceSphere3DState();
        ApplyAudioBarHeights();
    }

    /// <summary>
    /// Hiding the feedback also zeroes the orb level and flattens every bar to the minimum height.
    /// Showing it only changes visibility.
    /// </summary>
    public void SetAudioFeedbackVisible(bool isVisible)
    {
        _isAudioFeedbackVisible = isVisible;
        if (!isVisible)
        {
            AudioReactiveThinkingOrb.AudioLevel = 0;
            ClearAudioHistory();
            ApplyAudioBarHeights();
        }

        UpdateAudioFeedbackVisibility();
    }

    /// <summary>
    /// Clamps the level to the range 0 to 1 and sends the raw value to the orb and the view model,
    /// while the bars get a boosted curve. Example: level 0.1 gives min(1, 0.25)^0.4 ≈ 0.574, so
    /// the bar height is about 3 + 0.574 × 17 ≈ 12.8 and IsUserSpeaking is true. Level 0.05 gives
    /// about 0.435, which is below the 0.45 threshold. Any level of 0.4 or more reaches a displayed
    /// 1.
    /// </summary>
    public void SetAudioLevel(float level)
    {
        if (DateTime.UtcNow < _warmupEndTime)
        {
            return;
        }

        level = Math.Max(0, Math.Min(1, level));
        AudioReactiveThinkingOrb.AudioLevel = level;

        var displayed = Math.Pow(Math.Min(1.0, level * 2.5), 0.4);
        // Shifts the history left by one slot, so the oldest value drops off and the newest lands
        // in the last slot.
        for (var i = 0; i < _audioHistory.Length - 1; i++)
        {
            _audioHistory[i] = _audioHistory[i + 1];
        }
        _audioHistory[^1] = displayed;

        VoiceSphere.InputLevel = level;
        VoiceSphere.IsListening = true;
        VoiceSphere.IsProcessing = false;
        VoiceSphere.IsUserSpeaking = displayed >= 0.45;
        ApplyVoiceSphere3DState();
        ApplyAudioBarHeights();
    }

    /// <summary>
    /// Creates the 3D window on demand. Nothing happens while the overlay is hidden, in another
    /// style, or after the 3D sphere has been disabled.
    /// </summary>
    public void SetVoiceSphere3DAudioFeatures(DictationAudioFeatures features)
    {
        if (!CanShowVoiceSphere3D())
        {
            return;
        }

        EnsureVoiceSphere3DWindow();
        if (_voiceSphere3DWindow == null)
        {
            return;
        }

        try
        {
            _voiceSphere3DWindow.SetAudioFeatures(features);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            DisableVoiceSphere3D("3D voice sphere failed to apply audio features.", ex);
        }
    }

    /// <summary>
    /// Acts only on an existing window and never creates one.
    /// </summary>
    public void ResetVoiceSphere3DAudioFeatures()
    {
        if (_voiceSphere3DWindow == null || _isVoiceSphere3DUnavailable)
        {
            return;
        }

        try
        {
            _voiceSphere3DWindow.ResetAudioFeatures();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            DisableVoiceSphere3D("3D voice sphere failed to reset audio features.", ex);
        }
    }

    /// <summary>
    /// Bar n takes history index n - 1, so Bar24 shows the newest sample.
    /// </summary>
    private void ApplyAudioBarHeights()
    {
        Bar1.Height = GetAudioBarHeight(0);
        Bar2.Height = GetAudioBarHeight(1);
        Bar3.Height = GetAudioBarHeight(2);
        Bar4.Height = GetAudioBarHeight(3);
        Bar5.Height = GetAudioBarHeight(4);
        Bar6.Height = GetAudioBarHeight(5);
        Bar7.Height = GetAudioBarHeight(6);
        Bar8.Height = GetAudioBarHeight(7);
        Bar9.Height = GetAudioBarHeight(8);
        Bar10.Height = GetAudioBarHeight(9);
        Bar11.Height = GetAudioBarHeight(10);
        Bar12.Height = GetAudioBarHeight(11);
        Bar13.Height = GetAudioBarHeight(12);
        Bar14.Height = GetAudioBarHeight(13);
        Bar15.Height = GetAudioBarHeight(14);
        Bar16.Height = GetAudioBarHeight(15);
        Bar17.Height = GetAudioBarHeight(16);
        Bar18.Height = GetAudioBarHeight(17);
        Bar19.Height = GetAudioBarHeight(18);
        Bar20.Height = GetAudioBarHeight(19);
        Bar21.Height = GetAudioBarHeight(20);
        Bar22.Height = GetAudioBarHeight(21);
        Bar23.Height = GetAudioBarHeight(22);
        Bar24.Height = GetAudioBarHeight(23);
    }

    /// <summary>
    /// Linear map: a level of 0 gives 3 and a level of 1 gives 20.
    /// </summary>
    private double GetAudioBarHeight(int index)
    {
        var displayedLevel = _audioHistory[index];
        return AudioBarMinHeight + (displayedLevel * (AudioBarMaxHeight - AudioBarMinHeight));
    }

    /// <summary>
    /// The success, error and cancelled methods share one pattern. Each keeps the 2D orb in
    /// Composing, records the outcome state, clears the recording flags and sends the result to the
    /// 3D window.
    /// </summary>
    public void ShowSuccessIcon()
    {
        AudioReactiveThinkingOrb.State = ThinkingOrbState.Composing;
        UpdateVisualIndicatorVisibility();
        _voiceSphereVisualState = VoiceSphereVisualState.Success;
        ClearVoiceSphereRecordingState(isProcessing: false);
        ApplyVoiceSphere3DState();
        FreezeVoiceSphere();
    }

    public void ShowErrorIcon()
    {
        AudioReactiveThinkingOrb.State = ThinkingOrbState.Composing;
        UpdateVisualIndicatorVisibility();
        _voiceSphereVisualState = VoiceSphereVisualState.Error;
        ClearVoiceSphereRecordingState(isProcessing: false);
        ApplyVoiceSphere3DState();
        FreezeVoiceSphere();
    }

    public void ShowCancelledIcon()
    {
        AudioReactiveThinkingOrb.State = ThinkingOrbState.Composing;
        UpdateVisualIndicatorVisibility();
        _voiceSphereVisualState = VoiceSphereVisualState.Cancelled;
        ClearVoiceSphereRecordingState(isProcessing: false);
        ApplyVoiceSphere3DState();
        FreezeVoiceSphere();
    }

    /// <summary>
    /// Returns to idle listening without touching InputLevel or the audio history. The 3D scene
    /// reset needs an existing window.
    /// </summary>
    public void ResetMicIcon()
    {
        ResetVoiceSphere3DScene(animated: false);
        AudioReactiveThinkingOrb.State = ThinkingOrbState.Composing;
        UpdateVisualIndicatorVisibility();
        VoiceSphere.IsListening = true;
        VoiceSphere.IsUserSpeaking = false;
        VoiceSphere.IsProcessing = false;
        _voiceSphereVisualState = VoiceSphereVisualState.Listening;
        ApplyVoiceSphere3DState();
    }

    private void FreezeVoiceSphere()
    {
        ClearVoiceSphereRecordingState(isProcessing: false);
        ApplyVoiceSphere3DState();
    }

    /// <summary>
    /// Clears the input level and the listening and speaking flags; only the processing flag comes
    /// from the caller.
    /// </summary>
    private void ClearVoiceSphereRecordingState(bool isProcessing)
    {
        VoiceSphere.InputLevel = 0;
        VoiceSphere.IsListening = false;
        VoiceSphere.IsUserSpeaking = false;
        VoiceSphere.IsProcessing = isProcessing;
    }

    /// <summary>
    /// The size is fixed regardless of style. The method then refreshes the 2D orb and the audio
    /// and action visibility, and either repositions or hides the 3D window.
    /// </summary>
    private void ApplyOverlayLayout()
    {
        Width = TopTabWindowWidth;
        Height = TopTabWindowHeight;
        UpdateVisualIndicatorVisibility();
        UpdateAudioFeedbackVisibility();

        if (CanShowVoiceSphere3D())
        {
            PositionVoiceSphere3DWindow();
        }
        else
        {
            HideVoiceSphere3DWindow();
        }
    }

    private void UpdateVisualIndicatorVisibility()
    {
        // The 2D orb shows for every style except ParticleOrb3D, and for that style too once the
        // 3D sphere has been disabled.
        var shouldShow = _overlayStyle != TranscriptionOverlayStyle.ParticleOrb3D || _isVoiceSphere3DUnavailable;
        ThinkingOrbVisual.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateAudioFeedbackVisibility()
    {
        var isActionVisible = UndoButton.Visibility == Visibility.Visible ||
                              ErrorActionButton.Visibility == Visibility.Visible;

        SharedAudioLevelHost.Visibility = _isAudioFeedbackVisible ? Visibility.Visible : Visibility.Collapsed;
        AudioVisualizer.Visibility = _isAudioFeedbackVisible ? Visibility.Visible : Visibility.Collapsed;
        AudioVisualizer.Opacity = 1;
        SharedActionHost.Visibility = isActionVisible ? Visibility.Visible : Visibility.Collapsed;
        // The status panel spans both columns only when neither audio feedback nor an action
        // button is visible.
        Grid.SetColumnSpan(
            SharedStatusPanel,
            !_isAudioFeedbackVisible && !isActionVisible ? 2 : 1);
    }

    /// <summary>
    /// Plays a short scale and fade pulse when content changes. When the overlay is hidden or
    /// animations are off, it sets scale and opacity straight to 1.
    /// </summary>
    private void AnimateContentChange()
    {
        if (!SystemParameters.ClientAreaAnimation || !_isShown)
        {
            TabScaleTransform.ScaleX = 1;
            TabScaleTransform.ScaleY = 1;
            ContentPanel.Opacity = 1;
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        TabScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 0.985,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = ease
        });

        TabScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 0.970,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = ease
        });

        ContentPanel.BeginAnimation(OpacityProperty, new DoubleAnimation
        {
            From = 0.65,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(150),
            EasingFunction = ease
        });
    }

    /// <summary>
    /// Creates the 3D window at most once and never after it has been disabled, so callers still
    /// check for null afterwards.
    /// </summary>
    private void EnsureVoiceSphere3DWindow()
    {
        if (_isVoiceSphere3DUnavailable || _voiceSphere3DWindow != null)
        {
            return;
        }

        _voiceSphere3DWindow = new VoiceSphere3DOverlayWindow();
        _voiceSphere3DWindow.SceneErrorReceived += OnVoiceSphere3DSceneErrorReceived;
    }

    /// <summary>
    /// Called only from WarmUp. Unlike the other 3D helpers, it does not require the overlay to be
    /// shown.
    /// </summary>
    private void WarmUpVoiceSphere3DWindow()
    {
        if (_overlayStyle != TranscriptionOverlayStyle.ParticleOrb3D || _isVoiceSphere3DUnavailable)
        {
            return;
        }

        EnsureVoiceSphere3DWindow();
        if (_voiceSphere3DWindow == null)
        {
            return;
        }

        try
        {
            _voiceSphere3DWindow.WarmUp();
            _voiceSphere3DWindow.Apply(VoiceSphere.Snapshot(), _voiceSphereVisualState);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            DisableVoiceSphere3D("3D voice sphere failed to warm up.", ex);
        }
    }

    private void PositionVoiceSphere3DWindow()
    {
        if (!CanShowVoiceSphere3D())
        {
            return;
        }

        EnsureVoiceSphere3DWindow();
        if (_voiceSphere3DWindow == null)
        {
            return;
        }

        // Example with the fixed width of 424: the surface left is (424 - 344) / 2 = 40, so the 3D
        // window goes to Left + 40 + 8 - 36 = Left + 12 and to Top + 8 - 36 = Top - 28.
        var surfaceLeftInOverlay = (Width - TopTabSurfaceWidth) / 2;
        var visualLeft = Left + surfaceLeftInOverlay + TopTabContentLeftInset + -36;
        var visualTop = Top + TopTabContentTopInset + -36;

        try
        {
            _voiceSphere3DWindow.ShowAt(visualLeft, visualTop);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            DisableVoiceSphere3D("3D voice sphere failed to show.", ex);
            return;
        }
        // State is sent only after a successful show. A failed show disables the sphere and
        // returns.
        ApplyVoiceSphere3DState();
    }

    private void ApplyVoiceSphere3DState()
    {
        if (!CanShowVoiceSphere3D())
        {
            return;
        }

        EnsureVoiceSphere3DWindow();
        if (_voiceSphere3DWindow == null)
        {
            return;
        }

        try
        {
            _voiceSphere3DWindow.Apply(VoiceSphere.Snapshot(), _voiceSphereVisualState);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            DisableVoiceSphere3D("3D voice sphere failed to apply state.", ex);
        }
    }

    private void ResetVoiceSphere3DScene(bool animated)
    {
        if (_voiceSphere3DWindow == null || _isVoiceSphere3DUnavailable)
        {
            return;
        }

        try
        {
            _voiceSphere3DWindow.ResetScene(animated);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            DisableVoiceSphere3D("3D voice sphere failed to reset.", ex);
        }
    }

    /// <summary>
    /// Gate for every 3D update. The style must be ParticleOrb3D, the sphere must not be disabled,
    /// and the overlay must be both marked as shown and actually visible.
    /// </summary>
    private bool CanShowVoiceSphere3D()
    {
        return _overlayStyle == TranscriptionOverlayStyle.ParticleOrb3D &&
               !_isVoiceSphere3DUnavailable &&
               _isShown &&
               IsVisible;
    }

    /// <summary>
    /// Failures here are only logged; unlike the other 3D calls, they do not disable the sphere. A
    /// null window makes this call a no-op.
    /// </summary>
    private void HideVoiceSphere3DWindow()
    {
        try
        {
            _voiceSphere3DWindow?.SuspendAndHide();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            DebugLog.LogDiagnostic(
                "voice_sphere_3d_hide_failed",
                $"3D voice sphere hide failed: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Warning,
                LogCategory.UI,
                component: nameof(OverlayWindow),
                result: "fallback");
        }
    }

    /// <summary>
    /// Hooks one rendering callback to time how long the show took to reach the first WPF frame.
    /// Any earlier pending measurement is dropped first.
    /// </summary>
    private void StartFirstPresentMeasurement(long showRequestedTimestamp)
    {
        StopFirstPresentMeasurement();
        _showRequestedTimestamp = showRequestedTimestamp;
        _isFirstPresentPending = true;
        CompositionTarget.Rendering += OnFirstPresentRendering;
    }

    /// <summary>
    /// Unhooks only when a hook is pending, so repeated calls never detach the handler twice.
    /// </summary>
    private void StopFirstPresentMeasurement()
    {
        if (_isFirstPresentPending)
        {
            CompositionTarget.Rendering -= OnFirstPresentRendering;
        }

        _isFirstPresentPending = false;
        _showRequestedTimestamp = null;
    }

    private void OnFirstPresentRendering(object? sender, EventArgs e)
    {
        // The timestamp is read before stopping because StopFirstPresentMeasurement clears it.
        // Stopping first makes this callback run only once per show.
        var requestedTimestamp = _showRequestedTimestamp;
        StopFirstPresentMeasurement();
        if (requestedTimestamp is null || !_isShown)
        {
            return;
        }

        // The result is logged as within_budget at 100 ms or less, otherwise as over_budget.
        var elapsedMs = Stopwatch.GetElapsedTime(requestedTimestamp.Value).TotalMilliseconds;
        const double FirstPresentBudgetMs = 100;
        DebugLog.LogDiagnostic(
            "overlay_first_present",
            $"Overlay reached its first WPF presentation opportunity in {elapsedMs:F1} ms.",
            LogSeverity.Info,
            LogCategory.UI,
            component: nameof(OverlayWindow),
            result: elapsedMs <= FirstPresentBudgetMs ? "within_budget" : "over_budget",
            properties: new Dictionary<string, object?>
            {
                ["elapsedMs"] = Math.Round(elapsedMs, 1),
                ["budgetMs"] = (int)FirstPresentBudgetMs
            });
    }

    /// <summary>
    /// Detaches the error handler, disposes the host and closes the window. Only failures from
    /// Close are caught and logged here.
    /// </summary>
    private void DisposeVoiceSphere3DWindow()
    {
        if (_voiceSphere3DWindow == null)
        {
            return;
        }

        _voiceSphere3DWindow.SceneErrorReceived -= OnVoiceSphere3DSceneErrorReceived;
        _voiceSphere3DWindow.DisposeHost();
        try
        {
            _voiceSphere3DWindow.Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            DebugLog.LogDiagnostic(
                "voice_sphere_3d_close_failed",
                $"3D voice sphere close failed: {ex.GetType().Name}: {ex.Message}",
                LogSeverity.Warning,
                LogCategory.UI,
                component: nameof(OverlayWindow),
                result: "fallback");
        }

        _voiceSphere3DWindow = null;
    }

    /// <summary>
    /// Scene errors take the same one-way fallback as thrown exceptions. A missing code or message
    /// is replaced with placeholder text.
    /// </summary>
    private void OnVoiceSphere3DSceneErrorReceived(object? sender, VoiceSphere3DEvent e)
    {
        DisableVoiceSphere3D($"3D voice sphere scene error: {e.Code ?? "UNKNOWN"} - {e.Message ?? "No details."}", null);
    }

    /// <summary>
    /// The first call wins: the flag is set before anything else, so later failures and scene
    /// errors return at once. The method then ends render diagnostics, logs the failure, tears down
    /// the 3D window and reapplies the layout, which brings back the 2D orb.
    /// </summary>
    private void DisableVoiceSphere3D(string message, Exception? exception)
    {
        if (_isVoiceSphere3DUnavailable)
        {
            return;
        }

        _isVoiceSphere3DUnavailable = true;
        StopRenderDiagnostics();
        DebugLog.LogDiagnostic(
            "voice_sphere_3d_disabled",
            exception == null
                ? message
                : $"{message} {exception.GetType().Name}: {exception.Message}",
            LogSeverity.Warning,
            LogCategory.UI,
            component: nameof(OverlayWindow),
            result: "fallback");
        HideVoiceSphere3DWindow();
        DisposeVoiceSphere3DWindow();
        ApplyOverlayLayout();
    }

    /// <summary>
    /// Skipped until the handle exists; OnSourceInitialized then applies the initial enabled state.
    /// </summary>
    private void SetClickThroughEnabled(bool isEnabled)
    {
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        OverlayWindowNative.SetClickThrough(_hwnd, isEnabled);
    }

    /// <summary>
    /// Runs only in ParticleOrb3D mode with the sphere available, and a restart while already
    /// active is ignored. The baseline timestamp is reset so that the first interval does not
    /// include time spent hidden.
    /// </summary>
    private void StartRenderDiagnostics()
    {
        if (_isRenderDiagnosticsActive ||
            _overlayStyle != TranscriptionOverlayStyle.ParticleOrb3D ||
            _isVoiceSphere3DUnavailable)
        {
            return;
        }

        _isRenderDiagnosticsActive = true;
        _lastRenderTimestamp = DateTimeOffset.UtcNow;
        _renderIntervalCount = 0;
        _renderStallCount = 0;
        _maxRenderIntervalMs = 0;
        CompositionTarget.Rendering += OnCompositionTargetRendering;
    }

    /// <summary>
    /// Logs one summary per session, using the counters collected since StartRenderDiagnostics.
    /// </summary>
    private void StopRenderDiagnostics()
    {
        if (!_isRenderDiagnosticsActive)
        {
            return;
        }

        _isRenderDiagnosticsActive = false;
        CompositionTarget.Rendering -= OnCompositionTargetRendering;
        DebugLog.LogDiagnostic(
            "overlay_render_summary",
            "[OverlayWindow] Captured WPF overlay render cadence while the 3D voice sphere was visible.",
            LogSeverity.Info,
            LogCategory.UI,
            component: nameof(OverlayWindow),
            properties: new Dictionary<string, object?>
            {
                ["renderIntervalCount"] = _renderIntervalCount,
                ["renderStallCount"] = _renderStallCount,
                ["maxRenderIntervalMs"] = Math.Round(_maxRenderIntervalMs, 1),
                ["stallThresholdMs"] = 50
            });
    }

    /// <summary>
    /// Measures the wall-clock time between rendering callbacks. Example: gaps of 16 ms, 16 ms and
    /// 70 ms give an interval count of 3, a stall count of 1 and a maximum of 70 ms. Non-positive
    /// gaps are skipped.
    /// </summary>
    private void OnCompositionTargetRendering(object? sender, EventArgs e)
    {
        var now = DateTimeOffset.UtcNow;
        var elapsedMs = (now - _lastRenderTimestamp).TotalMilliseconds;
        _lastRenderTimestamp = now;

        if (elapsedMs <= 0)
        {
            return;
        }

        _renderIntervalCount++;
        _maxRenderIntervalMs = Math.Max(_maxRenderIntervalMs, elapsedMs);
        if (elapsedMs > 50)
        {
            _renderStallCount++;
        }
    }

    /// <summary>
    /// Stops both cloned storyboards on this window and drops them, so the next run starts fresh.
    /// </summary>
    private void StopWindowAnimations()
    {
        _showStoryboard?.Stop(this);
        _hideStoryboard?.Stop(this);
        _showStoryboard = null;
        _hideStoryboard = null;
    }

    /// <summary>
    /// Skipped until the handle exists.
    /// </summary>
    private void EnsureTopmostNoActivate()
    {
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        OverlayWindowNative.KeepTopmostWithoutActivation(_hwnd);
    }

    /// <summary>
    /// The action is captured before awaiting, so the call awaits the action that was current when
    /// clicked. The button is disabled and the countdown stopped while the undo runs. A false
    /// result restarts the countdown with the remaining time, and the button is re-enabled even if
    /// the action throws.
    /// </summary>
    private async void UndoButton_OnClick(object sender, RoutedEventArgs e)
    {
        var undoAction = _undoAction;
        if (undoAction == null)
        {
            return;
        }

        var button = (Button)sender;
        button.IsEnabled = false;
        StopUndoTimelineAnimation();
        try
        {
            var didHandleUndo = await undoAction();
            if (!didHandleUndo)
            {
                RestartUndoTimelineAnimation();
            }
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uses the same disable, await and re-enable pattern as undo, without any countdown.
    /// </summary>
    private async void ErrorActionButton_OnClick(object sender, RoutedEventArgs e)
    {
        var errorAction = _errorAction;
        if (errorAction == null)
        {
            return;
        }

        var button = (Button)sender;
        button.IsEnabled = false;
        try
        {
            await errorAction();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// A non-positive duration becomes five seconds. The existing animation is cleared first so the
    /// scale restarts from 0. The fill then grows to full width over the duration and is pinned at
    /// 1 on completion.
    /// </summary>
    private void StartUndoTimelineAnimation(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            duration = TimeSpan.FromSeconds(5);
        }

        UndoTimelineHost.Visibility = Visibility.Visible;
        UndoTimelineFill.Visibility = Visibility.Visible;
        UndoTimelineScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        UndoTimelineScaleTransform.ScaleX = 0;

        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1
        };
        animation.Duration = new Duration(duration);
        animation.FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd;
        animation.Completed += (_, _) => UndoTimelineScaleTransform.ScaleX = 1;

        UndoTimelineScaleTransform.BeginAnimation(
            ScaleTransform.ScaleXProperty,
            animation);
    }

    /// <summary>
    /// Recomputes the time from the stored expiry or duration. A non-positive result skips the
    /// restart instead of using the five-second default.
    /// </summary>
    private void RestartUndoTimelineAnimation()
    {
        var duration = ResolveUndoDuration(_undoTimelineDuration, _undoTimelineExpiresAt);
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        StartUndoTimelineAnimation(duration);
    }

    /// <summary>
    /// Clearing the animation lets the local ScaleX of 0 take effect before the host collapses.
    /// </summary>
    private void StopUndoTimelineAnimation()
    {
        UndoTimelineScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        UndoTimelineScaleTransform.ScaleX = 0;
        UndoTimelineHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Example: an expiry 3 s away returns 3 s. An expiry in the past falls through to the given
    /// duration, or to 5 s when none was given.
    /// </summary>
    private static TimeSpan ResolveUndoDuration(TimeSpan? duration, DateTimeOffset? expiresAt)
    {
        if (expiresAt != null)
        {
            var remaining = expiresAt.Value - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                return remaining;
            }
        }

        return duration ?? TimeSpan.FromSeconds(5);
    }
}
