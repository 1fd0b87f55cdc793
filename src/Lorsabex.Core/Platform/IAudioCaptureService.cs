/*
 * Defines an audio capture source that callers start, with optional options, and stop. It delivers
 * 16-bit PCM sample frames and failures to subscribers through its two events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Platform;

public class PcmFrameEventArgs : EventArgs
{
    public required ReadOnlyMemory<short> PcmData { get; init; }
    /// <summary>
    /// Defaults to the UTC moment this args object is created, unless whoever raises the event sets
    /// it.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public TimeSpan? GapSincePrevious { get; init; }
}

public interface IAudioCaptureService : IDisposable
{
    void Start(AudioCaptureStartOptions? options = null);
    void Stop();

    Task<AudioCaptureStopResult> StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Stop();
        return Task.FromResult(AudioCaptureStopResult.NotCaptured);
    }

    bool IsCapturing { get; }

    event EventHandler<PcmFrameEventArgs> OnPcmFrame;
    event EventHandler<AudioCaptureErrorEventArgs> OnError;
}

public class AudioCaptureErrorEventArgs : EventArgs
{
    public required string Message { get; init; }
    public Exception? Exception { get; init; }
    public AudioCaptureErrorKind Kind { get; init; }
    public string? ErrorCode { get; init; }
}
