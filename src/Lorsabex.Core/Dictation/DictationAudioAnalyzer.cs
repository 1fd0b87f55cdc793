/*
 * Turns captured 16-bit PCM frames into a smoothed level and, at most about every 33 ms, a set of
 * 0..1 features. ProcessFrame updates running totals that the silence and no-signal properties
 * read. BuildFeatures then derives volume, speed, activity and tonality from the frame and from
 * its own previous outputs, smoothing each one. Reset must be called between recordings, because
 * otherwise the counters, the speech latch and the publish timestamp carry over.
 */
namespace Lorsabex.Core.Dictation;

internal sealed class DictationAudioAnalyzer
{
    private static readonly TimeSpan AudioFeaturePublishInterval = TimeSpan.FromMilliseconds(33);
    private const float AudioLevelAlpha = 0.15f;
    private const double AudioFeatureAlpha = 0.38;
    private const float SilenceLevelThreshold = 0.008f;
    /// <summary>
    /// The duration property treats audio as 16000 samples per second, so 1600 samples here is 0.1
    /// s and 32000 is 2 s.
    /// </summary>
    private const int MinSamplesForSpeech = 1600;
    private const int MinSamplesForNoSignalError = 32000;
    private const float SpeechDetectionLevel = 0.02f;

    private float _smoothedAudioLevel;
    private float _maxObservedAudioLevel;
    private double _previousAudioFeatureLevel;
    private double _previousAudioFeatureVolume;
    private double _smoothedFeatureVolume;
    private double _smoothedFeatureSpeed;
    private double _smoothedFeatureActivity;
    /// <summary>
    /// Tonality starts at the neutral 0.5 that EstimateBrightness returns for silence.
    /// </summary>
    private double _smoothedFeatureTonality = 0.5;
    /// <summary>
    /// MinValue makes the first frame after construction or Reset publish features immediately.
    /// </summary>
    private DateTimeOffset _lastAudioFeaturePublishedAt = DateTimeOffset.MinValue;
    private long _totalSamplesCaptured;
    private long _speechSamplesAboveThreshold;

    public int FrameCount { get; private set; }
    public bool HasDetectedSpeech { get; private set; }
    /// <summary>
    /// Captured audio counts as silent if any check fails: no frames, under 0.1 s captured, no
    /// confirmed speech, or a peak level below 0.008.
    /// </summary>
    public bool IsCapturedAudioSilent =>
        FrameCount == 0
        || _totalSamplesCaptured < MinSamplesForSpeech
        || !HasDetectedSpeech
        || _maxObservedAudioLevel < SilenceLevelThreshold;
    /// <summary>
    /// This is stricter than the silence check: it needs at least 2 s of audio, and both no speech
    /// and a low peak, so short captures are never reported here.
    /// </summary>
    public bool IsNoSignalFailure =>
        _totalSamplesCaptured >= MinSamplesForNoSignalError
        && !HasDetectedSpeech
        && _maxObservedAudioLevel < SilenceLevelThreshold;
    public double CapturedAudioDurationSeconds => _totalSamplesCaptured / 16000d;

    public void Reset()
    {
        FrameCount = 0;
        _smoothedAudioLevel = 0;
        _maxObservedAudioLevel = 0;
        _totalSamplesCaptured = 0;
        _speechSamplesAboveThreshold = 0;
        HasDetectedSpeech = false;
        _previousAudioFeatureLevel = 0;
        _previousAudioFeatureVolume = 0;
        _smoothedFeatureVolume = 0;
        _smoothedFeatureSpeed = 0;
        _smoothedFeatureActivity = 0;
        _smoothedFeatureTonality = 0.5;
        _lastAudioFeaturePublishedAt = DateTimeOffset.MinValue;
    }

    public DictationAudioFrameAnalysis ProcessFrame(ReadOnlySpan<short> samples, DateTimeOffset timestamp)
    {
        FrameCount++;
        _totalSamplesCaptured += samples.Length;
        float currentLevel = CalculateRmsLevel(samples);
        _maxObservedAudioLevel = Math.Max(_maxObservedAudioLevel, currentLevel);
        // Speech samples accumulate across frames without having to be consecutive; once the count
        // reaches 1600, HasDetectedSpeech stays true until Reset.
        if (currentLevel >= SpeechDetectionLevel)
        {
            _speechSamplesAboveThreshold += samples.Length;
            if (!HasDetectedSpeech && _speechSamplesAboveThreshold >= MinSamplesForSpeech)
                HasDetectedSpeech = true;
        }
        // Applies exponential smoothing with weight 0.15: starting from 0, a steady level of 0.2
        // reads 0.03 after one frame.
        _smoothedAudioLevel = (AudioLevelAlpha * currentLevel) + ((1 - AudioLevelAlpha) * _smoothedAudioLevel);

        return new DictationAudioFrameAnalysis(_smoothedAudioLevel, BuildFeatures(samples, currentLevel, timestamp));
    }

