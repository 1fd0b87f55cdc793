namespace Lorsabex.Core.Platform;

/// <summary>
/// Reference-counted system-audio mute policy.
/// </summary>
public interface ISystemAudioMuteService : IDisposable
{
    /// <summary>
    /// Reference-counted per the type summary: every BeginMute needs exactly one matching Restore.
    /// </summary>
    void BeginMute();
    void Restore();
}
