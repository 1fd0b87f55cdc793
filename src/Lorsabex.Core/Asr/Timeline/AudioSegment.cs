/*
 * Value record marking an audio span by its start and end sample indices.
 */
namespace Lorsabex.Core.Asr;

public record AudioSegment(int StartSample, int EndSample);
