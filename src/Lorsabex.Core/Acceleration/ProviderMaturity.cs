namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Release maturity is intentionally ordinal so product surfaces can deterministically
/// hide/demote lower maturity providers instead of iterating every diagnostic inventory row.
/// </summary>
public enum ProviderMaturity
{
    /// <summary>
    /// Production is 0 and Unavailable is 3, so lower values are more mature; reordering changes
    /// that ranking.
    /// </summary>
    Production,
    Preview,
    Feasibility,
    Unavailable
}

public enum ProviderPackagingStatus
{
    Bundled,
    AppPrivateOptional,
    ExternalRuntime,
    NotApproved
}