    private DictationAudioFeatures? BuildFeatures(ReadOnlySpan<short> samples, double level, DateTimeOffset timestamp)
    {
        // Frames within 33 ms of the last published one and empty frames yield no features, and
        // the previous-value fields stay unchanged, so the next deltas span the whole gap.
        if (samples.Length == 0 || timestamp - _lastAudioFeaturePublishedAt < AudioFeaturePublishInterval)
            return null;

        // Volume lifts quiet levels: a level of 0.1 gives 0.32 raised to 0.55, about 0.53.
        double volume = NormalizeFeature(Math.Pow(Math.Min(1, level * 3.2), 0.55));
        // Activity is 0 at or below a level of 0.012 and reaches 1 at 0.132, so a level of 0.1
        // gives about 0.73.
        double activity = NormalizeFeature((level - 0.012) / 0.12);
        double brightness = EstimateBrightness(samples);
        // Attack counts only rises in volume over the last smoothed volume, never falls.
        double attack = Math.Max(0, volume - _previousAudioFeatureVolume);
        double speed = NormalizeFeature((Math.Abs(level - _previousAudioFeatureLevel) * 10) + (attack * 2.6) + (activity * 0.28));

        _smoothedFeatureVolume = SmoothFeature(_smoothedFeatureVolume, volume);
        _smoothedFeatureSpeed = SmoothFeature(_smoothedFeatureSpeed, speed);
        _smoothedFeatureActivity = SmoothFeature(_smoothedFeatureActivity, activity);
        _smoothedFeatureTonality = SmoothFeature(_smoothedFeatureTonality, brightness);
        // Pulse combines the raw attack with the smoothed volume, speed and activity.
        bool pulseSignal = _smoothedFeatureVolume >= 0.72 || attack >= 0.24 || (_smoothedFeatureSpeed >= 0.78 && _smoothedFeatureActivity >= 0.4);
        _previousAudioFeatureLevel = level;
        // The stored previous level is raw while the stored previous volume is smoothed, matching
        // how the level delta and attack use them.
        _previousAudioFeatureVolume = _smoothedFeatureVolume;
        _lastAudioFeaturePublishedAt = timestamp;

        return new DictationAudioFeatures(
            RoundFeature(_smoothedFeatureVolume),
            RoundFeature(_smoothedFeatureSpeed),
            RoundFeature(_smoothedFeatureActivity),
            RoundFeature(_smoothedFeatureTonality),
            pulseSignal,
            Enabled: true,
            State: "recording");
    }

    /// <summary>
    /// Dividing by 16384 rather than 32768 and capping at 1 means a steady amplitude of half full
    /// scale already reads 1.
    /// </summary>
    private static float CalculateRmsLevel(ReadOnlySpan<short> samples)
    {
        if (samples.Length == 0)
            return 0;

        double sumSquares = 0;
        foreach (short sample in samples)
            sumSquares += (double)sample * sample;

        double rms = Math.Sqrt(sumSquares / samples.Length);
        return (float)Math.Min(1.0, rms / 16384.0);
    }

    /// <summary>
    /// Compares the energy of sample-to-sample differences with the signal energy: slowly changing
    /// audio gives a small ratio and rapidly changing audio a larger one.
    /// </summary>
    private static double EstimateBrightness(ReadOnlySpan<short> samples)
    {
        if (samples.Length < 2)
            return 0.5;

        double energy = 0;
        double difference = 0;
        double previous = samples[0] / 32768.0;
        for (int index = 0; index < samples.Length; index++)
        {
            double current = samples[index] / 32768.0;
            energy += current * current;
            if (index > 0)
            {
                double delta = current - previous;
                difference += delta * delta;
            }

            previous = current;
        }

        // Digital silence returns the neutral 0.5 instead of dividing by zero.
        if (energy <= double.Epsilon)
            return 0.5;

        double zeroCrossingRatio = Math.Sqrt(difference / energy);
        // The mapping puts a ratio of 0.55 at 0.5, and a ratio of about 1.98 already reaches 1.
        return NormalizeFeature(0.5 + ((zeroCrossingRatio - 0.55) * 0.35));
    }

    private static double SmoothFeature(double previous, double current) =>
        previous + ((current - previous) * AudioFeatureAlpha);

    private static double NormalizeFeature(double value) => Math.Clamp(value, 0, 1);

    /// <summary>
    /// Rounding to three decimals happens after clamping, so published features stay within 0..1.
    /// </summary>
    private static double RoundFeature(double value) => Math.Round(NormalizeFeature(value), 3);
}

/// <summary>
/// Pairs each frame's smoothed level with its features, which are null on frames that were
/// throttled or empty.
/// </summary>
internal readonly record struct DictationAudioFrameAnalysis(
    float SmoothedLevel,
    DictationAudioFeatures? Features);
