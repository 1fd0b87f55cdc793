using System.Media;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Plays the short start and stop cues of the dictation hotkey from WAV files; a missing or
/// unreadable file leaves that cue silent.
/// </summary>
public sealed class HotkeySoundPlayer : IHotkeySoundPlayer
{
    private readonly SoundPlayer? _start;
    private readonly SoundPlayer? _stop;

    public HotkeySoundPlayer(string startSoundPath, string stopSoundPath)
    {
        _start = File.Exists(startSoundPath) ? new SoundPlayer(startSoundPath) : null;
        _stop = File.Exists(stopSoundPath) ? new SoundPlayer(stopSoundPath) : null;
    }

    public void WarmUp()
    {
        Load(_start);
        Load(_stop);
    }

    public void PlayStart() => Play(_start);

    public void PlayStop() => Play(_stop);

    public void Dispose()
    {
        _start?.Dispose();
        _stop?.Dispose();
    }

    private static void Load(SoundPlayer? player)
    {
        try
        {
            player?.Load();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // A cue that cannot be read stays silent; dictation goes on.
        }
    }

    private static void Play(SoundPlayer? player)
    {
        try
        {
            player?.Play();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // A cue that cannot be read stays silent; dictation goes on.
        }
    }
}
