namespace Lorsabex.Core.Usage;

/// <summary>Owns one production observation for one current dictation attempt.</summary>
public interface IUsageSessionRecorder
{
    /// <summary>
    /// All calls are synchronous and return nothing, and one attempt runs BeginSession, RecordStop
    /// and then CompleteSession.
    /// </summary>
    void BeginSession(UsageSessionStart start);
    void RecordStop(UsageSessionStop stop);
    void CompleteSession(UsageSessionCompletion completion);
}
