/*
 * Sorts completed sessions into short, medium and long duration buckets and returns a period with
 * counts, exact percentages and whole-number display percentages. Calculate reads each session's
 * canonical duration, counts it into a bucket or marks it excluded, and then builds one segment
 * per category. The display values are filled by a largest-remainder pass, so they total 100
 * whenever any session is eligible.
 */
namespace Lorsabex.Core.Usage;

/// <summary>
/// One fixed manual-duration segment.
/// </summary>
/// <param name="Percentage">Unrounded count / eligible sessions.</param>
/// <param name="DisplayPercentage">Rounded largest-remainder display value.</param>
public sealed record SessionCompositionSegment(
    SessionDurationCategory Category,
    int SessionCount,
    double Percentage,
    int DisplayPercentage);

/// <summary>
/// The immutable manual-session aggregate. Percentages use unrounded values;
/// display percentages are rounded separately with a stable tie order.
/// </summary>
public sealed record SessionCompositionPeriod(
    int EligibleSessionCount,
    int ExcludedSessionCount,
    IReadOnlyList<SessionCompositionSegment> Segments)
{
    public bool HasEligibleSessions => EligibleSessionCount > 0;

    /// <summary>
    /// Single throws if the category is missing or appears twice; Calculate always emits each of
    /// the three categories exactly once.
    /// </summary>
    public SessionCompositionSegment GetSegment(SessionDurationCategory category) =>
        Segments.Single(segment => segment.Category == category);
}

/// <summary>
/// Aggregates only manual sessions that ended completed. Short is
/// `0–&lt;60s`, medium `60–300s`, long `&gt;300s`. Callers pass the
/// immutable local-period records; this type only reads already
/// projected sessions.
/// </summary>
public static class SessionCompositionCalculator
{
    public const double ShortSessionMaximumSecondsExclusive = 60d;
    public const double MediumSessionMaximumSecondsInclusive = 300d;

    public static SessionCompositionPeriod Calculate(
        IEnumerable<UsageSessionRecord> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        var counts = new Dictionary<SessionDurationCategory, int>
        {
            [SessionDurationCategory.Short] = 0,
            [SessionDurationCategory.Medium] = 0,
            [SessionDurationCategory.Long] = 0,
        };
        var excluded = 0;
        foreach (var session in sessions)
        {
            // Sessions that did not complete are dropped without being counted anywhere. Only
            // completed sessions without a usable duration add to the excluded total.
            if (session.Outcome != UsageSessionOutcome.Completed
                || GetCanonicalDuration(session) is not { } duration)
            {
                if (session.Outcome == UsageSessionOutcome.Completed)
                {
                    excluded++;
                }

                continue;
            }

            counts[GetCategory(duration)]++;
        }

        var eligible = counts.Values.Sum();
        var displayPercentages = AllocateDisplayPercentages(counts, eligible);
        SessionCompositionSegment CreateSegment(SessionDurationCategory category)
        {
            var count = counts[category];
            // An empty period reports 0 instead of dividing by zero and producing NaN.
            var percentage = eligible == 0 ? 0 : count * 100d / eligible;
            return new(category, count, percentage, displayPercentages[category]);
        }

        // Segments are always ordered Short, Medium, Long regardless of dictionary enumeration
        // order.
        return new(eligible, excluded, new[]
        {
            CreateSegment(SessionDurationCategory.Short),
            CreateSegment(SessionDurationCategory.Medium),
            CreateSegment(SessionDurationCategory.Long),
        });
    }

    /// <summary>
    /// 59.9 is Short, both 60 and 300 are Medium, and 300.5 is Long.
    /// </summary>
    public static SessionDurationCategory GetCategory(double durationSeconds) =>
        durationSeconds < ShortSessionMaximumSecondsExclusive ? SessionDurationCategory.Short
        : durationSeconds <= MediumSessionMaximumSecondsInclusive ? SessionDurationCategory.Medium
        : SessionDurationCategory.Long;

    /// <summary>
    /// Active speech time takes precedence, with captured audio time as the fallback. Null, zero,
    /// negative, NaN and infinite values are all unusable, so a session with neither usable value
    /// yields null.
    /// </summary>
    private static double? GetCanonicalDuration(UsageSessionRecord session)
    {
        if (IsPositiveFinite(session.ActiveSpeechDurationSeconds))
        {
            return session.ActiveSpeechDurationSeconds;
        }

        return IsPositiveFinite(session.CapturedAudioDurationSeconds)
            ? session.CapturedAudioDurationSeconds
            : null;
    }

    private static bool IsPositiveFinite(double? value) =>
        value is > 0 && double.IsFinite(value.Value);

    private static IReadOnlyDictionary<SessionDurationCategory, int> AllocateDisplayPercentages(
        IReadOnlyDictionary<SessionDurationCategory, int> counts,
        int total)
    {
        var display = counts.Keys.ToDictionary(category => category, _ => 0);
        // With no eligible sessions, every display value stays 0 and the total is 0, not 100.
        if (total == 0)
        {
            return display;
        }

        var segments = counts
            .Select(pair => new
            {
                pair.Key,
                Exact = pair.Value * 100d / total,
            })
            .Select(item => new
            {
                item.Key,
                Floor = (int)Math.Floor(item.Exact),
                Remainder = item.Exact - Math.Floor(item.Exact),
            })
            .OrderByDescending(item => item.Remainder)
            .ThenBy(item => item.Key)
            .ToArray();
        foreach (var segment in segments)
        {
            display[segment.Key] = segment.Floor;
        }

        // For counts 1, 1, 1, each exact value is 33.33, so each floor is 33 and the sum is 99.
        // That leaves 1 point, and the tie order gives it to Short, producing 34, 33, 33.
        var remaining = 100 - display.Values.Sum();
        for (var index = 0; index < remaining; index++)
        {
            display[segments[index].Key]++;
        }

        return display;
    }
}
