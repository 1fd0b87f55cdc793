using Lorsabex.Core;
using Lorsabex.Core.Platform;

namespace Lorsabex.Tests;

// A test microphone that delivers its audio in 100 ms frames as soon as capture starts.
internal sealed class FrameCapture(short[] audio, Exception? startFailure = null) : IAudioCaptureService
{
    public bool IsCapturing { get; private set; }
    public event EventHandler<PcmFrameEventArgs>? OnPcmFrame;
    public event EventHandler<AudioCaptureErrorEventArgs>? OnError { add { } remove { } }
    public void Start(AudioCaptureStartOptions? options = null)
    {
        IsCapturing = startFailure is null ? true : throw startFailure;
        foreach (var frame in audio.Chunk(1600))
            OnPcmFrame?.Invoke(this, new PcmFrameEventArgs { PcmData = frame });
    }
    public void Stop() => IsCapturing = false;
    public void Dispose() { }
}
