namespace Lorsabex.Core.Usage;

/// <summary>
/// No-op lifecycle sink used by existing components until host wiring arrives.
/// Recording remains derivative of normal dictation behaviour.
/// </summary>
public sealed class NullUsageSessionRecorder : IUsageSessionRecorder
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    public static NullUsageSessionRecorder Instance { get; } = new();

    /// <summary>
    /// Private so that Instance is the only way to obtain one.
    /// </summary>
    private NullUsageSessionRecorder()
    {
    }

    public void BeginSession(UsageSessionStart start)
    {
    }

    public void RecordStop(UsageSessionStop stop)
    {
    }

    public void CompleteSession(UsageSessionCompletion completion)
    {
    }
}
