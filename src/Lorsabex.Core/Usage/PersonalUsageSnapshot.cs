namespace Lorsabex.Core.Usage;

/// <summary>
/// Snapshot of locally retained session rows and the aggregate values derived from them.
/// </summary>
public sealed record PersonalUsageSnapshot(
    IReadOnlyList<UsageSessionRecord> Sessions,
    PersonalUsageTotals Totals,
    PersonalUsageReliability Reliability,
    PersonalUsageCompleteness Completeness,
    DateTimeOffset GeneratedAtUtc);
