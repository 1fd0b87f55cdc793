/*
 * Trims quiet audio from both ends of a float sample buffer before it is passed on. The buffer is
 * scanned in 20 ms frames from the front and then from the back. The first frame found in each
 * direction whose RMS reaches 0.01 marks where speech begins and ends. The result keeps 250 ms
 * before and 750 ms after that range. It returns a copy together with its sample range in the
 * original buffer, or the original buffer flagged as untrimmed when nothing would change.
 */
using System;

namespace Lorsabex.Core.Asr;

public static class WhisperAudioPreprocessor
{
    private const int FrameSizeMs = 20;
    private const int LeadingPaddingMs = 250;
    private const int TrailingPaddingMs = 750;
    private const float SpeechRmsThreshold = 0.01f;

    public static WhisperAudioPreprocessResult TrimLeadingAndTrailingSilence(float[] audio, int sampleRate)
    {
        if (audio == null)
        {
            throw new ArgumentNullException(nameof(audio));
        }

        // Empty audio or a non-positive sample rate is returned unchanged with the trimmed flag
        // false.
        if (audio.Length == 0 || sampleRate <= 0)
        {
            return new WhisperAudioPreprocessResult(audio, 0, audio.Length, false);
        }

        // At 16000 Hz a frame is 320 samples. Rates below 50 would give zero, so the frame size is
        // clamped to one sample.
        int frameSize = Math.Max(1, sampleRate * FrameSizeMs / 1000);
        int firstSpeechFrameStart = -1;
        int lastSpeechFrameEnd = -1;

        for (int frameStart = 0; frameStart < audio.Length; frameStart += frameSize)
        {
            int frameLength = Math.Min(frameSize, audio.Length - frameStart);
            float rms = CalculateRms(audio, frameStart, frameStart + frameLength);
            if (rms >= SpeechRmsThreshold)
            {
                firstSpeechFrameStart = frameStart;
                break;
            }
        }

        if (firstSpeechFrameStart < 0)
        {
            return new WhisperAudioPreprocessResult(audio, 0, audio.Length, false);
        }

        // The backward scan starts on the same frame grid as the forward scan. For example, with
        // 1000 samples and 320-sample frames it starts at 960, a short 40-sample final frame.
        int lastFrameStart = Math.Max(0, ((audio.Length - 1) / frameSize) * frameSize);
        for (int frameStart = lastFrameStart; frameStart >= 0; frameStart -= frameSize)
        {
            int frameLength = Math.Min(frameSize, audio.Length - frameStart);
            float rms = CalculateRms(audio, frameStart, frameStart + frameLength);
            if (rms >= SpeechRmsThreshold)
            {
                lastSpeechFrameEnd = frameStart + frameLength;
                break;
            }
        }

        if (lastSpeechFrameEnd <= firstSpeechFrameStart)
        {
            return new WhisperAudioPreprocessResult(audio, 0, audio.Length, false);
        }

        // At 16000 Hz the padding is 4000 samples before and 12000 after, each clamped to the
        // buffer bounds below.
        int leadingPaddingSamples = sampleRate * LeadingPaddingMs / 1000;
        int trailingPaddingSamples = sampleRate * TrailingPaddingMs / 1000;
        int trimStart = Math.Max(0, firstSpeechFrameStart - leadingPaddingSamples);
        int trimEnd = Math.Min(audio.Length, lastSpeechFrameEnd + trailingPaddingSamples);

        // When the padding reaches both ends, the original array is returned without copying.
        if (trimStart == 0 && trimEnd == audio.Length)
        {
            return new WhisperAudioPreprocessResult(audio, 0, audio.Length, false);
        }

        var trimmedAudio = new float[trimEnd - trimStart];
        Array.Copy(audio, trimStart, trimmedAudio, 0, trimmedAudio.Length);
        // trimStart and trimEnd are indices into the original buffer, with the end exclusive, so
        // callers can map the trimmed audio back to original positions.
        return new WhisperAudioPreprocessResult(trimmedAudio, trimStart, trimEnd, true);
    }

    private static float CalculateRms(float[] audio, int start, int end)
    {
        if (end <= start)
        {
            return 0f;
        }

        // Squares are summed in a double before taking the root of their mean.
        double sumSquares = 0;
        for (int i = start; i < end; i++)
        {
            sumSquares += audio[i] * audio[i];
        }

        return (float)Math.Sqrt(sumSquares / (end - start));
    }
}
