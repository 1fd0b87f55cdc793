namespace Lorsabex.Core.Diagnostics;

/// <summary>
/// Success/failure counts of one named local operation, as shown in diagnostics health.
/// </summary>
public sealed record DiagnosticsOutcomeRate(string Name, int SuccessCount, int FailureCount)
{
    public int SampleCount => SuccessCount + FailureCount;

    public double? SuccessRate => SampleCount == 0 ? null : (double)SuccessCount / SampleCount;
}
