namespace Lorsabex.Core.Usage;

/// <summary>
/// Loaded usage ledger paired with the reliability state of its source.
/// </summary>
public sealed record PersonalUsageRepositorySnapshot(
    IReadOnlyList<UsageSessionRecord> Sessions,
    PersonalUsageTotals Totals,
    PersonalUsageReliability Reliability);
