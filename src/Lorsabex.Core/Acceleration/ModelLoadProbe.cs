/*
 * Holds the outcome of one model-load probe. It records the requested and actual provider, whether
 * initialization and inference succeeded, fallback, timeout and cancellation flags, optional
 * memory readings, the failure category and reason, and when the probe ran.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record ModelLoadProbeResult
{
    public required string EngineId { get; init; }
    public required string ModelId { get; init; }
    public required string ModelArtifactVersion { get; init; }
    public required string RequestedProviderId { get; init; }
    public string? ActualProviderId { get; init; }
    public string? DeviceId { get; init; }
    public required bool InitializationSucceeded { get; init; }
    public required bool InferenceSucceeded { get; init; }
    public bool CpuFallbackOccurred { get; init; }
    public bool TimedOut { get; init; }
    public bool Cancelled { get; init; }
    public long? PeakProcessWorkingSetBytes { get; init; }
    public long? ProviderMemoryBeforeBytes { get; init; }
    public long? ProviderMemoryAfterBytes { get; init; }
    public BackendValidationFailureCategory FailureCategory { get; init; }
    public string? FailureReason { get; init; }
    public DateTimeOffset ProbedAt { get; init; }
    /// <summary>
    /// Without an initializer value this stays null despite its non-nullable type.
    /// </summary>
    public ValidationCacheKey CacheKey { get; init; } = default!;
}
