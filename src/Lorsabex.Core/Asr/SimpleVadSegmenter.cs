namespace Lorsabex.Core.Asr;

/// <summary>
/// Simple Voice Activity Detection segmentation using amplitude thresholding.
/// Removes leading/trailing silence and detects speech regions.
/// </summary>
public class SimpleVadSegmenter
{
    /// <summary>
    /// Minimum segment duration in seconds.
    /// </summary>
    public float MinSegmentDurationSec { get; set; } = 3.0f;

    /// <summary>
    /// Maximum segment duration in seconds.
    /// </summary>
    public float MaxSegmentDurationSec { get; set; } = 15.0f;

    /// <summary>
    /// Minimum gap between segments to merge (milliseconds).
    /// </summary>
    public int MergeGapThresholdMs { get; set; } = 300;

    /// <summary>
    /// Frame size for energy calculation (milliseconds).
    /// Smaller frames catch shorter speech bursts, larger frames are more stable.
    /// </summary>
    public int FrameSizeMs { get; set; } = 32;

    /// <summary>
    /// Energy threshold percentile for speech detection.
    /// </summary>
    public int EnergyPercentileThreshold { get; set; } = 35;

    /// <summary>
    /// Padding at start of segment (ms) - help capture speech that starts softly.
    /// </summary>
    public int LeadingPaddingMs { get; set; } = 100;

    /// <summary>
    /// Padding at end of segment (ms) - help capture speech tail.
    /// </summary>
    public int TrailingPaddingMs { get; set; } = 100;

    /// <summary>
    /// Segments audio into speech regions using simple amplitude VAD.
    /// </summary>
    public List<AudioSegment> SegmentAudio(float[] audio, int sampleRate)
    {
        if (audio == null || audio.Length == 0)
        {
            return new List<AudioSegment>();
        }

        var energies = CalculateFrameEnergies(audio, sampleRate);
        var adaptiveThreshold = CalculateAdaptiveThreshold(energies);
        Console.WriteLine($"[VAD] Adaptive energy threshold: {adaptiveThreshold:F6}");

        var speechFrames = FindSpeechFrames(energies, adaptiveThreshold);

        // This must match the frame size used in CalculateFrameEnergies, or frame indices map to
        // the wrong samples.
        var frameSizeSamples = sampleRate * FrameSizeMs / 1000;
        var regions = ConvertFramesToRegions(speechFrames, frameSizeSamples);

        var mergedRegions = MergeNearbyRegions(regions, sampleRate);
        var refinedSegments = RefineSegments(mergedRegions, audio.Length, sampleRate);

        Console.WriteLine($"[VAD] Detected {refinedSegments.Count} speech segments");
        return refinedSegments;
    }

    /// <summary>
    /// Calculates RMS energy for each frame.
    /// </summary>
    private float[] CalculateFrameEnergies(float[] audio, int sampleRate)
    {
        var frameSizeSamples = sampleRate * FrameSizeMs / 1000;
        var hopSize = frameSizeSamples / 2; // 50% overlap
        // Frames start every hop and only full frames are counted, so trailing samples past the
        // last full frame are never measured. At 16000 Hz and 32 ms a frame is 512 samples with a
        // hop of 256, so 16000 samples give (15488 / 256) + 1 = 61 frames.
        var frameCount = (audio.Length - frameSizeSamples) / hopSize + 1;

        var energies = new float[frameCount];

        for (int i = 0; i < frameCount; i++)
        {
            var startIdx = i * hopSize;
            var endIdx = Math.Min(startIdx + frameSizeSamples, audio.Length);

            float sumSquared = 0;
            for (int j = startIdx; j < endIdx; j++)
            {
                sumSquared += audio[j] * audio[j];
            }

            energies[i] = (float)Math.Sqrt(sumSquared / (endIdx - startIdx));
        }

        return energies;
    }

    /// <summary>
    /// Calculates adaptive threshold based on energy distribution.
    /// </summary>
    private float CalculateAdaptiveThreshold(float[] energies)
    {
        // Energies at or below 0.001 are left out so long silent stretches do not pull the
        // percentile down. If every frame is that quiet, a fixed 0.01 is used.
        var nonZeroEnergies = energies.Where(e => e > 0.001f).ToArray();
        if (nonZeroEnergies.Length == 0)
        {
            return 0.01f;
        }

        Array.Sort(nonZeroEnergies);

        // Use configurable percentile for adaptive thresholding
        var percentileIdx = nonZeroEnergies.Length * EnergyPercentileThreshold / 100;
        percentileIdx = Math.Clamp(percentileIdx, 0, nonZeroEnergies.Length - 1);

        return nonZeroEnergies[percentileIdx];
    }

