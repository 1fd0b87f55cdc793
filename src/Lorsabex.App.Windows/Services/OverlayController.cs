/*
 * Drives a single overlay window through the dictation lifecycle, turning state updates from any
 * thread into window calls on the WPF UI dispatcher. Shared state sits under one lock: the current
 * overlay state, a session counter bumped on each fresh show, and pending audio values. Delayed
 * work such as the minimum-visible hide timer and queued audio callbacks captures the session id
 * and does nothing if a newer session has started. Frequent audio-level and audio-feature updates
 * are coalesced, with only the newest value kept and at most one dispatcher callback queued per
 * channel. Hiding honours a 300 ms minimum visible time, and terminal states schedule an automatic
 * dismissal.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using Lorsabex.App.Windows;
using Lorsabex.Core;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Coordinates the overlay window state and ensures thread-safe UI updates.
/// </summary>
public sealed class OverlayController : IOverlayController, IDisposable
{
    /// <summary>
    /// Guards state read and written both from caller threads and from dispatcher callbacks.
    /// </summary>
    private readonly object _lock = new();
    private readonly OverlayWindow _window;
    private readonly Func<TranscriptionOverlayStyle> _overlayStyleProvider;
    /// <summary>
    /// Reused for every auto-dismiss; ScheduleAutoDismiss overwrites its interval before each
    /// start.
    /// </summary>
    private readonly DispatcherTimer _autoDismissTimer;
    private OverlayState _currentState = OverlayState.Idle;
    /// <summary>
    /// UTC time of the last fresh show, used by Hide to work out how much of the minimum visible
    /// time is left.
    /// </summary>
    private DateTime _lastShowTime;
    private DispatcherTimer? _minVisibleTimer;
    /// <summary>
    /// Incremented on each fresh show; delayed callbacks compare their captured copy against it to
    /// detect a newer session.
    /// </summary>
    private int _sessionId;
    /// <summary>
    /// Gates audio level and feature updates; it becomes true only once a Listening update is
    /// applied on the UI thread.
    /// </summary>
    private bool _acceptAudioUpdates;
    /// <summary>
    /// This flag, value and session id coalesce audio-level updates so only one dispatcher callback
    /// is queued at a time.
    /// </summary>
    private bool _isAudioUpdatePending;
    private float _pendingAudioLevel;
    private int _pendingAudioSessionId;
    /// <summary>
    /// The same coalescing scheme as the audio-level fields, kept separately for audio feature
    /// updates.
    /// </summary>
    private bool _isAudioFeatureUpdatePending;
    private DictationAudioFeatures? _pendingAudioFeatures;
    private int _pendingAudioFeatureSessionId;
    private const int MinVisibleTimeMs = 300;

    /// <summary>
    /// Without a provider the overlay always uses the ThinkingOrb style.
    /// </summary>
    public OverlayController()
        : this(() => TranscriptionOverlayStyle.ThinkingOrb)
    {
    }

    public OverlayController(Func<TranscriptionOverlayStyle> overlayStyleProvider)
    {
        _overlayStyleProvider = overlayStyleProvider ?? throw new ArgumentNullException(nameof(overlayStyleProvider));
        _window = new OverlayWindow();
        // The 600 ms interval is only the starting value; each scheduled dismissal replaces it.
        _autoDismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        _autoDismissTimer.Tick += OnAutoDismissTimerTick;
    }

    public void Show()
    {
        Show(forceNewSession: false);
    }

    /// <summary>
    /// Starts a fresh dictation overlay session from a key press or tray action.
    /// This resets the visible content even if the previous session is still finishing.
    /// </summary>
    public void ShowNewSession()
    {
        Show(forceNewSession: true);
    }

    private void Show(bool forceNewSession)
    {
        var didShow = false;
        var shouldDispatchShow = false;

        lock (_lock)
        {
            // Pending hides and auto-dismissals are cancelled even when no fresh session starts,
            // so a repeated show keeps an already visible overlay on screen.
            _minVisibleTimer?.Stop();
            _minVisibleTimer = null;
            _autoDismissTimer.Stop();

            // Idle always starts fresh. Otherwise, only explicit key-press/tray starts bump the session.
            // This prevents delayed processing/insert updates from resetting the panel.
            if (forceNewSession || _currentState == OverlayState.Idle)
            {
                _sessionId++;
                didShow = true;
                shouldDispatchShow = true;
                // A fresh session begins in Arming with audio updates closed until a Listening
                // update reopens them.
                _currentState = OverlayState.Arming;
                _acceptAudioUpdates = false;
                ClearPendingAudioUpdate();
                _lastShowTime = DateTime.UtcNow;
            }
        }

        if (!shouldDispatchShow)
        {
            return;
        }

        // The timestamp is taken before dispatching, so the window receives the moment the show
        // was requested rather than when the UI thread ran it.
        var showRequestedTimestamp = Stopwatch.GetTimestamp();
        DispatchToUi(() =>
        {
            ApplyCurrentOverlayStyle();
            _window.ResetForNewSession();
            _window.ShowWithAnimation(showRequestedTimestamp);
        });

        if (didShow)
        {
            DebugLog.LogDiagnostic(
                "overlay_show_requested",
                "[OverlayController] Overlay show requested.",
                LogSeverity.Info,
                LogCategory.UI,
                "OverlayController");
        }
    }

    public void Hide()
    {
        Hide(forceImmediate: false);
    }

    private void Hide(bool forceImmediate)
    {
        int currentSession;
        lock (_lock)
        {
            // Already hidden
            if (_currentState == OverlayState.Idle)
            {
                return;
            }

            _autoDismissTimer.Stop();
            _minVisibleTimer?.Stop();
            _minVisibleTimer = null;
            // Captured so the delayed hide can tell whether a new session started in the meantime.
            currentSession = _sessionId;
            // State becomes Idle at once even when the visual hide is delayed, so audio updates
            // stop and the next Show starts a fresh session.
            _currentState = OverlayState.Idle;
            _acceptAudioUpdates = false;
            ClearPendingAudioUpdate();
        }

        if (forceImmediate)
        {
            DoHide(true);
            return;
        }

        // Example: a hide 120 ms after the show waits another 180 ms before animating out.
        var elapsed = (DateTime.UtcNow - _lastShowTime).TotalMilliseconds;
        if (elapsed < MinVisibleTimeMs)
        {
            var delay = TimeSpan.FromMilliseconds(MinVisibleTimeMs - elapsed);
            _minVisibleTimer?.Stop();
            _minVisibleTimer = new DispatcherTimer { Interval = delay };
            _minVisibleTimer.Tick += (s, e) =>
            {
                _minVisibleTimer?.Stop();
                _minVisibleTimer = null;

                lock (_lock)
                {
                    // A Show during the wait bumped the session, so this stale hide must not close
                    // the new overlay.
                    if (_sessionId != currentSession)
                    {
                        return;
                    }
                }

                DoHide(false);
            };
            _minVisibleTimer.Start();
        }
        else
        {
            DoHide(false);
        }
    }

    private void DoHide(bool immediate)
    {
        DispatchToUi(() =>
        {
            if (immediate)
            {
                _window.HideImmediately();
            }
            else
            {
                _window.HideWithAnimation(null);
            }
        });
    }

    public void Update(OverlayUpdate update)
    {
        // Pure level updates while listening skip the full dispatch path and are coalesced
        // instead.
        if (update.State == OverlayState.Listening && update.AudioLevel.HasValue && update.InterimText is null)
        {
            QueueAudioLevelUpdate(update.AudioLevel.Value);
            return;
        }

        DispatchToUi(() =>
        {
            ApplyCurrentOverlayStyle();
            bool shouldSkip;
            lock (_lock)
            {
                // Idle or Cancelled updates arriving while already idle are dropped, so a hidden
                // overlay is not hidden again.
                shouldSkip = _currentState == OverlayState.Idle && (update.State == OverlayState.Idle || update.State == OverlayState.Cancelled);
                if (shouldSkip)
                {
                    return;
                }

                if (update.State != OverlayState.Idle)
                {
                    // Idle is not stored here: Hide itself sets Idle, and storing it first would
                    // make Hide return early as already hidden.
                    _currentState = update.State;
                }
            }

            switch (update.State)
            {
                case OverlayState.Arming:
                    _acceptAudioUpdates = false;
                    ClearPendingAudioUpdate();
                    _window.SetUndoState(false, null, null, null);
                    _window.SetErrorAction(false, null, null);
                    _window.ResetForNewSession();
                    _window.SetAudioFeedbackVisible(false);
                    _window.SetTranscript("Starting Lorsabex");
                    _window.SetStatus("Getting ready");
                    _window.SetVisualizerState(Lorsabex.App.Windows.ViewModels.VoiceSphereVisualState.Processing);
                    break;

                case OverlayState.Listening:
                    // Only a Listening update without a level resets the panel to its listening
                    // prompt; later ones just refresh interim text.
                    _acceptAudioUpdates = true;
                    if (!update.AudioLevel.HasValue)
                    {
                        _window.SetUndoState(false, null, null, null);
                        _window.SetErrorAction(false, null, null);
                        _window.ResetMicIcon();
                        _window.SetAudioFeedbackVisible(true);
                        _window.SetStatus(string.IsNullOrWhiteSpace(update.StatusText) ? "Listening" : update.StatusText);
                        _window.SetTranscript("Speak to dictate");
                    }

                    if (!string.IsNullOrEmpty(update.InterimText))
                    {
                        _window.SetTranscript(update.InterimText);
                    }

                    if (update.AudioLevel.HasValue && _acceptAudioUpdates)
                    {
                        _window.SetAudioLevel(update.AudioLevel.Value);
                    }
                    break;

                case OverlayState.Transcribing:
                    _acceptAudioUpdates = false;
                    ClearPendingAudioUpdate();
                    _window.SetUndoState(false, null, null, null);
                    _window.SetErrorAction(false, null, null);
                    _window.SetAudioFeedbackVisible(false);
                    _window.SetTranscript("Turning speech into text");
                    _window.SetStatus("Processing audio");
                    _window.SetVisualizerState(Lorsabex.App.Windows.ViewModels.VoiceSphereVisualState.Processing);
                    break;

                case OverlayState.Pasting:
                    _acceptAudioUpdates = false;
                    ClearPendingAudioUpdate();
                    _window.SetUndoState(false, null, null, null);
                    _window.SetErrorAction(false, null, null);
                    _window.SetAudioFeedbackVisible(false);
                    _window.SetStatus("Inserting text");
                    _window.SetVisualizerState(Lorsabex.App.Windows.ViewModels.VoiceSphereVisualState.Processing);
                    if (!string.IsNullOrEmpty(update.FinalText))
                    {
                        // Example: a 50-character text becomes its first 37 characters plus "...",
                        // 40 in total.
                        var truncated = TruncateText(update.FinalText, 40);
                        _window.SetTranscript(truncated);
                    }
                    break;

                case OverlayState.Inserted:
                    _acceptAudioUpdates = false;
                    ClearPendingAudioUpdate();
                    _window.SetUndoState(false, null, null, null);
                    _window.SetErrorAction(false, null, null);
                    _window.SetAudioFeedbackVisible(false);
                    _window.ShowSuccessIcon();
                    _window.SetStatus("Text inserted");
                    if (!string.IsNullOrEmpty(update.FinalText))
                    {
                        var truncated = TruncateText(update.FinalText, 40);
                        _window.SetTranscript(truncated);
                    }
                    ScheduleAutoDismiss(500);
                    break;

                case OverlayState.Error:
                    _window.SetUndoState(false, null, null, null);
                    // The action button appears only when an action is supplied, and the overlay
                    // then stays five seconds instead of two.
                    _window.SetErrorAction(update.Action is not null, update.ActionLabel, update.Action);
                    _window.SetAudioFeedbackVisible(false);
                    _window.ShowErrorIcon();
                    _window.SetTranscript(update.ErrorMessage ?? "Lorsabex could not complete that action");
                    _window.SetStatus("Needs attention");
                    ScheduleAutoDismiss(update.Action is not null ? 5000 : 2000);
                    break;

                case OverlayState.RecoverableCancelled:
                    _acceptAudioUpdates = false;
                    ClearPendingAudioUpdate();
                    _window.SetErrorAction(false, null, null);
                    _window.SetAudioFeedbackVisible(false);
                    _window.ShowCancelledIcon();
                    _window.SetStatus("Waiting for you");
                    _window.SetTranscript(string.IsNullOrWhiteSpace(update.FinalText) ? "Dictation cancelled" : TruncateText(update.FinalText, 48));
                    _window.SetUndoState(update.CanUndo, update.UndoAction, update.UndoWindowDuration, update.UndoExpiresAt);
                    // Dismissal is timed to the undo window so the overlay stays up while undo is
                    // still offered.
                    ScheduleAutoDismiss(GetUndoDismissDelay(update));
                    break;

                case OverlayState.Cancelled:
                    _acceptAudioUpdates = false;
                    ClearPendingAudioUpdate();
                    _window.SetUndoState(false, null, null, null);
                    _window.SetErrorAction(false, null, null);
                    _window.SetTranscript(string.Empty);
                    _window.ShowCancelledIcon();
                    // Cancelled hides at once, without the minimum visible time.
                    Hide(forceImmediate: true);
                    break;

                case OverlayState.Idle:
                    // Transition to idle - hide after a brief moment
                    _window.SetUndoState(false, null, null, null);
                    _window.SetErrorAction(false, null, null);
                    // Idle goes through the normal hide, which honours the minimum visible time.
                    Hide(forceImmediate: false);
                    break;
            }
        });
    }

    public void UpdateAudioFeatures(DictationAudioFeatures features)
    {
        QueueAudioFeatureUpdate(features);
    }

    public void ResetAudioFeatures()
    {
        // Dispatched directly, without the state or session checks used for feature updates.
        DispatchToUi(() => _window.ResetVoiceSphere3DAudioFeatures());
    }

    internal void WarmUp()
    {
        DispatchToUi(() =>
        {
            ApplyCurrentOverlayStyle();
            _window.WarmUp();
            DebugLog.LogDiagnostic(
                "overlay_warmed",
                "[OverlayController] Overlay warmed.",
                LogSeverity.Info,
                LogCategory.UI,
                "OverlayController");
        });
    }

    private void ApplyCurrentOverlayStyle()
    {
        _window.SetOverlayStyle(_overlayStyleProvider());
    }

    private void QueueAudioLevelUpdate(float level)
    {
        lock (_lock)
        {
            // Levels are accepted only while Listening and after that state has opened audio
            // updates.
            if (_currentState != OverlayState.Listening || !_acceptAudioUpdates)
            {
                return;
            }

            var sessionId = _sessionId;
            // The newest level overwrites any pending one; if ten levels arrive before the
            // dispatcher runs, one SetAudioLevel call applies the last.
            _pendingAudioLevel = level;
            _pendingAudioSessionId = sessionId;
            if (_isAudioUpdatePending)
            {
                return;
            }

            _isAudioUpdatePending = true;
            // Render priority lets level changes land with the next frame rather than pre-empting
            // state updates sent at Send priority.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                float updateLevel;
                lock (_lock)
                {
                    // ClearPendingAudioUpdate restamps the pending session id, so a callback
                    // queued for an earlier session returns here.
                    if (_pendingAudioSessionId != sessionId)
                    {
                        return;
                    }

                    updateLevel = _pendingAudioLevel;
                    _isAudioUpdatePending = false;

                    // Checked again after clearing the flag, since the state may have left
                    // Listening while the callback waited.
                    if (_sessionId != sessionId || _currentState != OverlayState.Listening || !_acceptAudioUpdates)
                    {
                        return;
                    }
                }

                _window.SetAudioLevel(updateLevel);
            }, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Called under the lock; stamping the current session id into both channels makes already
    /// queued callbacks from earlier sessions discard themselves.
    /// </summary>
    private void ClearPendingAudioUpdate()
    {
        _pendingAudioLevel = 0f;
        _pendingAudioSessionId = _sessionId;
        _isAudioUpdatePending = false;
        _pendingAudioFeatures = null;
        _pendingAudioFeatureSessionId = _sessionId;
        _isAudioFeatureUpdatePending = false;
    }

    private void QueueAudioFeatureUpdate(DictationAudioFeatures features)
    {
        lock (_lock)
        {
            var acceptedDuringListening = _currentState == OverlayState.Listening && _acceptAudioUpdates;
            // After recording stops, features that are not marked as recording are still accepted
            // while Transcribing or Pasting.
            var acceptedAfterStop =
                !IsRecordingAudioFeature(features) &&
                _currentState is OverlayState.Transcribing or OverlayState.Pasting;
            if (!acceptedDuringListening && !acceptedAfterStop)
            {
                return;
            }

            var sessionId = _sessionId;
            _pendingAudioFeatures = features;
            _pendingAudioFeatureSessionId = sessionId;
            if (_isAudioFeatureUpdatePending)
            {
                return;
            }

            _isAudioFeatureUpdatePending = true;
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                DictationAudioFeatures? updateFeatures;
                lock (_lock)
                {
                    // Unlike the level path, the flag is cleared before the checks, so a rejected
                    // callback does not block later queuing.
                    _isAudioFeatureUpdatePending = false;
                    updateFeatures = _pendingAudioFeatures;

                    if (_pendingAudioFeatureSessionId != sessionId
                        || _sessionId != sessionId
                        || !CanApplyAudioFeatureUpdate(updateFeatures, _currentState))
                    {
                        return;
                    }
                }

                if (updateFeatures is not null)
                {
                    _window.SetVoiceSphere3DAudioFeatures(updateFeatures);
                }
            }, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Re-run at apply time against the current state, because the state can change between queuing
    /// and applying; &amp;&amp; binds tighter than ||.
    /// </summary>
    private static bool CanApplyAudioFeatureUpdate(DictationAudioFeatures? features, OverlayState state)
    {
        if (features is null)
        {
            return false;
        }

        return state == OverlayState.Listening ||
            !IsRecordingAudioFeature(features) && state is OverlayState.Transcribing or OverlayState.Pasting;
    }

    private static bool IsRecordingAudioFeature(DictationAudioFeatures features)
    {
        // Features count as recording only when enabled and their state is "recording", ignoring
        // case.
        return features.Enabled &&
            string.Equals(features.State, "recording", StringComparison.OrdinalIgnoreCase);
    }

    private void ScheduleAutoDismiss(int delayMs)
    {
        // Stopping first restarts the countdown, so a later state's delay replaces an earlier one.
        _autoDismissTimer.Stop();
        _autoDismissTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
        _autoDismissTimer.Start();
    }

    private static int GetUndoDismissDelay(OverlayUpdate update)
    {
        // Remaining time to expiry wins: an expiry 1234.2 ms away gives 1235 ms; an expiry already
        // passed falls through to the window duration, then to 5000 ms.
        if (update.UndoExpiresAt.HasValue)
        {
            var remaining = update.UndoExpiresAt.Value - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                return (int)Math.Ceiling(remaining.TotalMilliseconds);
            }
        }
        if (update.UndoWindowDuration.HasValue)
        {
            return (int)Math.Ceiling(update.UndoWindowDuration.Value.TotalMilliseconds);
        }

        return 5000;
    }

    private void OnAutoDismissTimerTick(object? sender, EventArgs e)
    {
        // The tick hides through the normal path, so the minimum visible time and the idle check
        // still apply.
        _autoDismissTimer.Stop();
        Hide(forceImmediate: false);
    }

    private static string TruncateText(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Callers pass 40 or 48; the cut keeps maxLength - 3 characters so the result with "..."
        // is exactly maxLength long.
        if (text.Length > maxLength)
        {
            return text[..(maxLength - 3)] + "...";
        }

        return text;
    }

    public void Dispose()
    {
        _autoDismissTimer.Stop();
        _minVisibleTimer?.Stop();
        // Timers are stopped before closing the window so no tick touches it afterwards.
        _window.Close();
    }

    private static void DispatchToUi(Action action)
    {
        var dispatcher = Application.Current.Dispatcher;
        // On the UI thread the action runs inline, so Update called there completes synchronously;
        // other threads queue it at Send, the highest dispatcher priority.
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action, DispatcherPriority.Send);
        }
    }
}
