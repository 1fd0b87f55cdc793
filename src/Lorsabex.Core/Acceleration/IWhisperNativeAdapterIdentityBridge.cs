namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Platform-adapter boundary for native Whisper backend diagnostics. Core consumers
/// use this instead of calling the native backend package directly.
/// </summary>
public interface IWhisperNativeAdapterIdentityBridge
{
    /// <summary>
    /// Both out values are nullable, so check them even when the call returns true.
    /// </summary>
    bool TryGetActiveAdapter(
        out WhisperNativeAdapterIdentity? identity,
        out string? detail);
}
