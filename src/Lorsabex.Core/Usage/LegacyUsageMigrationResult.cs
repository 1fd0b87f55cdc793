namespace Lorsabex.Core.Usage;

/// <summary>
/// Reports the outcome of the legacy local usage migration.
/// </summary>
public sealed record LegacyUsageMigrationResult(
    bool AlreadyCompleted,
    int ImportedCount,
    int SkippedCount,
    IReadOnlyList<UsageMetricReconciliation> Reconciliations);
