namespace Lorsabex.Core.Asr;

/// <summary>How many CPU threads local inference uses.</summary>
public static class CpuInferenceThreadPolicy
{
    /// <summary>The fixed thread count of the first CPU load at startup, before any speed probe has run.</summary>
    public const int BaselineStartupThreadCount = 4;

    /// <summary>Half the logical processors (at least one), leaving the rest to the app and the focused window.</summary>
    public static int GetRecommendedThreadCount() => Math.Max(1, Environment.ProcessorCount / 2);
}