    /// <summary>
    /// Finds frame indices where energy exceeds threshold.
    /// </summary>
    private List<int> FindSpeechFrames(float[] energies, float threshold)
    {
        var speechFrames = new List<int>();
        for (int i = 0; i < energies.Length; i++)
        {
            // A frame exactly at the threshold is not counted as speech, including the percentile
            // frame itself.
            if (energies[i] > threshold)
            {
                speechFrames.Add(i);
            }
        }
        return speechFrames;
    }

    /// <summary>
    /// Converts speech frame indices to contiguous regions.
    /// </summary>
    private List<AudioSegment> ConvertFramesToRegions(List<int> speechFrames, int frameSizeSamples)
    {
        if (speechFrames.Count == 0)
        {
            return new List<AudioSegment>();
        }

        var regions = new List<AudioSegment>();
        var hopSize = frameSizeSamples / 2;

        // This holds a sample offset (frame index times hop), not a frame index.
        var startFrame = speechFrames[0] * hopSize;
        var lastFrame = speechFrames[0];

        for (int i = 1; i < speechFrames.Count; i++)
        {
            // Gap detected - finish current region
            if (speechFrames[i] - lastFrame > 1)
            {
                // The region ends where the last speech frame's full window ends, not at its hop.
                var endSample = lastFrame * hopSize + frameSizeSamples;
                regions.Add(new AudioSegment(startFrame, endSample));
                startFrame = speechFrames[i] * hopSize;
            }
            lastFrame = speechFrames[i];
        }

        // Add final region
        var finalEnd = lastFrame * hopSize + frameSizeSamples;
        regions.Add(new AudioSegment(startFrame, finalEnd));

        return regions;
    }

    /// <summary>
    /// Merges nearby regions that are close together.
    /// </summary>
    private List<AudioSegment> MergeNearbyRegions(List<AudioSegment> regions, int sampleRate)
    {
        if (regions.Count <= 1)
        {
            return regions;
        }

        var mergeGapSamples = sampleRate * MergeGapThresholdMs / 1000;
        var mergedRegions = new List<AudioSegment>();
        var currentMerged = regions[0];

        for (int i = 1; i < regions.Count; i++)
        {
            // Regions split by a single missed frame start 2 hops after the previous frame's
            // start, so the gap is 2*hop - frameSize, which is 0 for an even frame size. Such
            // regions always merge. At 16000 Hz the default 300 ms is 4800 samples.
            var gap = regions[i].StartSample - currentMerged.EndSample;
            if (gap < mergeGapSamples)
            {
                // Merge: extend current to include next
                currentMerged = new AudioSegment(currentMerged.StartSample, regions[i].EndSample);
            }
            else
            {
                mergedRegions.Add(currentMerged);
                currentMerged = regions[i];
            }
        }
        mergedRegions.Add(currentMerged);

        return mergedRegions;
    }

    /// <summary>
    /// Refines segments with padding and splitting logic.
    /// </summary>
    private List<AudioSegment> RefineSegments(List<AudioSegment> segments, int audioLength, int sampleRate)
    {
        var refinedSegments = new List<AudioSegment>();

        var minSamples = (int)(sampleRate * MinSegmentDurationSec);
        var maxSamples = (int)(sampleRate * MaxSegmentDurationSec);
        var leadingPaddingSamples = sampleRate * LeadingPaddingMs / 1000;
        var trailingPaddingSamples = sampleRate * TrailingPaddingMs / 1000;

        foreach (var segment in segments)
        {
            var duration = segment.EndSample - segment.StartSample;

            // Preserve segments that are too short, as they might contain important speech
            if (duration < minSamples)
            {
                Console.WriteLine($"[VAD] Preserving short segment: {(float)duration / sampleRate:F1}s");
            }

            // Split if too long
            if (duration > maxSamples)
            {
                Console.WriteLine($"[VAD] Splitting long segment: {(float)duration / sampleRate:F1}s");
                var chunkStart = segment.StartSample;
                while (chunkStart < segment.EndSample)
                {
                    // The last chunk takes whatever remains, so it can be far shorter than the
                    // minimum. At 16000 Hz, a 20 s region splits into 15 s and 5 s.
                    var chunkEnd = Math.Min(chunkStart + maxSamples, segment.EndSample);

                    // Each chunk is padded on both sides, so neighbouring chunks overlap by the
                    // leading plus trailing padding.
                    var paddedStart = Math.Max(0, chunkStart - leadingPaddingSamples);
                    var paddedEnd = Math.Min(audioLength, chunkEnd + trailingPaddingSamples);

                    refinedSegments.Add(new AudioSegment(paddedStart, paddedEnd));
                    chunkStart += maxSamples;
                }
            }
            else
            {
                // Add with symmetric minimal padding
                var paddedStart = Math.Max(0, segment.StartSample - leadingPaddingSamples);
                var paddedEnd = Math.Min(audioLength, segment.EndSample + trailingPaddingSamples);
                refinedSegments.Add(new AudioSegment(paddedStart, paddedEnd));
            }
        }

        return refinedSegments;
    }
}
