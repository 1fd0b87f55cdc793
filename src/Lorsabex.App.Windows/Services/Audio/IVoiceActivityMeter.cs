namespace Lorsabex.App.Windows.Services.Audio;

/// <summary>
/// Exposes a single event that carries voice level changes to listeners.
/// </summary>
public interface IVoiceActivityMeter
{
    event EventHandler<VoiceLevelChangedEventArgs> LevelChanged;
}
