namespace Lorsabex.Core.Asr;

/// <summary>
/// What the user runs when selection is Auto or when the blessed engine is busy.
/// Quality is first because the competitor bar is quality; a dictation that pastes
/// in 0.3s but is wrong is worse than one that pastes in 0.8s and is right.
/// </summary>
public enum AutoModelPriority
{
    /// <summary>
    /// BalancedQuality is member 0, so it is the default value of an unset field.
    /// </summary>
    BalancedQuality,
    Fastest,
    BestQuality,
    LowestResourceUsage
}
