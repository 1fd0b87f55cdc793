using System;

namespace Lorsabex.Core.Platform;

/// <summary>
/// Immutable result returned when an audio-capture session is asked to stop.
/// The counts represent callbacks delivered before the stop request and,
/// when the recorder reaches a clean boundary, while draining that request.
/// </summary>
/// <param name="WasCapturing">
/// Whether a capture session was actually present.
/// </param>
/// <param name="TimedOut">
/// Whether the bounded stop/drain wait timed out.
/// </param>
/// <param name="CallbackCount">
/// Total callbacks received from device start through the returned result.
/// </param>
/// <param name="CallbacksAfterStopRequest">
/// Callbacks that arrived after the stop request and before the final drain
/// decision.
/// </param>
/// <param name="EngineFrameCount">
/// Frames emitted through the session's frame queue.
/// </param>
/// <param name="FinalPartialFrameSamples">
/// Retained padded samples (including leading context), or
/// <c>0</c> when no partial frame was emitted.
/// </param>
/// <param name="FinalPartialFramePaddingSamples">
/// Leading context respected when padding or truncating the final partial
/// frame to the recorder's minimum read length, or <c>0</c> when no padding
/// was applied.
/// </param>
/// <param name="DrainDuration">
/// Elapsed wall-clock drain time when measured. The not-captured result leaves
/// this unset.
/// </param>
public sealed record AudioCaptureStopResult(
    bool WasCapturing,
    bool TimedOut,
    long CallbackCount,
    long CallbacksAfterStopRequest,
    long EngineFrameCount,
    int FinalPartialFrameSamples,
    int FinalPartialFramePaddingSamples,
    TimeSpan? DrainDuration)
{
    /// <summary>
    /// Singleton for callers that attempt to stop when no capture session
    /// exists. It has no frames, no padding, no timers running, and is
    /// immutable — sharing it is safe.
    /// </summary>
    public static AudioCaptureStopResult NotCaptured { get; } =
        new(WasCapturing: false,
            TimedOut: false,
            CallbackCount: 0L,
            CallbacksAfterStopRequest: 0L,
            EngineFrameCount: 0L,
            FinalPartialFrameSamples: 0,
            FinalPartialFramePaddingSamples: 0,
            DrainDuration: null);
}
