namespace Lorsabex.Core.Usage;

/// <summary>Canonical terminal/observational state of one signed attempt.</summary>
public enum UsageLifecycleState
{
    /// <summary>
    /// Open is 0, so an unset state reads as Open, never Terminal.
    /// </summary>
    Open = 0,
    Terminal = 1
}

/// <summary>Terminal disposition independent of Windows, engine, or failure-class vocabulary.</summary>
public enum UsageSessionOutcome
{
    /// <summary>
    /// Completed is 0, so an outcome that is never set reads as Completed, not Failed or
    /// Interrupted.
    /// </summary>
    Completed = 0,
    Empty,
    Failed,
    Cancelled,
    Blocked,
    Interrupted
}

/// <summary>Aggregate-data quality, never confused with Exact/Estimated/Unavailable UI states.</summary>
public enum UsageRecordPrecision
{
    Exact = 0,
    Estimated,
    LegacyReconstructed
}

/// <summary>Closed storage category suitable for diagnostics and UI decisions.</summary>
public enum UsageStoreFailureKind
{
    InvalidRecord = 0,
    UnsupportedSchema,
    CorruptDatabase,
    DatabaseBusy,
    StorageUnavailable,
    Unknown
}
