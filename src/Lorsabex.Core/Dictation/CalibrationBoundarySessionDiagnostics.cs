namespace Lorsabex.Core.Dictation;

using System;
using System.Collections.Generic;

/// <summary>
/// Read-only aggregate for one calibration session's concurrency diagnostics.
/// Logical sample counts are not reduced by exact cross-phase transcript duplicates;
/// distinct counts are computed per sample and then summed across samples.
/// </summary>
public sealed record CalibrationBoundarySessionDiagnostics(
    int HumanSamplesProcessed,
    int AcceptedHumanSamples,
    int ProfileAttemptCount,
    int ProfileSuccessCount,
    int ProfileFailureCount,
    int ProfileCancellationCount,
    int NonBlankTranscriptCount,
    int DistinctTranscriptCount,
    int SamplesWithAdditionalDiscovery,
    int AdditionalDistinctTranscriptCount,
    TimeSpan TotalAsrDuration,
    TimeSpan TotalProcessingDuration,
    IReadOnlyList<CalibrationBoundaryProfileDiagnostics> Profiles)
{
    /// <summary>Average ASR duration for one independent profile attempt.</summary>
    public double AverageAsrDurationMilliseconds =>
        this.ProfileAttemptCount is 0
            ? 0
            : this.TotalAsrDuration.TotalMilliseconds / this.ProfileAttemptCount;

    /// <summary>Average wall-clock time needed to process one completed sample.</summary>
    public double AverageProcessingDurationMilliseconds =>
        this.HumanSamplesProcessed is 0
            ? 0
            : this.TotalProcessingDuration.TotalMilliseconds / this.HumanSamplesProcessed;
}
