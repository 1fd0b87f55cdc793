/*
 * Enumerations for a dashboard KPI trend: its direction, whether higher or lower counts as
 * positive, its availability state, its change unit and its display tone.
 */
namespace Lorsabex.Core.Usage;

public enum KpiTrendDirection
{
    Up = 0,
    Down,
    Unchanged
}

public enum KpiTrendSemantic
{
    HigherIsPositive = 0,
    LowerIsPositive,
    Informational
}

public enum KpiTrendState
{
    Available = 0,
    NewActivity,
    NoActivity,
    InsufficientData
}

public enum KpiTrendChangeKind
{
    RelativePercent = 0,
    Absolute,
    PercentagePoints
}

public enum KpiTrendTone
{
    Positive = 0,
    Negative,
    Informational
}
