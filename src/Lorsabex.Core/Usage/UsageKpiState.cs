/*
 * Turns a card's current and previous values into a trend made of a state, a direction, a tone and
 * an optional change. Calculate checks its cases in a fixed order: missing or non-finite values,
 * then both zero, then a zero previous value, and only then the change. This order means the
 * change is never computed with a zero divisor.
 */
namespace Lorsabex.Core.Usage;

/// <summary>
/// A fixed card definition. Every trend mathematics rule other than the exact
/// current/previous key match is supplied explicitly by the accepted contract.
/// </summary>
public sealed record KpiDefinition(
    string Name,
    KpiTrendSemantic Semantic,
    KpiTrendChangeKind ChangeKind,
    string Unit = "");

/// <summary>
/// Change is null when there is no comparable previous value, and 0 when both values are zero.
/// </summary>
public sealed record KpiTrend(
    KpiTrendState State,
    KpiTrendDirection Direction,
    KpiTrendTone Tone,
    double? Change);

/// <summary>
/// Computes the exact per-card trend contract. Missing and non-finite values
/// suppress the comparison and never become a change.
/// </summary>
public static class KpiTrendCalculator
{
    public static KpiTrend Calculate(
        KpiDefinition definition,
        double? current,
        double? previous)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (!current.HasValue || !previous.HasValue ||
            !double.IsFinite(current.Value) || !double.IsFinite(previous.Value))
        {
            return new(
                KpiTrendState.InsufficientData,
                KpiTrendDirection.Unchanged,
                KpiTrendTone.Informational,
                null);
        }

        if (current.Value == 0 && previous.Value == 0)
        {
            return new(
                KpiTrendState.NoActivity,
                KpiTrendDirection.Unchanged,
                KpiTrendTone.Informational,
                0);
        }

        // Current is non-zero here, so a relative change is undefined and the change stays null;
        // the direction is Up whatever the sign of current.
        if (previous.Value == 0)
        {
            return new(
                KpiTrendState.NewActivity,
                KpiTrendDirection.Up,
                Tone(definition.Semantic, KpiTrendDirection.Up),
                null);
        }

        // Dividing by the absolute value keeps the sign meaningful when previous is negative:
        // previous -50 and current -25 give 25 / 50 * 100 = 50, which is Up.
        var change = definition.ChangeKind == KpiTrendChangeKind.RelativePercent
            ? (current.Value - previous.Value) / Math.Abs(previous.Value) * 100
            : current.Value - previous.Value;
        var direction = change > 0 ? KpiTrendDirection.Up
            : change < 0 ? KpiTrendDirection.Down
            : KpiTrendDirection.Unchanged;
        return new(
            KpiTrendState.Available,
            direction,
            Tone(definition.Semantic, direction),
            change);
    }

    /// <summary>
    /// An Unchanged direction or an Informational semantic is always Informational. Otherwise the
    /// tone is Positive when HigherIsPositive matches an Up direction, or when any other semantic
    /// matches Down.
    /// </summary>
    private static KpiTrendTone Tone(KpiTrendSemantic semantic, KpiTrendDirection direction) =>
        semantic == KpiTrendSemantic.Informational || direction == KpiTrendDirection.Unchanged
            ? KpiTrendTone.Informational
            : (semantic == KpiTrendSemantic.HigherIsPositive)
                == (direction == KpiTrendDirection.Up)
                    ? KpiTrendTone.Positive
                    : KpiTrendTone.Negative;
}
