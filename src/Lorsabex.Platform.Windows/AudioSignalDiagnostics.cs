namespace Lorsabex.Platform.Windows;

/// <summary>Level summary of one capture: RMS, peak and clipping of 16 kHz PCM16 samples.</summary>
internal sealed record AudioSignalSnapshot(
    long SampleCount,
    double DurationSeconds,
    double RmsLevel,
    double PeakLevel,
    long ClippedSampleCount,
    double ClippingRatio,
    bool IsSilence,
    bool IsClipping);

/// <summary>Accumulates signal levels of the captured audio for the stop-of-capture diagnostics.</summary>
internal sealed class AudioSignalDiagnostics
{
    private const int SampleRate = 16000;
    private const short ClippingThreshold = 32000;
    private const double SilenceRmsThreshold = 0.001;
    private const double ClippingRatioThreshold = 0.001;

    private long _sampleCount;
    private double _sumOfSquares;
    private int _peak;
    private long _clippedSamples;

    public void Reset()
    {
        _sampleCount = 0;
        _sumOfSquares = 0;
        _peak = 0;
        _clippedSamples = 0;
    }

    public void Add(short[] samples)
    {
        foreach (var sample in samples)
        {
            var magnitude = Math.Abs((int)sample);
            _sumOfSquares += (double)sample * sample;
            _peak = Math.Max(_peak, magnitude);
            if (magnitude >= ClippingThreshold)
                _clippedSamples++;
        }

        _sampleCount += samples.Length;
    }

    public AudioSignalSnapshot Snapshot()
    {
        var rms = _sampleCount == 0 ? 0 : Math.Sqrt(_sumOfSquares / _sampleCount) / 32768d;
        var clippingRatio = _sampleCount == 0 ? 0 : (double)_clippedSamples / _sampleCount;
        return new AudioSignalSnapshot(
            _sampleCount,
            (double)_sampleCount / SampleRate,
            rms,
            _peak / 32768d,
            _clippedSamples,
            clippingRatio,
            IsSilence: _sampleCount > 0 && rms < SilenceRmsThreshold,
            IsClipping: clippingRatio > ClippingRatioThreshold);
    }
}
