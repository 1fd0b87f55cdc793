/*
 * Turns a global activation hotkey and an Escape cancel hotkey into start, stop and cancel calls
 * on a dictation session, and reports each step through the view model's Status string. The
 * decisions run on the UI thread under _stateLock. Slow session calls run on the thread pool.
 * Every transition increments _flowVersion, and each async continuation captures the version it
 * started with, so work from a superseded flow leaves state and UI alone. When the engine is
 * finalizing, switching or initializing, a start is queued rather than refused; the queued start
 * is retried after a stop completes or when TryStartQueuedRecordingIfReady is called. Initialize
 * must succeed before any press is handled, and Dispose releases the hotkey service, sound player
 * and mute service. ActivationTrace times the milestones of one activation and logs them once when
 * it completes.
 */
using System.Threading;
using Lorsabex.Core;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Platform;
using Lorsabex.App.Windows.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lorsabex.App.Windows.Services
{
    public sealed class DictationHotkeyController : IDisposable
    {
        /// <summary>
        /// The stop and cancel loops log a warning each time this interval passes while the session
        /// call is still running; they keep waiting and never abort the call.
        /// </summary>
        private static readonly TimeSpan StopWatchdogInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Used when the constructor gets no recovery window: how long a cancelled recording stays
        /// recoverable before StartRecoveryExpiryCountdown discards it.
        /// </summary>
        private static readonly TimeSpan DefaultRecoveryWindow = TimeSpan.FromSeconds(5);
        /// <summary>
        /// In toggle mode, a stop waits at most this long for the activation key to be released,
        /// then stops anyway and logs a warning.
        /// </summary>
        private static readonly TimeSpan ActivationReleaseWaitTimeout = TimeSpan.FromMilliseconds(750);
        /// <summary>
        /// These three budgets are compared with milestone times in
        /// ActivationTrace.CreateSnapshotProperties; exceeding any of them raises an Info
        /// completion log to Warning.
        /// </summary>
        private static readonly TimeSpan VisibleFeedbackBudget = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan CueStartBudget = TimeSpan.FromMilliseconds(200);
        private static readonly TimeSpan ActivationCriticalWindowBudget = TimeSpan.FromMilliseconds(750);
        private readonly IHotkeyService _hotkeyService;
        /// <summary>
        /// Escape is registered under this fixed id. OnHotkeyPressed checks it before _hotkeyId, so
        /// a caller-supplied hotkeyId of 99 would be handled as a cancel.
        /// </summary>
        private readonly int _cancelHotkeyId = 99;
        /// <summary>
        /// Not readonly because UpdateSession swaps the session at runtime; every read after that
        /// goes to the new instance.
        /// </summary>
        private IDictationSession _session;
        private readonly MainViewModel _viewModel;
        private readonly IHotkeySoundPlayer _soundPlayer;
        private readonly ISystemAudioMuteService _systemAudioMuteService;
        private readonly AppSettings _settings;
        /// <summary>
        /// When this returns true, starts are queued as an engine switch instead of running;
        /// IsStartSuspended treats an exception from it as false.
        /// </summary>
        private readonly Func<bool> _isStartSuspended;
        private readonly IIncidentLifecycleManager? _incidentLifecycleManager;
        private readonly int _hotkeyId;
        private readonly TimeSpan _recoveryWindow;
        /// <summary>
        /// Guards the recording, cancellation, queue, flow-version and activation-key fields below;
        /// methods whose names end in Locked expect the caller to hold it already.
        /// </summary>
        private readonly object _stateLock = new();
        private bool _isInitialized;
        private bool _isRecording;
        private bool _isCancellationFlowActive;
        private bool _hasQueuedStart;
        /// <summary>
        /// Incremented on every start, stop, cancel, termination and session swap. Example: a start
        /// captures 4, then a stop makes it 5, so the start's later "Listening" update is dropped
        /// because 4 no longer matches.
        /// </summary>
        private int _flowVersion;
        /// <summary>
        /// Set when a start is accepted; toggle mode ignores a second press within 250 ms of this
        /// time.
        /// </summary>
        private DateTimeOffset _lastStartTs;
        /// <summary>
        /// Cancels the undo countdown started by StartRecoveryExpiryCountdown; null when no
        /// countdown is pending.
        /// </summary>
        private CancellationTokenSource? _pendingRecoveryCancellation;
        /// <summary>
        /// Null until Initialize succeeds; TryUpdateActivationHotkey uses it to skip an unchanged
        /// shortcut and to re-register the old one after a failed update.
        /// </summary>
        private HotkeyShortcut? _registeredShortcut;
        /// <summary>
        /// Set on press and cleared on release. The completion source below lets a toggle-mode stop
        /// await the physical key release.
        /// </summary>
        private bool _isActivationHotkeyDown;
        private TaskCompletionSource? _activationHotkeyReleased;

        internal IHotkeySoundPlayer SoundPlayer => _soundPlayer;

        public TimeSpan RecoveryWindow => _recoveryWindow;

        /// <summary>
        /// Raised on the UI thread by RequestUiRecovery, right after Status is forced to "Idle",
        /// and only if the flow version it captured is still current.
        /// </summary>
        internal event EventHandler<RecordingUiRecoveryRequestedEventArgs>? UiRecoveryRequested;

        public DictationHotkeyController(
            IHotkeyService hotkeyService,
            IDictationSession session,
            MainViewModel viewModel,
            IHotkeySoundPlayer soundPlayer,
            AppSettings settings,
            int hotkeyId,
            TimeSpan? recoveryWindow = null,
            ISystemAudioMuteService? systemAudioMuteService = null,
            Func<bool>? isStartSuspended = null,
            IIncidentLifecycleManager? incidentLifecycleManager = null)
        {
            // Null for a required dependency throws. The mute service falls back to a no-op, the
            // recovery window to five seconds and the suspension check to "never suspended"; a
            // null incident manager just skips incident recording.
            _hotkeyService = hotkeyService ?? throw new ArgumentNullException(nameof(hotkeyService));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _soundPlayer = soundPlayer ?? throw new ArgumentNullException(nameof(soundPlayer));
            _systemAudioMuteService = systemAudioMuteService ?? new NoOpSystemAudioMuteService();
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _hotkeyId = hotkeyId;
            _recoveryWindow = recoveryWindow ?? DefaultRecoveryWindow;
            _isStartSuspended = isStartSuspended ?? (() => false);
            _incidentLifecycleManager = incidentLifecycleManager;
            // Error subscription is balanced by UpdateSession and Dispose, which unsubscribe from
            // whichever session is current.
            SubscribeSessionErrors(_session);
        }

        public void UpdateSession(IDictationSession session)
        {
            // The session is swapped under the lock so no hotkey handler can see a half-updated
            // state while the error subscription moves.
            lock (_stateLock)
            {
                UnsubscribeSessionErrors(_session);
                _session = session ?? throw new ArgumentNullException(nameof(session));
                SubscribeSessionErrors(_session);
                // Recording and cancellation flags are reset because they described the old
                // session; _hasQueuedStart is kept, so a start queued during an engine switch can
                // run on the new session.
                _isRecording = false;
                _isCancellationFlowActive = false;
                // Bumping the version means any in-flight callback from the old session's flow
                // stops updating state or Status.
                _flowVersion++;
                ClearPendingRecovery();
            }
        }

        /// <summary>
        /// Retries a queued start once conditions allow. It does nothing if no start is queued, a
        /// recording or cancellation flow is active, or starts are suspended.
        /// </summary>
        public void TryStartQueuedRecordingIfReady()
        {
            lock (_stateLock)
            {
                if (!_hasQueuedStart || _isRecording || _isCancellationFlowActive || IsStartSuspended())
                {
                    return;
                }

                // A session that is still finishing keeps the start queued; the Status is
                // refreshed to "Processing previous recording...".
                if (IsSessionBusyFinalizing())
                {
                    QueueStartAfterFinalization();
                    return;
                }

                // An engine that is still initializing stays queued; any other non-Ready engine
                // state drops the queued start and shows an error status.
                if (!CanStartCurrentEngine(out var blockedReason))
                {
                    HandleQueuedStartBlockedByEngineState(blockedReason);
                    return;
                }

                // The flag is cleared before the attempt, so if TryStartRecordingOrQueue queues
                // again the new flag is the one that remains.
                _hasQueuedStart = false;
                TryStartRecordingOrQueue();
            }
        }

        /// <summary>
        /// Once it has succeeded, further calls return true without registering again. A failed
        /// activation registration logs, records an incident and leaves the controller
        /// uninitialized, so a later call can try again.
        /// </summary>
        public bool Initialize(ModifierKeys modifiers, Key key)
        {
            if (_isInitialized)
            {
                return true;
            }

            DebugLog.LogDiagnostic("hotkey_registration_started", "[HotkeyController] Registering dictation hotkey.");
            if (!_hotkeyService.Register(_hotkeyId, modifiers, key))
            {
                DebugLog.LogDiagnostic(
                    "hotkey_registration_failed",
                    "[HotkeyController] Failed to register dictation hotkey.",
                    LogSeverity.Error,
                    result: "failure",
                    errorCode: "TRIGGER-HOTKEY-001");
                RecordHotkeyRegistrationIncident("initial");
                return false;
            }

            // Only the activation hotkey's registration decides success; the result of registering
            // Escape is not used.
            _registeredShortcut = new HotkeyShortcut(modifiers, key);
            // Warm-up errors are only logged inside WarmUpSoundPlayer, so they never make
            // Initialize fail.
            WarmUpSoundPlayer();
            _hotkeyService.Register(_cancelHotkeyId, ModifierKeys.None, Key.Escape);

            // Handlers are attached only after both registrations, so no press is handled before
            // _registeredShortcut is set.
            _hotkeyService.HotkeyPressed += OnHotkeyPressed;
            _hotkeyService.HotkeyReleased += OnHotkeyReleased;
            _isInitialized = true;
            DebugLog.LogDiagnostic("hotkey_registration_completed", "[HotkeyController] Dictation hotkey registered.");
            
            return true;
        }

        /// <summary>
        /// Returns false before Initialize. Modifiers are normalized first, so the comparison and
        /// the registration both use the normalized form.
        /// </summary>
        public bool TryUpdateActivationHotkey(HotkeyShortcut shortcut)
        {
            if (!_isInitialized)
            {
                return false;
            }

            shortcut = new HotkeyShortcut(HotkeyValidator.NormalizeModifiers(shortcut.Modifiers), shortcut.Key);
            if (_registeredShortcut == shortcut)
            {
                return true;
            }

            var previousShortcut = _registeredShortcut;
            // The same id is reused, so the old binding is unregistered before the new one is
            // tried.
            _hotkeyService.Unregister(_hotkeyId);
            if (_hotkeyService.Register(_hotkeyId, shortcut.Modifiers, shortcut.Key))
            {
                _registeredShortcut = shortcut;
                DebugLog.LogDiagnostic("hotkey_registration_completed", "[HotkeyController] Dictation hotkey updated.");
                return true;
            }

            DebugLog.LogDiagnostic(
                "hotkey_registration_failed",
                "[HotkeyController] Failed to update dictation hotkey.",
                LogSeverity.Error,
                result: "failure",
                errorCode: "TRIGGER-HOTKEY-001");
            RecordHotkeyRegistrationIncident("update");

            // On failure the previous shortcut is registered again, and _registeredShortcut still
            // holds it; the result of this re-registration is not checked.
            if (previousShortcut != null)
            {
                _hotkeyService.Register(_hotkeyId, previousShortcut.Modifiers, previousShortcut.Key);
            }

            return false;
        }

        /// <summary>
        /// Fire-and-forget; nothing happens when no incident manager was given. The dedupe key
        /// separates the two attempt kinds, for example "hotkey-registration:initial" and
        /// "hotkey-registration:update".
        /// </summary>
        private void RecordHotkeyRegistrationIncident(string attempt)
        {
            _ = _incidentLifecycleManager?.RecordFailureAsync(
                IncidentFailureClass.TriggerInteraction,
                "hotkey_registration_failed",
                LogSeverity.Error,
                "TRIGGER-HOTKEY-001",
                "Lorsabex could not register the configured dictation hotkey.",
                dedupeKey: $"hotkey-registration:{attempt}",
                evidenceLinks: new IncidentEvidenceLinks(DiagnosticEventNames: ["hotkey_registration_failed"]));
        }

        /// <summary>
        /// Disposes the hotkey service, sound player and mute service, including the ones passed in
        /// through the constructor. Handlers are detached first so no press arrives during
        /// teardown; any pending undo countdown is cancelled.
        /// </summary>
        public void Dispose()
        {
            _hotkeyService.HotkeyPressed -= OnHotkeyPressed;
            _hotkeyService.HotkeyReleased -= OnHotkeyReleased;
            UnsubscribeSessionErrors(_session);
            _hotkeyService.Unregister(_hotkeyId);
            _hotkeyService.Unregister(_cancelHotkeyId);
            _hotkeyService.Dispose();
            _soundPlayer.Dispose();
            _systemAudioMuteService.Dispose();
            ClearPendingRecovery();
        }

        /// <summary>
        /// Escape is suppressed only when HandleCancel acted, so it reaches other applications
        /// while nothing is recording. The activation key is always suppressed, and other ids are
        /// ignored.
        /// </summary>
        private void OnHotkeyPressed(object? sender, HotkeyPressedEventArgs e)
        {
            if (e.HotkeyId == _cancelHotkeyId)
            {
                e.SuppressKeyPress = HandleCancel();
                return;
            }

            if (e.HotkeyId != _hotkeyId) return;

            e.SuppressKeyPress = true;
            // The trace starts on the hotkey thread, so its milestones include the time taken to
            // dispatch to the UI thread.
            var activationTrace = ActivationTrace.Start();
            activationTrace.Record("hotkey_received");
            DispatchToUi(() =>
            {
                lock (_stateLock)
                {
                    activationTrace.Record("activation_handler_entered");
                    // Recorded on every press, including ones later ignored by the debounce, so
                    // the matching release always completes the wait in
                    // WaitForActivationHotkeyReleaseAsync.
                    MarkActivationHotkeyPressed();
                    DebugLog.LogDiagnostic("ptt_pressed", "[HotkeyController] Dictation hotkey pressed.");
                    // In push-to-talk mode a press while recording does nothing; the release stops
                    // or cancels.
                    if (_isRecording)
                    {
                        if (_settings.ActivationMode == DictationActivationMode.Toggle)
                        {
                            // Debounce check: avoid stop if it just started within last 250ms
                            if ((DateTimeOffset.UtcNow - _lastStartTs).TotalMilliseconds < 250)
                            {
                                DebugLog.LogDiagnostic(
                                    "dictation_state_invalid_transition",
                                    "[HotkeyController] Ignored hotkey press during debounce window.",
                                    LogSeverity.Warning,
                                    result: "ignored",
                                    errorCode: "TRIGGER-STATE-001");
                                return;
                            }

                            // The flag is cleared and the version bumped before the async stop
                            // begins, so the start task's checks in IsCurrentRecordingFlow see
                            // that its flow was replaced.
                            _isRecording = false;
                            var flowVersion = ++_flowVersion;
                            _ = StopRecordingAsync(flowVersion);
                        }
                    }
                    else
                    {
                        // A new press while idle gives up any undo-able cancellation: the
                        // countdown is cancelled, the saved transcript is discarded and the
                        // cancellation flow ends before the start is attempted.
                        ClearPendingRecovery();
                        _session.DiscardRecoverableCancellation();
                        _isCancellationFlowActive = false;
                        TryStartRecordingOrQueue(activationTrace);
                    }
                }
            });
        }

        private void OnHotkeyReleased(object? sender, HotkeyReleasedEventArgs e)
        {
            // The release is recorded under the lock in every mode, so a toggle-mode stop waiting
            // for the release can go on.
            if (e.HotkeyId != _hotkeyId) return;

            lock (_stateLock)
            {
                MarkActivationHotkeyReleased();
            }

            // Only push-to-talk acts on the release itself.
            if (_settings.ActivationMode != DictationActivationMode.PushToTalk) return;

            DispatchToUi(() =>
            {
                lock (_stateLock)
                {
                    DebugLog.LogDiagnostic("ptt_released", "[HotkeyController] Dictation hotkey released.");
                    if (_isRecording)
                    {
                        _isRecording = false;

                        // A hold shorter than 120 ms counts as a tap and cancels instead of
                        // transcribing. Example: 80 ms cancels, 400 ms stops. This path does not
                        // set the cancellation flow, so CancelRecordingAsync ends in "Idle" with
                        // no undo.
                        if (e.HeldDuration.TotalMilliseconds < 120)
                        {
                            var flowVersion = ++_flowVersion;
                            _ = CancelRecordingAsync(flowVersion);
                        }
                        else
                        {
                            var flowVersion = ++_flowVersion;
                            _ = StopRecordingAsync(flowVersion);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Escape does one of three things. During an active cancellation flow (the undo window), a
        /// second Escape terminates the flow. While recording, the first Escape cancels and opens
        /// the cancellation flow. Otherwise it returns false so the key passes through. The choice
        /// is made under the lock, and the async work starts after the lock is released.
        /// </summary>
        private bool HandleCancel()
        {
            var isTerminateOnly = false;
            var flowVersionToCancel = 0;
            var terminatedFlowVersion = 0;
            
            lock (_stateLock)
            {
                if (_isCancellationFlowActive)
                {
                    _isCancellationFlowActive = false;
                    terminatedFlowVersion = ++_flowVersion;
                    isTerminateOnly = true;
                }
                else if (_isRecording)
                {
                    _isRecording = false;
                    _isCancellationFlowActive = true;
                    flowVersionToCancel = ++_flowVersion;
                }
                else
                {
                    return false;
                }
            }

            if (isTerminateOnly)
            {
                DebugLog.LogDiagnostic("ptt_cancel_requested", "[HotkeyController] Cancellation termination requested.");
                TerminateCancellationFlow(terminatedFlowVersion);
                return true;
            }

            DebugLog.LogDiagnostic("ptt_cancel_requested", "[HotkeyController] Cancellation requested.");
            _ = CancelRecordingAsync(flowVersionToCancel);
            return true;
        }

        /// <summary>
        /// Ends the cancellation flow for good: the countdown stops, the session drops the current
        /// flow, and "Idle" is shown only if no newer flow started.
        /// </summary>
        private void TerminateCancellationFlow(int flowVersion)
        {
            ClearPendingRecovery();
            _session.TerminateCurrentFlow();
            DispatchToUiIfCurrent(flowVersion, () =>
            {
                _viewModel.Status = "Idle";
            });
        }

        /// <summary>
        /// Every caller holds _stateLock. The checks run in order: suspension, then finalizing,
        /// then engine readiness. Uninitialized and Initializing queue the start; any other state
        /// that is not Ready rejects it. The trace is completed on every queue or reject outcome.
        /// </summary>
        private void TryStartRecordingOrQueue(ActivationTrace? activationTrace = null)
        {
            if (IsStartSuspended())
            {
                activationTrace?.Complete(
                    "queued",
                    "activation_queued",
                    "[HotkeyController] Recording activation queued while startup is suspended.",
                    severity: LogSeverity.Info,
                    additionalProperties: new Dictionary<string, object?> { ["queue_reason"] = "engine_switch" });
                QueueStartAfterEngineSwitch();
                return;
            }

            if (IsSessionBusyFinalizing())
            {
                activationTrace?.Complete(
                    "queued",
                    "activation_queued",
                    "[HotkeyController] Recording activation queued while previous session finalizes.",
                    severity: LogSeverity.Info,
                    additionalProperties: new Dictionary<string, object?> { ["queue_reason"] = "finalizing" });
                QueueStartAfterFinalization();
                return;
            }

            if (!CanStartCurrentEngine(out var blockedReason))
            {
                if (IsTemporarilyUnavailableEngineState(blockedReason.EngineState))
                {
                    activationTrace?.Complete(
                        "queued",
                        "activation_queued",
                        "[HotkeyController] Recording activation queued while engine is preparing.",
                        severity: LogSeverity.Info,
                        additionalProperties: new Dictionary<string, object?>
                        {
                            ["queue_reason"] = "engine_preparing",
                            ["engine_state"] = blockedReason.EngineState.ToString()
                        });
                    QueueStartAfterEnginePreparation(blockedReason.EngineState);
                    return;
                }

                activationTrace?.Complete(
                    "blocked",
                    "activation_blocked",
                    "[HotkeyController] Recording activation blocked because the engine is not startable.",
                    severity: LogSeverity.Warning,
                    additionalProperties: new Dictionary<string, object?> { ["engine_state"] = blockedReason.EngineState.ToString() });
                RejectStartForUnavailableEngine(blockedReason.EngineState);
                return;
            }

            // The recording state and new version are set before StartRecording, so a stop or
            // Escape that arrives during the background start sees _isRecording as true and
            // supersedes it.
            _isRecording = true;
            _lastStartTs = DateTimeOffset.UtcNow;
            var flowVersion = ++_flowVersion;
            // A queued retry has no trace from a key press, so a fresh one is started here to
            // still time the activation.
            StartRecording(flowVersion, activationTrace ?? ActivationTrace.Start());
        }

        /// <summary>
        /// Carries the engine state that CanStartCurrentEngine refused, so callers can choose
        /// between queueing and rejecting.
        /// </summary>
        private readonly record struct EngineStartBlockReason(AsrEngineState EngineState);

        /// <summary>
        /// "Starting" is set on the calling UI thread at once. The session start, cue and muting
        /// run on the thread pool. After each slow step the flow is checked again; if it was
        /// superseded, the task stops and schedules a validation 100 ms later that resets stale
        /// Status text.
        /// </summary>
        private void StartRecording(int flowVersion, ActivationTrace activationTrace)
        {
            DebugLog.Log("[HotkeyController] StartRecording called");
            activationTrace.Record("activation_accepted");
            ClearPendingRecovery();
            activationTrace.Record("visible_listening_state_requested");
            _viewModel.Status = "Starting";
            activationTrace.Record("visible_listening_state_updated");
            _ = Task.Run(() =>
            {
                try
                {
                    if (!IsCurrentRecordingFlow(flowVersion))
                    {
                        DebugLog.Log("[HotkeyController] StartRecording abandoned because the flow was cancelled before session start.");
                        activationTrace.Complete(
                            "cancelled",
                            "activation_flow_cancelled",
                            "[HotkeyController] Recording activation cancelled before session start.");
                        ScheduleStateValidation("start_abandoned_before_session_start", TimeSpan.FromMilliseconds(100));
                        return;
                    }

                    activationTrace.Record("dictation_session_start_requested");
                    // Can throw AudioCaptureStartException (handled below by its Kind) or an
                    // InvalidOperationException that IsBusyStartException may treat as a busy
                    // engine.
                    _session.Start();
                    activationTrace.Record("dictation_session_active");
                    activationTrace.Record("activation_cue_requested");
                    // The cue plays synchronously on this thread, so the "completed" milestone
                    // marks the moment PlaySound returned.
                    activationTrace.Record("activation_cue_playback_started");
                    PlaySound(_soundPlayer.PlayStart, "start");
                    activationTrace.Record("activation_cue_playback_completed");

                    if (!IsCurrentRecordingFlow(flowVersion))
                    {
                        DebugLog.Log("[HotkeyController] StartRecording abandoned because the flow was cancelled after session start.");
                        activationTrace.Complete(
                            "cancelled",
                            "activation_flow_cancelled",
                            "[HotkeyController] Recording activation cancelled after session start.");
                        ScheduleStateValidation("start_abandoned_after_session_start", TimeSpan.FromMilliseconds(100));
                        return;
                    }

                    activationTrace.Record("background_render_muting_started");
                    // Muting happens only after the session started and the flow is still current.
                    // If the next check fails, audio is restored straight away so muting is not
                    // left on.
                    BeginBackgroundAudioMute();
                    activationTrace.Record("background_render_muting_completed");
                    if (!IsCurrentRecordingFlow(flowVersion))
                    {
                        RestoreBackgroundAudio();
                        DebugLog.Log("[HotkeyController] StartRecording abandoned after audio protection because the flow was cancelled.");
                        activationTrace.Complete(
                            "cancelled",
                            "activation_flow_cancelled",
                            "[HotkeyController] Recording activation cancelled after audio protection.");
                        ScheduleStateValidation("start_abandoned_after_audio_protection", TimeSpan.FromMilliseconds(100));
                        return;
                    }

                    DispatchToUiIfCurrent(flowVersion, () =>
                    {
                        _viewModel.Status = "Listening";
                    });
                    activationTrace.Record("activation_flow_completed");
                    activationTrace.Complete("success", "activation_flow_completed", "[HotkeyController] Recording activation flow completed.");

                    // Covers a stop or cancel that arrived between the last check and here: audio
                    // is restored and a cancel is forced under a fresh version, with the
                    // cancellation flow marked active.
                    if (!IsCurrentRecordingFlow(flowVersion))
                    {
                        DebugLog.Log("[HotkeyController] Flow was cancelled immediately after session start; cancelling started session.");
                        RestoreBackgroundAudio();
                        _ = CancelRecordingAsync(GetNextFlowVersionForForcedCancel());
                    }
                }
                catch (AudioCaptureStartException audioCaptureStartException)
                {
                    DebugLog.Log($"[HotkeyController] Audio capture start failed: kind={audioCaptureStartException.Kind}; message={audioCaptureStartException.Message}");
                    activationTrace.Complete(
                        "audio_capture_failed",
                        "activation_flow_failed",
                        $"[HotkeyController] Recording activation failed during audio capture startup: {audioCaptureStartException.Kind}.",
                        LogSeverity.Error,
                        "AUDIO-CAPTURE-001",
                        new Dictionary<string, object?> { ["audio_capture_error_kind"] = audioCaptureStartException.Kind.ToString() });
                    RestoreBackgroundAudio();
                    // The recording flag is cleared only if no newer flow replaced this one.
                    lock (_stateLock)
                    {
                        if (_flowVersion == flowVersion)
                        {
                            _isRecording = false;
                        }
                    }
                    DispatchToUiIfCurrent(flowVersion, () =>
                    {
                        // Each capture error kind gets its own status; any kind not listed shows
                        // "Microphone unavailable".
                        _viewModel.Status = audioCaptureStartException.Kind switch
                        {
                            AudioCaptureErrorKind.PermissionDenied => "Microphone permission blocked",
                            AudioCaptureErrorKind.NoDevice => "No microphone available",
                            AudioCaptureErrorKind.DeviceUnavailable => "Microphone disconnected",
                            AudioCaptureErrorKind.PrivateModeUnavailable => "Private recording unavailable",
                            AudioCaptureErrorKind.AudioServiceUnavailable => "Windows audio unavailable",
                            AudioCaptureErrorKind.Timeout => "Microphone timed out",
                            AudioCaptureErrorKind.NoSignal => "No microphone input",
                            _ => "Microphone unavailable"
                        };
                    });
                    ScheduleStateValidation("start_audio_capture_failed", TimeSpan.FromMilliseconds(250));
                }
                catch (Exception ex)
                {
                    DebugLog.LogDiagnostic(
                        "dictation_session_start_failed",
                        $"[HotkeyController] Session start failed: {ex.GetType().Name}: {ex.Message}",
                        LogSeverity.Error,
                        LogCategory.System,
                        "HotkeyController",
                        "failure",
                        "TRIGGER-SESSION-001",
                        properties: new Dictionary<string, object?>
                        {
                            ["operation"] = "session-start",
                            ["failureCategory"] = "SessionStartFailed",
                            ["userImpact"] = "dictation-start-blocked",
                            ["recoverable"] = true
                        });
                    activationTrace.Complete(
                        "failure",
                        "activation_flow_failed",
                        $"[HotkeyController] Recording activation failed: {ex.GetType().Name}: {ex.Message}",
                        LogSeverity.Error);
                    RestoreBackgroundAudio();
                    var startFailed = false;
                    lock (_stateLock)
                    {
                        if (_flowVersion != flowVersion)
                        {
                            // If a newer flow already took over, this task leaves without touching
                            // the queue or the Status.
                            return;
                        }

                        _isRecording = false;
                        // A busy-state exception turns the failed start into a queued one, retried
                        // after the running stop completes or through
                        // TryStartQueuedRecordingIfReady; any other error drops the queue and
                        // shows "Error starting".
                        if (IsBusyStartException(ex))
                        {
                            QueueStartAfterFinalization();
                        }
                        else
                        {
                            _hasQueuedStart = false;
                            startFailed = true;
                        }
                    }

                    if (startFailed)
                    {
                        DispatchToUiIfCurrent(flowVersion, () =>
                        {
                            _viewModel.Status = "Error starting";
                        });
                        ScheduleStateValidation("start_failed", TimeSpan.FromMilliseconds(250));
                    }
                }
            });
        }

        /// <summary>
        /// The stop cue and audio restore happen before waiting for the session. In toggle mode the
        /// stop first waits up to 750 ms for the activation key to come up. After a successful
        /// stop, a queued start runs on the UI thread instead of showing "Idle".
        /// </summary>
        private async Task StopRecordingAsync(int flowVersion)
        {
            DebugLog.Log("[HotkeyController] StopRecording called");
            AcknowledgeRecordingEnd();

            DispatchToUiIfCurrent(flowVersion, () =>
            {
                _viewModel.Status = "Processing...";
            });

            if (_settings.ActivationMode == DictationActivationMode.Toggle)
            {
                await WaitForActivationHotkeyReleaseAsync(flowVersion).ConfigureAwait(false);
            }

            var stopwatch = Stopwatch.StartNew();
            // Task.Run keeps any synchronous part of StopAsync off the caller's thread. Awaiting
            // stopTask afterwards passes its exception to the catch below.
            var stopTask = Task.Run(() => _session.StopAsync());

            try
            {
                // Each pass waits up to five seconds. Example: a 12-second stop logs warnings at
                // about 5 s and 10 s, then completes.
                while (await Task.WhenAny(stopTask, Task.Delay(StopWatchdogInterval)) != stopTask)
                {
                    DebugLog.Log($"[HotkeyController] StopRecording still running after {stopwatch.Elapsed.TotalSeconds:0.0}s", LogSeverity.Warning, LogCategory.Engine);
                }

                await stopTask;
                DebugLog.Log($"[HotkeyController] StopRecording completed in {stopwatch.Elapsed.TotalMilliseconds:0.0} ms");

                var startQueued = false;
                lock (_stateLock)
                {
                    if (IsCurrentFlowLocked(flowVersion))
                    {
                        _isRecording = false;
                    }
                    // The queued flag is read and cleared in the same locked step, so only one
                    // path can start the queued recording. The later start still runs only if this
                    // flow is current.
                    startQueued = _hasQueuedStart;
                    _hasQueuedStart = false;
                }

                if (startQueued)
                {
                    DispatchToUiIfCurrent(flowVersion, () =>
                    {
                        lock (_stateLock)
                        {
                            TryStartRecordingOrQueue();
                        }
                    });
                    return;
                }

                DispatchToUiIfCurrent(flowVersion, () =>
                {
                    _viewModel.Status = "Idle";
                });
            }
            catch (Exception ex)
            {
                DebugLog.Log($"[HotkeyController] Session stop failed: {ex.Message}");
                lock (_stateLock)
                {
                    if (IsCurrentFlowLocked(flowVersion))
                    {
                        _isRecording = false;
                        _hasQueuedStart = false;
                    }
                }
                DispatchToUiIfCurrent(flowVersion, () =>
                {
                    _viewModel.Status = "Error processing";
                });
            }
        }

        /// <summary>
        /// Drops any queued start and shows "Cancelled" before the session call. What follows
        /// depends on whether a cancellation flow is active: the push-to-talk tap path ends in
        /// "Idle", while Escape and forced cancels offer undo when the session kept a recoverable
        /// transcript.
        /// </summary>
        private async Task CancelRecordingAsync(int flowVersion)
        {
            DebugLog.Log("[HotkeyController] CancelRecording called");
            AcknowledgeRecordingEnd();
            lock (_stateLock)
            {
                _hasQueuedStart = false;
            }
            DispatchToUiIfCurrent(flowVersion, () =>
            {
                _viewModel.Status = "Cancelled";
            });

            var stopwatch = Stopwatch.StartNew();
            var cancelTask = Task.Run(() => _session.CancelAsync());

            try
            {
                while (await Task.WhenAny(cancelTask, Task.Delay(StopWatchdogInterval)) != cancelTask)
                {
                    DebugLog.Log($"[HotkeyController] CancelRecording still running after {stopwatch.Elapsed.TotalSeconds:0.0}s", LogSeverity.Warning, LogCategory.Engine);
                }

                await cancelTask;
                DebugLog.Log($"[HotkeyController] CancelRecording completed in {stopwatch.Elapsed.TotalMilliseconds:0.0} ms");

                lock (_stateLock)
                {
                    if (IsCurrentFlowLocked(flowVersion))
                    {
                        _isRecording = false;
                    }
                }

                // The version and the cancellation flag are read under two separate locks. Either
                // one failing means no undo is offered, and "Idle" is shown only if the flow is
                // still current.
                if (!IsCurrentFlow(flowVersion) || !IsCancellationFlowActive())
                {
                    DispatchToUiIfCurrent(flowVersion, () =>
                    {
                        if (_viewModel.Status != "Idle")
                        {
                            _viewModel.Status = "Idle";
                        }
                    });
                    return;
                }

                if (_session.HasRecoverableCancellation)
                {
                    DispatchToUiIfCurrent(flowVersion, () =>
                    {
                        _viewModel.Status = "Cancelled - Undo available";
                    });
                    // The countdown discards the transcript once the recovery window passes unless
                    // RecoverCancelledAsync or a new press gets there first.
                    StartRecoveryExpiryCountdown(flowVersion);
                }
                else
                {
                    // With nothing to recover, the flow ends now and the UI is reset, with a
                    // validation 250 ms later as a backstop.
                    SetCancellationFlowActive(false);
                    RequestUiRecovery(flowVersion, "cancel_completed_without_recoverable_transcript");
                    ScheduleStateValidation("cancel_completed_without_recoverable_transcript", TimeSpan.FromMilliseconds(250));
                }
            }
            catch (Exception ex)
            {
                DebugLog.Log($"[HotkeyController] Session cancel failed: {ex.Message}");
                lock (_stateLock)
                {
                    if (IsCurrentFlowLocked(flowVersion))
                    {
                        _isRecording = false;
                        _isCancellationFlowActive = false;
                    }
                }
                DispatchToUiIfCurrent(flowVersion, () =>
                {
                    _viewModel.Status = "Error cancelling";
                });
                ScheduleStateValidation("cancel_failed", TimeSpan.FromMilliseconds(250));
            }
        }

        /// <summary>
        /// Audio is restored first; the stop cue plays on a pool thread so it does not delay the
        /// stop or cancel.
        /// </summary>
        private void AcknowledgeRecordingEnd()
        {
            RestoreBackgroundAudio();
            PlaySoundInBackground(_soundPlayer.PlayStop, "stop");
        }

        /// <summary>
        /// Public undo for a cancelled recording. It cancels the pending expiry countdown and ends
        /// the cancellation flow before asking the session to recover. Its Status updates are not
        /// gated on the flow version: true ends in "Idle", false in "Cancelled".
        /// </summary>
        public async Task<bool> RecoverCancelledAsync()
        {
            ClearPendingRecovery();
            SetCancellationFlowActive(false);
            DispatchToUi(() =>
            {
                _viewModel.Status = "Processing...";
            });

            try
            {
                var recovered = await Task.Run(() => _session.RecoverLastCancelledAsync());
                DispatchToUi(() =>
                {
                    _viewModel.Status = recovered ? "Idle" : "Cancelled";
                });
                return recovered;
            }
            catch (Exception ex)
            {
                DebugLog.Log($"[HotkeyController] Recover cancelled transcript failed: {ex.Message}");
                DispatchToUi(() =>
                {
                    _viewModel.Status = "Error recovering";
                });
                return false;
            }
        }

        /// <summary>
        /// Replaces any earlier countdown. After the recovery window (five seconds by default), and
        /// only if the flow is unchanged, it discards the transcript, ends the cancellation flow,
        /// changes Status to "Idle" only if it still shows the undo message, and requests UI
        /// recovery.
        /// </summary>
        private void StartRecoveryExpiryCountdown(int flowVersion)
        {
            ClearPendingRecovery();
            var cts = new CancellationTokenSource();
            _pendingRecoveryCancellation = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    // ClearPendingRecovery cancels this token, and the OperationCanceledException
                    // below ends the task without any effect.
                    await Task.Delay(_recoveryWindow, cts.Token);
                    if (!IsCurrentFlow(flowVersion))
                    {
                        return;
                    }

                    _session.DiscardRecoverableCancellation();
                    SetCancellationFlowActive(false);
                    DispatchToUiIfCurrent(flowVersion, () =>
                    {
                        if (_viewModel.Status == "Cancelled - Undo available")
                        {
                            _viewModel.Status = "Idle";
                        }
                    });
                    RequestUiRecovery(flowVersion, "recoverable_cancel_expired");
                }
                catch (OperationCanceledException)
                {
                }
            }, cts.Token);
        }

        /// <summary>
        /// The field is detached before cancelling and disposing, so a second call returns at once.
        /// It takes no lock itself; callers use it both with and without _stateLock held.
        /// </summary>
        private void ClearPendingRecovery()
        {
            var cancellation = _pendingRecoveryCancellation;
            if (cancellation == null)
            {
                return;
            }

            _pendingRecoveryCancellation = null;
            cancellation.Cancel();
            cancellation.Dispose();
        }

        /// <summary>
        /// Processing and Finalizing mean the previous recording is still being turned into text,
        /// so a new start has to wait.
        /// </summary>
        private bool IsSessionBusyFinalizing()
        {
            var state = _session.EngineState;
            return state == AsrEngineState.Processing ||
                state == AsrEngineState.Finalizing;
        }

        /// <summary>
        /// Only Ready can start. Every other state is passed back so the caller can tell temporary
        /// states from permanent ones.
        /// </summary>
        private bool CanStartCurrentEngine(out EngineStartBlockReason blockedReason)
        {
            var engineState = _session.EngineState;
            if (engineState == AsrEngineState.Ready)
            {
                blockedReason = default;
                return true;
            }
            blockedReason = new EngineStartBlockReason(engineState);
            return false;
        }

        /// <summary>
        /// All three queue helpers set the flag, clear _isRecording and post a status. They are
        /// called with _stateLock held, and DispatchToUi may block on the UI thread while it is
        /// held.
        /// </summary>
        private void QueueStartAfterFinalization()
        {
            _hasQueuedStart = true;
            _isRecording = false;
            DebugLog.Log("[HotkeyController] Queued dictation start while previous recording is finalizing.");
            DispatchToUi(() =>
            {
                _viewModel.Status = "Processing previous recording...";
            });
        }

        private void QueueStartAfterEngineSwitch()
        {
            _hasQueuedStart = true;
            _isRecording = false;
            DebugLog.Log("[HotkeyController] Queued dictation start while acceleration backend is switching.");
            DispatchToUi(() =>
            {
                _viewModel.Status = "Switching acceleration...";
            });
        }

        private void QueueStartAfterEnginePreparation(AsrEngineState engineState)
        {
            _hasQueuedStart = true;
            _isRecording = false;
            DebugLog.LogDiagnostic(
                "dictation_start_queued_engine_preparing",
                $"[HotkeyController] Queued dictation start while engine state is {engineState}.",
                LogSeverity.Info,
                LogCategory.Engine,
                "HotkeyController",
                "queued",
                properties: new Dictionary<string, object?>
                {
                    ["operation"] = "session-start",
                    ["engineState"] = engineState.ToString(),
                    ["queueReason"] = "engine-preparing"
                });
            DispatchToUi(() =>
            {
                _viewModel.Status = "Preparing dictation...";
            });
        }

        /// <summary>
        /// Used when a queued start is retried. An initializing engine keeps it queued; a permanent
        /// state drops it and shows why.
        /// </summary>
        private void HandleQueuedStartBlockedByEngineState(EngineStartBlockReason blockedReason)
        {
            if (IsTemporarilyUnavailableEngineState(blockedReason.EngineState))
            {
                QueueStartAfterEnginePreparation(blockedReason.EngineState);
                return;
            }

            _hasQueuedStart = false;
            RejectStartForUnavailableEngine(blockedReason.EngineState);
        }

        private void RejectStartForUnavailableEngine(AsrEngineState engineState)
        {
            // Marked recoverable in the log for every state except Disposed.
            _isRecording = false;
            DebugLog.LogDiagnostic(
                "dictation_start_blocked_engine_unavailable",
                $"[HotkeyController] Dictation start blocked because engine state is {engineState}.",
                LogSeverity.Warning,
                LogCategory.System,
                "HotkeyController",
                "blocked",
                properties: new Dictionary<string, object?>
                {
                    ["operation"] = "session-start",
                    ["failureCategory"] = "EngineNotReady",
                    ["userImpact"] = "dictation-start-blocked",
                    ["recoverable"] = engineState != AsrEngineState.Disposed,
                    ["engineState"] = engineState.ToString()
                });
            DispatchToUi(() =>
            {
                // Any state not named here, such as an uninitialized engine reached by another
                // path, shows "Preparing dictation...".
                _viewModel.Status = engineState switch
                {
                    AsrEngineState.Error => "Engine needs recovery",
                    AsrEngineState.Disposed => "Engine unavailable",
                    AsrEngineState.SessionActive => "Dictation already active",
                    _ => "Preparing dictation..."
                };
            });
        }

        private static bool IsTemporarilyUnavailableEngineState(AsrEngineState engineState)
        {
            return engineState is AsrEngineState.Uninitialized or AsrEngineState.Initializing;
        }

        /// <summary>
        /// A predicate that throws is logged and treated as not suspended, so starts go ahead
        /// instead of being queued with no end.
        /// </summary>
        private bool IsStartSuspended()
        {
            try
            {
                return _isStartSuspended();
            }
            catch (Exception ex)
            {
                DebugLog.Log($"[HotkeyController] Start suspension check failed: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning, LogCategory.Engine);
                return false;
            }
        }

        /// <summary>
        /// Busy detection depends on the message text: an InvalidOperationException containing
        /// "Current state:" followed by Finalizing, Processing, Initializing or Uninitialized, in
        /// any case. Every other exception counts as a real start failure.
        /// </summary>
        private static bool IsBusyStartException(Exception ex)
        {
            return ex is InvalidOperationException &&
                (ex.Message.Contains("Current state: Finalizing", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("Current state: Processing", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("Current state: Initializing", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("Current state: Uninitialized", StringComparison.OrdinalIgnoreCase));
        }

        private bool IsCancellationFlowActive()
        {
            lock (_stateLock)
            {
                return _isCancellationFlowActive;
            }
        }

        private void SetCancellationFlowActive(bool isActive)
        {
            lock (_stateLock)
            {
                _isCancellationFlowActive = isActive;
            }
        }

        /// <summary>
        /// Stricter than IsCurrentFlow: the version must match, recording must still be on, and no
        /// cancellation may be in progress.
        /// </summary>
        private bool IsCurrentRecordingFlow(int flowVersion)
        {
            lock (_stateLock)
            {
                return _flowVersion == flowVersion && _isRecording && !_isCancellationFlowActive;
            }
        }

        /// <summary>
        /// A new source on every press. RunContinuationsAsynchronously stops TrySetResult, called
        /// while _stateLock is held, from running the awaiting stop inline on the releasing thread.
        /// </summary>
        private void MarkActivationHotkeyPressed()
        {
            _isActivationHotkeyDown = true;
            _activationHotkeyReleased = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private void MarkActivationHotkeyReleased()
        {
            _isActivationHotkeyDown = false;
            // TrySetResult tolerates a release whose source was already completed, and the field
            // is then cleared, so repeated releases have no effect.
            _activationHotkeyReleased?.TrySetResult();
            _activationHotkeyReleased = null;
        }

        /// <summary>
        /// Returns at once if the key is already up, the flow was superseded or no source exists.
        /// Otherwise it waits for the release or for 750 ms, whichever comes first, and logs when
        /// the timeout wins.
        /// </summary>
        private async Task WaitForActivationHotkeyReleaseAsync(int flowVersion)
        {
            Task? releaseTask;
            lock (_stateLock)
            {
                if (!_isActivationHotkeyDown || !IsCurrentFlowLocked(flowVersion))
                {
                    return;
                }

                releaseTask = _activationHotkeyReleased?.Task;
            }

            if (releaseTask == null)
            {
                return;
            }

            var completed = await Task.WhenAny(releaseTask, Task.Delay(ActivationReleaseWaitTimeout)).ConfigureAwait(false);
            if (completed != releaseTask)
            {
                DebugLog.Log("[HotkeyController] Proceeding with stop before activation hotkey release was observed.", LogSeverity.Warning, LogCategory.Engine);
            }
        }

        private bool IsCurrentFlow(int flowVersion)
        {
            lock (_stateLock)
            {
                return IsCurrentFlowLocked(flowVersion);
            }
        }

        /// <summary>
        /// Caller must hold _stateLock.
        /// </summary>
        private bool IsCurrentFlowLocked(int flowVersion)
        {
            return _flowVersion == flowVersion;
        }

        /// <summary>
        /// Used when a start is found superseded after it finished. Marking the cancellation flow
        /// active makes CancelRecordingAsync treat it like an Escape cancel, offering undo if a
        /// transcript was kept.
        /// </summary>
        private int GetNextFlowVersionForForcedCancel()
        {
            lock (_stateLock)
            {
                _isRecording = false;
                _isCancellationFlowActive = true;
                return ++_flowVersion;
            }
        }

        /// <summary>
        /// The version is checked when the action runs on the UI thread, not when it is scheduled,
        /// so a transition in between still drops the update.
        /// </summary>
        private void DispatchToUiIfCurrent(int flowVersion, Action action)
        {
            DispatchToUi(() =>
            {
                if (IsCurrentFlow(flowVersion))
                {
                    action();
                }
            });
        }

        /// <summary>
        /// Fire-and-forget. Exceptions from the delayed check are logged as warnings and go no
        /// further.
        /// </summary>
        private void ScheduleStateValidation(string reason, TimeSpan delay)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay);
                    ValidateStateAndRecoverUi(reason);
                }
                catch (Exception ex)
                {
                    DebugLog.Log($"[HotkeyController] UI state validation failed: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning, LogCategory.Engine);
                }
            });
        }

        /// <summary>
        /// Flags are copied under the lock, and the session is queried outside it. If anything is
        /// still active, the UI is trusted. Otherwise a transient status such as "Listening" is
        /// reset through RequestUiRecovery; error and undo texts such as "Error starting" are left
        /// as they are.
        /// </summary>
        private void ValidateStateAndRecoverUi(string reason)
        {
            bool isRecording;
            bool isCancellationFlowActive;
            bool hasQueuedStart;
            int flowVersion;
            lock (_stateLock)
            {
                isRecording = _isRecording;
                isCancellationFlowActive = _isCancellationFlowActive;
                hasQueuedStart = _hasQueuedStart;
                flowVersion = _flowVersion;
            }

            var sessionActive = _session.IsActive || isRecording || isCancellationFlowActive || hasQueuedStart || _session.HasRecoverableCancellation;
            if (sessionActive)
            {
                return;
            }

            var status = _viewModel.Status;
            if (!IsPotentiallyStaleActiveStatus(status))
            {
                return;
            }

            DebugLog.LogDiagnostic(
                "ui_state_recovery_requested",
                $"[HotkeyController] UI state recovery requested after validation. reason={reason}; status={status}",
                LogSeverity.Warning,
                result: "recovered");
            // Uses the version copied in the snapshot, so a flow that starts before the dispatcher
            // runs cancels this recovery.
            RequestUiRecovery(flowVersion, reason);
        }

        /// <summary>
        /// On the UI thread it checks that the captured version is still current, then sets "Idle"
        /// and raises UiRecoveryRequested.
        /// </summary>
        private void RequestUiRecovery(int flowVersion, string reason)
        {
            DispatchToUi(() =>
            {
                if (!IsCurrentFlow(flowVersion))
                {
                    return;
                }

                _viewModel.Status = "Idle";
                UiRecoveryRequested?.Invoke(this, new RecordingUiRecoveryRequestedEventArgs(reason));
            });
        }

        /// <summary>
        /// Exact, case-sensitive match, so these strings must stay in step with the status texts
        /// set elsewhere.
        /// </summary>
        private static bool IsPotentiallyStaleActiveStatus(string status)
        {
            return status is "Listening" or "Cancelled" or "Processing..." or "Processing previous recording..." or "Switching acceleration..." or "Starting" or "Ready";
        }

        /// <summary>
        /// Runs inline when there is no WPF application or the caller is already on the UI thread.
        /// Otherwise Invoke blocks the caller until the action finishes on the UI thread, including
        /// callers that hold _stateLock.
        /// </summary>
        private static void DispatchToUi(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }

        /// <summary>
        /// The setting is read at each start, so changing it applies from the next recording.
        /// Restore is always called, whatever the setting.
        /// </summary>
        private void BeginBackgroundAudioMute()
        {
            if (!_settings.MuteBackgroundAudioWhileSpeaking)
            {
                return;
            }

            _systemAudioMuteService.BeginMute();
        }

        private void RestoreBackgroundAudio()
        {
            _systemAudioMuteService.Restore();
        }

        /// <summary>
        /// Times the warm-up and logs the duration on success and on failure; exceptions are
        /// logged, not rethrown.
        /// </summary>
        private void WarmUpSoundPlayer()
        {
            var warmupStopwatch = Stopwatch.StartNew();
            try
            {
                _soundPlayer.WarmUp();
                warmupStopwatch.Stop();
                DebugLog.LogDiagnostic(
                    "activation_cue_warmup_completed",
                    "[HotkeyController] Activation cue audio route warmup completed.",
                    properties: new Dictionary<string, object?>
                    {
                        ["duration_ms"] = warmupStopwatch.Elapsed.TotalMilliseconds
                    });
            }
            catch (Exception ex)
            {
                warmupStopwatch.Stop();
                DebugLog.LogDiagnostic(
                    "activation_cue_warmup_failed",
                    $"[HotkeyController] Activation cue audio route warmup failed: {ex.GetType().Name}: {ex.Message}",
                    LogSeverity.Warning,
                    LogCategory.Audio,
                    result: "failure",
                    properties: new Dictionary<string, object?>
                    {
                        ["duration_ms"] = warmupStopwatch.Elapsed.TotalMilliseconds
                    });
            }
        }

        private void SubscribeSessionErrors(IDictationSession session)
        {
            session.ErrorOccurred += OnSessionErrorOccurred;
        }

        private void UnsubscribeSessionErrors(IDictationSession session)
        {
            session.ErrorOccurred -= OnSessionErrorOccurred;
        }

        private void OnSessionErrorOccurred(object? sender, DictationErrorEventArgs e)
        {
        }

        /// <summary>
        /// Runs the cue on a pool thread; PlaySound logs any exception, so a failing cue never
        /// reaches the caller.
        /// </summary>
        private static void PlaySoundInBackground(Action playSound, string soundName)
        {
            _ = Task.Run(() => PlaySound(playSound, soundName));
        }

        private static void PlaySound(Action playSound, string soundName)
        {
            try
            {
                playSound();
            }
            catch (Exception ex)
            {
                DebugLog.Log($"[HotkeyController] Failed to play {soundName} cue: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning, LogCategory.Audio);
            }
        }

        /// <summary>
        /// Timing record for one activation. The id is a GUID in "N" format and is attached to
        /// every log as activation_id. Each milestone keeps the first time it was reached, and
        /// Complete logs only once.
        /// </summary>
        private sealed class ActivationTrace
        {
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private readonly object _lock = new();
            private readonly Dictionary<string, double> _milestones = new();
            private bool _completed;

            private ActivationTrace(string activationId)
            {
                ActivationId = activationId;
                CorrelationIds = new Dictionary<string, string> { ["activation_id"] = activationId };
            }

            public string ActivationId { get; }
            public IReadOnlyDictionary<string, string> CorrelationIds { get; }

            public static ActivationTrace Start() => new(Guid.NewGuid().ToString("N"));

            /// <summary>
            /// A repeated milestone keeps its first elapsed time but is logged again with that same
            /// time.
            /// </summary>
            public void Record(string milestone)
            {
                double elapsedMs;
                lock (_lock)
                {
                    if (!_milestones.TryGetValue(milestone, out elapsedMs))
                    {
                        elapsedMs = _stopwatch.Elapsed.TotalMilliseconds;
                        _milestones[milestone] = elapsedMs;
                    }
                }

                DebugLog.LogDiagnostic(
                    "activation_lifecycle_milestone",
                    $"[HotkeyController] Activation milestone reached: {milestone}.",
                    LogSeverity.Verbose,
                    correlationIds: CorrelationIds,
                    properties: new Dictionary<string, object?>
                    {
                        ["milestone"] = milestone,
                        ["elapsed_ms"] = elapsedMs
                    });
            }

            /// <summary>
            /// Milestones are copied under the lock. Derived fields are null when a milestone was
            /// never reached. Example: dictation_session_active at 820 ms is over the 750 ms
            /// budget, so slow_activation_critical_window is true. Every raw milestone is also
            /// added as milestone_&lt;name&gt;_ms.
            /// </summary>
            public Dictionary<string, object?> CreateSnapshotProperties()
            {
                Dictionary<string, double> snapshot;
                lock (_lock)
                {
                    snapshot = new Dictionary<string, double>(_milestones);
                }

                var properties = new Dictionary<string, object?>
                {
                    ["activation_id"] = ActivationId,
                    ["elapsed_ms"] = _stopwatch.Elapsed.TotalMilliseconds,
                    ["hotkey_to_visible_ms"] = Get(snapshot, "visible_listening_state_updated"),
                    ["hotkey_to_visible_rendered_ms"] = Get(snapshot, "visible_listening_state_rendered"),
                    ["hotkey_to_cue_start_ms"] = Get(snapshot, "activation_cue_playback_started"),
                    ["hotkey_to_cue_completed_ms"] = Get(snapshot, "activation_cue_playback_completed"),
                    ["hotkey_to_session_start_requested_ms"] = Get(snapshot, "dictation_session_start_requested"),
                    ["hotkey_to_dictation_active_ms"] = Get(snapshot, "dictation_session_active"),
                    ["visible_feedback_budget_ms"] = VisibleFeedbackBudget.TotalMilliseconds,
                    ["cue_start_budget_ms"] = CueStartBudget.TotalMilliseconds,
                    ["activation_critical_window_budget_ms"] = ActivationCriticalWindowBudget.TotalMilliseconds,
                    ["slow_visible_feedback"] = Exceeds(Get(snapshot, "visible_listening_state_updated"), VisibleFeedbackBudget),
                    ["slow_cue_start"] = Exceeds(Get(snapshot, "activation_cue_playback_started"), CueStartBudget),
                    ["slow_activation_critical_window"] = Exceeds(Get(snapshot, "dictation_session_active"), ActivationCriticalWindowBudget)
                };

                foreach (var pair in snapshot)
                {
                    properties[$"milestone_{pair.Key}_ms"] = pair.Value;
                }

                return properties;
            }

            /// <summary>
            /// The first call wins, and later calls return at once, so a cancel after a success is
            /// never logged twice. Extra properties override computed ones with the same key.
            /// </summary>
            public void Complete(
                string result,
                string eventName,
                string message,
                LogSeverity severity = LogSeverity.Info,
                string? errorCode = null,
                IReadOnlyDictionary<string, object?>? additionalProperties = null)
            {
                lock (_lock)
                {
                    if (_completed)
                    {
                        return;
                    }

                    _completed = true;
                }

                var properties = CreateSnapshotProperties();
                properties["result"] = result;
                if (additionalProperties != null)
                {
                    foreach (var pair in additionalProperties)
                    {
                        properties[pair.Key] = pair.Value;
                    }
                }

                var effectiveSeverity = severity;
                // Only Info is raised. Example: a successful activation whose cue started at 250
                // ms (over the 200 ms budget) is logged as Warning; Error and Warning stay as
                // given.
                if (severity == LogSeverity.Info && (
                    properties.TryGetValue("slow_visible_feedback", out var slowVisible) && slowVisible is true ||
                    properties.TryGetValue("slow_cue_start", out var slowCue) && slowCue is true ||
                    properties.TryGetValue("slow_activation_critical_window", out var slowActivation) && slowActivation is true))
                {
                    effectiveSeverity = LogSeverity.Warning;
                }

                DebugLog.LogDiagnostic(
                    eventName,
                    message,
                    effectiveSeverity,
                    result: result,
                    errorCode: errorCode,
                    correlationIds: CorrelationIds,
                    properties: properties);
            }

            /// <summary>
            /// Returns null rather than zero, so a missing milestone shows as absent in the log.
            /// </summary>
            private static double? Get(IReadOnlyDictionary<string, double> milestones, string milestone)
            {
                return milestones.TryGetValue(milestone, out var value) ? value : null;
            }

            /// <summary>
            /// A missing milestone never counts as slow.
            /// </summary>
            private static bool Exceeds(double? elapsedMs, TimeSpan budget)
            {
                return elapsedMs is not null && elapsedMs.Value > budget.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Used when no mute service is supplied. Every method does nothing, so mute, restore and
        /// dispose can be called without checking the setting or for null.
        /// </summary>
        private sealed class NoOpSystemAudioMuteService : ISystemAudioMuteService
        {
            public void BeginMute()
            {
            }

            public void Restore()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
