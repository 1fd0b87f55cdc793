namespace Lorsabex.App.Windows.Services.Audio;

/// <summary>A new smoothed voice level, 0..1, from an <see cref="IVoiceActivityMeter"/>.</summary>
public sealed class VoiceLevelChangedEventArgs(float level) : EventArgs
{
    public float Level { get; } = level;
}
