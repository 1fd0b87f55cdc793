namespace Lorsabex.App.Windows.Shaders;

/// <summary>
/// Playback state of a paper shader: stopped, paused or running.
/// </summary>
public enum PaperShaderPlaybackState
{
    Stopped,
    Paused,
    Running
}
