/*
 * Builds padded copies of corpus PCM. Create turns a profile's leading and trailing durations into
 * sample counts, allocates a new buffer and copies the source between silent margins. The returned
 * object owns that buffer, and disposing it clears the samples and leaves Pcm empty.
 */
namespace Lorsabex.Core.Dictation;

/// <summary>Owned padded observation derived from immutable corpus PCM.</summary>
public sealed class CalibrationBoundaryAudio : IDisposable
{
    private short[]? _pcm;

    internal CalibrationBoundaryAudio(CalibrationBoundaryProfile profile, short[] pcm)
    {
        Profile = profile;
        _pcm = pcm;
    }

    public CalibrationBoundaryProfile Profile { get; }

    public ReadOnlyMemory<short> Pcm => _pcm ?? ReadOnlyMemory<short>.Empty;

    public bool IsDisposed => _pcm is null;

    public void Dispose()
    {
        // Exchange lets only one concurrent Dispose call get the array, so clearing happens at
        // most once.
        var pcm = Interlocked.Exchange(ref _pcm, null);
        if (pcm is not null)
        {
            Array.Clear(pcm);
        }
    }
}

/// <summary>Creates padded observations without changing the source corpus sample's endpoints.</summary>
public static class CalibrationBoundaryAugmenter
{
    public static CalibrationBoundaryAudio Create(
        ReadOnlySpan<short> source,
        CalibrationBoundaryProfile profile,
        int sampleRate)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        ArgumentNullException.ThrowIfNull(profile);

        var leadingSamples = ToSamples(profile.LeadingPaddingDuration, sampleRate);
        var trailingSamples = ToSamples(profile.TrailingPaddingDuration, sampleRate);
        // A new array is zero-filled, so the padding is silence. checked throws OverflowException
        // if the total length exceeds int.
        var padded = new short[checked(leadingSamples + source.Length + trailingSamples)];
        source.CopyTo(padded.AsSpan(leadingSamples, source.Length));

        return new CalibrationBoundaryAudio(profile, padded);
    }

    private static int ToSamples(TimeSpan duration, int sampleRate)
    {
        if (duration < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(duration));
        }

        // For example, 250 ms at 16000 Hz gives 0.25 × 16000 = 4000 samples.
        return checked((int)Math.Round(duration.TotalSeconds * sampleRate));
    }
}
