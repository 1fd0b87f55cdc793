/*
 * Controls a dictation run: Start begins it, and StopAsync, CancelAsync or TerminateCurrentFlow
 * end it. After a cancellation, HasRecoverableCancellation and RecoverableCancelledTranscript
 * expose a transcript that can be restored with RecoverLastCancelledAsync or dropped with
 * DiscardRecoverableCancellation. Events report state changes, partial transcripts, audio levels
 * and features, and errors.
 */
using System;
using System.Threading.Tasks;
using Lorsabex.Core.Asr;

namespace Lorsabex.Core;

public interface IDictationSession
{
    void Start();

    Task StopAsync();

    Task CancelAsync();

    bool HasRecoverableCancellation { get; }

    string? RecoverableCancelledTranscript { get; }

    Task<bool> RecoverLastCancelledAsync();

    void DiscardRecoverableCancellation();

    void TerminateCurrentFlow();

    bool IsActive { get; }

    AsrEngineState EngineState { get; }

    event EventHandler<DictationState>? StateChanged;

    event EventHandler<string>? PartialTranscriptReceived;

    event EventHandler<float>? AudioLevelChanged;

    event EventHandler<DictationAudioFeatures>? AudioFeaturesChanged;

    event EventHandler<DictationErrorEventArgs>? ErrorOccurred;
}
