/*
 * Turns one DictationMetrics record into display-ready strings for comparing dictation performance
 * across sessions. FromMetrics formats numbers with the invariant culture and puts placeholder
 * text ("-", "unknown", "provider default") where a value is absent, while FormatBytes renders the
 * memory delta as signed KiB or MiB.
 */
using System.Globalization;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class DictationPerformanceComparisonRow
{
    public required string SessionId { get; init; }
    public required string Timestamp { get; init; }
    public required string BackendId { get; init; }
    public required string Engine { get; init; }
    public required string InferenceThreads { get; init; }
    public required string RealTimeFactor { get; init; }
    public required string CpuUsage { get; init; }
    public required string WorkingSetDelta { get; init; }
    public required string DecodeAttemptCount { get; init; }
    public required string RepetitionRecovery { get; init; }
    public required string Outcome { get; init; }

    /// <summary>
    /// The start time is converted to local time before formatting. Missing CPU milliseconds print
    /// as 0 when a CPU percent exists, and a decode count of zero or below shows as "1". "Applied"
    /// wins over "Attempted" when both recovery flags are set.
    /// </summary>
    public static DictationPerformanceComparisonRow FromMetrics(DictationMetrics metrics) =>
        new()
        {
            SessionId = metrics.DictationSessionId,
            Timestamp = metrics.SessionStartTs.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            BackendId = string.IsNullOrWhiteSpace(metrics.BackendId) ? "unknown" : metrics.BackendId,
            Engine = metrics.EngineName,
            InferenceThreads = metrics.ConfiguredInferenceThreads?.ToString(CultureInfo.InvariantCulture)
                ?? "provider default",
            RealTimeFactor = metrics.ProcessedAudioRealTimeFactor is { } realTimeFactor
                ? realTimeFactor.ToString("0.00", CultureInfo.InvariantCulture)
                : "-",
            CpuUsage = metrics.NormalizedProcessCpuPercent is { } percent
                ? $"{percent:0.0}% ({metrics.ProcessCpuMs ?? 0d:0} ms)"
                : "-",
            WorkingSetDelta = metrics.WorkingSetDeltaBytes is { } delta
                ? FormatBytes(delta)
                : "-",
            DecodeAttemptCount = Math.Max(1, metrics.DecodeAttemptCount)
                .ToString(CultureInfo.InvariantCulture),
            RepetitionRecovery = metrics.RepetitionRecoveryApplied
                ? "Applied"
                : metrics.RepetitionRecoveryAttempted
                ? "Attempted; primary retained"
                : "Not needed",
            Outcome = metrics.Outcome
        };

    /// <summary>
    /// Switches to MiB at exactly 1 MiB: 1572864 gives "+1.5 MiB", -2048 gives "-2.0 KiB", and zero
    /// gives "+0.0 KiB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Casting to double before Math.Abs avoids the OverflowException that
        // Math.Abs(long.MinValue) would throw.
        var magnitude = Math.Abs((double)bytes);
        var sign = bytes < 0 ? "-" : "+";
        return magnitude >= 1024d * 1024d
            ? $"{sign}{magnitude / (1024d * 1024d):0.0} MiB"
            : $"{sign}{magnitude / 1024d:0.0} KiB";
    }
}
