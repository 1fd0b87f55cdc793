/*
 * Exposes read-only privacy and recording preferences for dictation.
 */
namespace Lorsabex.Core.Dictation;

public interface IPrivacySettings
{
    bool SaveHistory { get; }
    int HistoryLimit { get; }
    bool PrivateMode { get; }
    /// <summary>
    /// Default member that returns true unless an implementing class provides its own.
    /// </summary>
    bool CollectPersonalUsage => true;
    bool HelpImproveTranscription { get; }
    bool ShareTranscripts { get; }
    bool ShareAudio { get; }
    string? PreferredAudioInputDeviceId { get; }
}
