/*
 * Holds one model's benchmark outcome as an immutable record whose members are set once in an
 * object initializer. Members marked required must be assigned there or the code will not compile;
 * every nullable timing or ratio may be left null. CPU and Vulkan figures repeat across a full run
 * and short, medium and continuous runs, each with a total, initialization and processing time
 * plus a ratio. Record equality compares all members by value.
 */
namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Persistent benchmark result for a Whisper model across CPU, Vulkan, and adapter diagnostic passes.
/// </summary>
public sealed record WhisperBackendSpeedResult
{
    public required string ModelId { get; init; }

    public required DateTimeOffset MeasuredAt { get; init; }

    public double? ProbeDurationSeconds { get; init; }

    /// <summary>
    /// This is the only required timing, and it is non-nullable, so a result always carries a CPU
    /// total even when every Vulkan figure is null.
    /// </summary>
    public required long CpuTotalMs { get; init; }

    public long? CpuInitializationMs { get; init; }

    public long? CpuProcessingMs { get; init; }

    public double? CpuTotalRealTimeFactor { get; init; }

    public long? VulkanTotalMs { get; init; }

    public long? VulkanInitializationMs { get; init; }

    public long? VulkanProcessingMs { get; init; }

    public double? VulkanTotalRealTimeFactor { get; init; }

    /// <summary>
    /// Each run group has its own duration, kept separate from ProbeDurationSeconds, so the figures
    /// in one group are not measured against another group's length.
    /// </summary>
    public double? ShortBenchmarkDurationSeconds { get; init; }

    public long? CpuShortBenchmarkMs { get; init; }

    public long? CpuShortBenchmarkInitializationMs { get; init; }

    public long? CpuShortBenchmarkProcessingMs { get; init; }

    public double? CpuShortBenchmarkRealTimeFactor { get; init; }

    public long? VulkanShortBenchmarkMs { get; init; }

    public long? VulkanShortBenchmarkInitializationMs { get; init; }

    public long? VulkanShortBenchmarkProcessingMs { get; init; }

    public double? VulkanShortBenchmarkRealTimeFactor { get; init; }

    public double? MediumBenchmarkDurationSeconds { get; init; }

    public long? CpuMediumBenchmarkMs { get; init; }

    public long? CpuMediumBenchmarkInitializationMs { get; init; }

    public long? CpuMediumBenchmarkProcessingMs { get; init; }

    public double? CpuMediumBenchmarkRealTimeFactor { get; init; }

    public long? VulkanMediumBenchmarkMs { get; init; }

    public long? VulkanMediumBenchmarkInitializationMs { get; init; }

    public long? VulkanMediumBenchmarkProcessingMs { get; init; }

    public double? VulkanMediumBenchmarkRealTimeFactor { get; init; }

    public double? ContinuousBenchmarkDurationSeconds { get; init; }

    public long? CpuContinuousBenchmarkMs { get; init; }

    public long? CpuContinuousBenchmarkInitializationMs { get; init; }

    public long? CpuContinuousBenchmarkProcessingMs { get; init; }

    public double? CpuContinuousBenchmarkRealTimeFactor { get; init; }

    public long? VulkanContinuousBenchmarkMs { get; init; }

    public long? VulkanContinuousBenchmarkInitializationMs { get; init; }

    public long? VulkanContinuousBenchmarkProcessingMs { get; init; }

    public double? VulkanContinuousBenchmarkRealTimeFactor { get; init; }

    public required string PreferredBackendId { get; init; }

    /// <summary>
    /// This value is required but is not computed here; whoever builds the record supplies it
    /// alongside PreferredBackendId.
    /// </summary>
    public required double VulkanSpeedupRatio { get; init; }

    public WhisperRuntimeAdapterDiagnostic VulkanRuntimeAdapterDiagnostic { get; init; }

    /// <summary>
    /// This has no default, so it stays null unless the initializer sets it.
    /// </summary>
    public string ErrorMessage { get; init; }

    public BackendValidationFailureCategory FailureCategory { get; init; }

    public WhisperBenchmarkCampaignState CampaignState { get; init; }

    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check unless null is
    /// assigned explicitly. Record equality compares this list by reference, so equal contents held
    /// in different instances make two results unequal.
    /// </summary>
    public IReadOnlyList<WhisperBackendBenchmarkFixtureResult> FixtureResults { get; init; }
        = Array.Empty<WhisperBackendBenchmarkFixtureResult>();

    public required ValidationCacheKey CacheKey { get; init; }
}
