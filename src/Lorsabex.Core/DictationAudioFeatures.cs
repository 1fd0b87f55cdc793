namespace Lorsabex.Core;

/// <summary>
/// Smoothed 0..1 voice features that drive the overlay sphere while dictating.
/// <see cref="Enabled"/> is false when no analyser feeds the values; <see cref="State"/>
/// is the audio phase ("recording", "transcribing", "finalizing").
/// </summary>
public sealed record DictationAudioFeatures(
    double Volume,
    double Speed,
    double Activity,
    double Tonality,
    bool Peak,
    bool Enabled,
    string State);
