namespace Lorsabex.Core.Usage;

/// <summary>
/// Detected cumulative counters from the retired local history database.
/// </summary>
public sealed record LegacyUsageMigrationRequest(
    string HistoryDatabasePath,
    long CumulativeWordCount,
    double CumulativeSpeakingDurationSeconds,
    double CumulativeTimeSavedSeconds);

/// <summary>
/// Native, imported and maximum covered totals for one aggregate metric.
/// Carry-forward prevents reports from decreasing due to reliability gaps.
/// </summary>
public sealed record UsageMetricReconciliation(
    string Metric,
    double ImportedValue,
    double NativeValue,
    double CoveredValue,
    double CumulativeValue,
    double CarryForwardValue,
    double DiscrepancyValue);
