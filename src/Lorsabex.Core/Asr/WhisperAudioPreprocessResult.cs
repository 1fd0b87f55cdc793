/*
 * Holds preprocessed audio samples, start and end sample indices, and a trimmed flag.
 */
namespace Lorsabex.Core.Asr;

/// <summary>
/// Record equality compares Audio by array reference, not by its contents.
/// </summary>
public sealed record WhisperAudioPreprocessResult(float[] Audio, int StartSample, int EndSample, bool Trimmed);
