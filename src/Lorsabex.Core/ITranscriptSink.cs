/*
 * Receives partial and final transcript text.
 */
namespace Lorsabex.Core;

public interface ITranscriptSink
{
    void OnPartialResult(string text);

    void OnFinalResult(string text);
}
