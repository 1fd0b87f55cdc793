using System;
using System.Collections.Generic;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Identity and per-request thresholds used when evaluating the runtime
/// performance of a backend execution.
/// </summary>
public sealed record BackendRuntimePerformanceContext
{
    /// <summary>Capability identifier.</summary>
    public required string CapabilityId { get; init; }

    /// <summary>Backend identifier.</summary>
    public required string BackendId { get; init; }

    /// <summary>Model identity, if applicable.</summary>
    public string? ModelId { get; init; }

    /// <summary>True while an acceleration trial is active.</summary>
    public bool TrialActive { get; init; }

    /// <summary>Engine initialization duration in milliseconds.</summary>
    public long? EngineInitializationMs { get; init; }

    /// <summary>First-result threshold in milliseconds.</summary>
    public long? FirstResultThresholdMs { get; init; }

    /// <summary>Total-time threshold in milliseconds.</summary>
    public long? TotalTranscriptionThresholdMs { get; init; }

    /// <summary>Real-time-factor threshold for processed audio.</summary>
    public double? ProcessedRtfThreshold { get; init; }

    /// <summary>Boundary in seconds below which processed audio counts as short.</summary>
    public double? ShortProcessedAudioThresholdSeconds { get; init; }

    /// <summary>Total-time threshold in milliseconds for short audio.</summary>
    public long? ShortTranscriptionThresholdMs { get; init; }
}

/// <summary>
/// Performance-only record scoped by CapabilityId, backend, and model.
/// </summary>
public sealed record BackendRuntimePerformanceResult
{
    /// <summary>Capability identifier.</summary>
    public required string CapabilityId { get; init; }

    /// <summary>Backend identifier.</summary>
    public required string BackendId { get; init; }

    /// <summary>Model identity, if applicable.</summary>
    public string? ModelId { get; init; }

    /// <summary>True when the performance thresholds are met.</summary>
    public required bool Passed { get; init; }

    /// <summary>Time of the measurement.</summary>
    public required DateTimeOffset MeasuredAt { get; init; }

    /// <summary>Engine initialization duration.</summary>
    public long? EngineInitializationMs { get; init; }

    /// <summary>Observed wall-clock duration until the first transcript result.</summary>
    public long? FirstResultMs { get; init; }

    /// <summary>Observed wall-clock duration for the whole measured request.</summary>
    public long? TotalTranscriptionMs { get; init; }

    /// <summary>First-result threshold.</summary>
    public long? FirstResultThresholdMs { get; init; }

    /// <summary>Total-time threshold.</summary>
    public long? TotalTranscriptionThresholdMs { get; init; }

    /// <summary>Failure description, if any.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Additional key/value details of the measurement.</summary>
    public IReadOnlyDictionary<string, string>? Context { get; init; }
}
