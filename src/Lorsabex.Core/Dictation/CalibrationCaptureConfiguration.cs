/*
 * Holds the tunable limits for detecting speech during calibration recordings, with defaults for
 * 16 kHz input. Durations are kept as TimeSpan values and turned into sample counts by Samples,
 * using SampleRate. Validate checks the thresholds and durations against fixed ranges and throws
 * ArgumentOutOfRangeException at the first group that fails.
 */
using System;

namespace Lorsabex.Core.Dictation;

/// <summary>
/// Endpointing parameters for deliberate profile-calibration recordings.
/// Unlike meeting capture, these limits intentionally allow a slow author to
/// prepare before speech and one bounded pause while trying alternatives.
/// </summary>
public sealed record CalibrationCaptureConfiguration
{
    /// <summary>
    /// This rate is the only factor Samples uses to turn every duration here into a sample count,
    /// so changing it rescales them all.
    /// </summary>
    public int SampleRate { get; init; } = 16_000;

    /// <summary>
    /// Microphone audio retained before speech endpoint detection. This is
    /// independent of the paste-boundary enhancement overlap used for
    /// transcription.
    /// </summary>
    public TimeSpan PreRollDuration { get; init; } = TimeSpan.FromMilliseconds(250);

    public float SpeechStartActivationThreshold { get; init; } = 0.012f;
    public float NoiseFloorMultiplier { get; init; } = 3.0f;
    public float NoiseFloorSmoothingFactor { get; init; } = 0.08f;
    public float SpeechEndThresholdRatio { get; init; } = 0.65f;
    public TimeSpan SpeechStartConfirmationDuration { get; init; } =
        TimeSpan.FromMilliseconds(120);
    public TimeSpan MinimumSpeechActiveDuration { get; init; } =
        TimeSpan.FromMilliseconds(350);
    public TimeSpan EndOfSpeechSilenceDuration { get; init; } = TimeSpan.FromMilliseconds(900);
    public TimeSpan MaximumUtteranceDuration { get; init; } = TimeSpan.FromSeconds(18);
    public TimeSpan MaximumWaitingForSpeechDuration { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan MinimumUsableCapturedAudioDuration { get; init; } =
        TimeSpan.FromMilliseconds(500);
    public TimeSpan InterSampleCooldown { get; init; } = TimeSpan.FromMilliseconds(450);

    /// <summary>
    /// Rounds to the nearest sample; for example, the default 250 ms pre-roll at 16,000 Hz gives
    /// 4,000. The checked cast throws OverflowException when the product exceeds int range.
    /// </summary>
    internal int Samples(TimeSpan duration) =>
        checked((int)Math.Round(duration.TotalSeconds * SampleRate));

    internal void Validate()
    {
        // Accepted ranges: SampleRate above 0; threshold, smoothing factor and end ratio in (0,
        // 1]; multiplier in [1, 20]. Any failure here is reported under the SampleRate parameter
        // name.
        if (SampleRate <= 0 || SpeechStartActivationThreshold <= 0 ||
            SpeechStartActivationThreshold > 1 || NoiseFloorMultiplier < 1 ||
            NoiseFloorMultiplier > 20 || NoiseFloorSmoothingFactor <= 0 ||
            NoiseFloorSmoothingFactor > 1 || SpeechEndThresholdRatio <= 0 ||
            SpeechEndThresholdRatio > 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(SampleRate),
                "The sample rate and activation threshold must be positive.");
        }

        // Pre-roll and cooldown may be zero, while every other duration must be strictly positive.
        // Their relative sizes are not checked.
        if (PreRollDuration < TimeSpan.Zero ||
            SpeechStartConfirmationDuration <= TimeSpan.Zero ||
            MinimumSpeechActiveDuration <= TimeSpan.Zero ||
            EndOfSpeechSilenceDuration <= TimeSpan.Zero ||
            MaximumUtteranceDuration <= TimeSpan.Zero ||
            MaximumWaitingForSpeechDuration <= TimeSpan.Zero ||
            MinimumUsableCapturedAudioDuration <= TimeSpan.Zero ||
            InterSampleCooldown < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(PreRollDuration),
                "Calibration capture durations must be valid.");
        }
    }

}
