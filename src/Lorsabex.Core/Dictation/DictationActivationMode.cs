namespace Lorsabex.Core.Dictation;

/// <summary>Defines how a dictation hotkey drives the recording lifecycle.</summary>
public enum DictationActivationMode
{
    /// <summary>A hotkey press toggles recording on or off.</summary>
    Toggle = 0,

    /// <summary>Recording is active only while the hotkey remains held.</summary>
    PushToTalk = 1
}
