namespace Lorsabex.Core.Dictation;

/// <summary>Transforms a transcript immediately before an explicit output operation.</summary>
public interface ITranscriptTransformationPipeline
{
    /// <summary>
    /// Synchronous, so any work here directly delays the output that follows.
    /// </summary>
    TranscriptTransformationResult Transform(TranscriptTransformationRequest request);
}
