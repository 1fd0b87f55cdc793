/*
 * Mirrors a dictation session's events onto an overlay, showing its progress, transcripts, audio
 * levels and errors. Bind subscribes the handlers. State changes go through a dispatcher, either
 * the injected one or the WPF application dispatcher. Partial-transcript, level, feature and error
 * handlers call the overlay directly on the raising thread. A recoverable cancellation becomes an
 * undo offer carrying the cancelled transcript, the recovery callback and an expiry derived from
 * the undo window.
 */
using System.Windows.Threading;
using Lorsabex.Core;

namespace Lorsabex.App.Windows.Services;

internal static class DictationOverlayBinder
{
    public static void Bind(
        IDictationSession session,
        IOverlayController overlay,
        Func<Task<bool>>? recoverCancelled = null,
        TimeSpan? undoWindow = null,
        Func<DictationErrorEventArgs, Task>? microphoneRecoveryAction = null,
        Action<Action>? uiDispatcher = null)
    {
        var dispatchToUi = uiDispatcher ?? DispatchToUi;
        session.StateChanged += (_, state) => dispatchToUi(() =>
        {
            // Cancelled splits on HasRecoverableCancellation, and any state not listed falls back
            // to Idle.
            OverlayState overlayState = state switch
            {
                DictationState.Starting => OverlayState.Arming,
                DictationState.Listening => OverlayState.Listening,
                DictationState.Transcribing => OverlayState.Transcribing,
                DictationState.Pasting => OverlayState.Pasting,
                DictationState.Inserted => OverlayState.Inserted,
                DictationState.Error => OverlayState.Error,
                DictationState.Cancelled => session.HasRecoverableCancellation
                    ? OverlayState.RecoverableCancelled
                    : OverlayState.Cancelled,
                _ => OverlayState.Idle
            };
            // Audio features are cleared whenever the session is not Listening, so no
            // visualisation lingers into later states.
            if (state != DictationState.Listening)
            {
                overlay.ResetAudioFeatures();
            }
            // Arming opens a fresh session view and the other listed states just show the overlay.
            // Idle and plain Cancelled leave visibility alone but still receive the update below.
            if (overlayState == OverlayState.Arming)
            {
                overlay.ShowNewSession();
            }
            else if (overlayState is OverlayState.Arming or OverlayState.Listening or
                OverlayState.Transcribing or OverlayState.Pasting or OverlayState.Inserted or
                OverlayState.Error or OverlayState.RecoverableCancelled)
            {
                overlay.Show();
            }
            // Undo fields are filled only for RecoverableCancelled, and CanUndo also needs a
            // callback. A 5-second window gives an expiry 5 seconds after this handler runs. With
            // no window there is no expiry.
            overlay.Update(new OverlayUpdate(
                overlayState,
                InterimText: null,
                FinalText: overlayState == OverlayState.RecoverableCancelled
                    ? session.RecoverableCancelledTranscript
                    : null,
                CanUndo: overlayState == OverlayState.RecoverableCancelled &&
                    recoverCancelled is not null,
                UndoAction: overlayState == OverlayState.RecoverableCancelled
                    ? recoverCancelled
                    : null,
                UndoWindowDuration: overlayState == OverlayState.RecoverableCancelled
                    ? undoWindow
                    : null,
                UndoExpiresAt: overlayState == OverlayState.RecoverableCancelled &&
                    undoWindow.HasValue
                        ? DateTimeOffset.UtcNow.Add(undoWindow.Value)
                        : null));
        });

        session.PartialTranscriptReceived += (_, text) =>
        {
            // Partials arriving after the session stops being active are dropped, so they cannot
            // overwrite a later state.
            if (session.IsActive)
            {
                overlay.Update(new OverlayUpdate(OverlayState.Listening, InterimText: text));
            }
        };

        session.AudioLevelChanged += (_, level) => overlay.Update(
            new OverlayUpdate(OverlayState.Listening, null, null, level));

        session.AudioFeaturesChanged += (_, features) =>
            overlay.UpdateAudioFeatures(features);

        session.ErrorOccurred += (_, error) =>
        {
            // The recovery action runs only for error kinds the factory marks actionable, and its
            // task is discarded without awaiting.
            bool actionable = MicrophoneRecoveryContentFactory.IsActionable(error.AudioCaptureErrorKind);
            overlay.Show();
            overlay.ResetAudioFeatures();
            overlay.Update(new OverlayUpdate(OverlayState.Error, null, null, null, null, error.Message));
            if (actionable && microphoneRecoveryAction is not null)
            {
                _ = microphoneRecoveryAction(error);
            }
        };
    }

    private static void DispatchToUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no application dispatcher or when already on its thread.
        // Otherwise the action is queued at Normal priority and the caller does not wait.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        _ = dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
    }
}
