namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Immutable immediate-probe or full-campaign view of CPU-versus-Vulkan speed diagnostics.
/// </summary>
public sealed record WhisperSpeedProofDiagnostics
{
    /// <summary>Gets the diagnostic state.</summary>
    public required string State { get; init; }

    public string? ModelId { get; init; }

    /// <summary>
    /// The value keeps its UTC offset, so comparisons across machines use the absolute instant.
    /// </summary>
    public DateTimeOffset? MeasuredAt { get; init; }

    /// <summary>Gets the CPU-versus-Vulkan immediate probe duration.</summary>
    public double? ProbeDurationSeconds { get; init; }

    /// <summary>Gets total CPU wall time in milliseconds.</summary>
    public long? CpuTotalMs { get; init; }

    /// <summary>Gets CPU model initialization time in milliseconds.</summary>
    public long? CpuInitializationMs { get; init; }

    /// <summary>Gets CPU processing time in milliseconds.</summary>
    public long? CpuProcessingMs { get; init; }

    /// <summary>Gets CPU wall time divided by probe audio duration.</summary>
    public double? CpuTotalRealTimeFactor { get; init; }

    /// <summary>Gets total Vulkan wall time in milliseconds.</summary>
    public long? VulkanTotalMs { get; init; }

    /// <summary>Gets Vulkan model initialization time in milliseconds.</summary>
    public long? VulkanInitializationMs { get; init; }

    /// <summary>Gets Vulkan processing time in milliseconds.</summary>
    public long? VulkanProcessingMs { get; init; }

    /// <summary>Gets Vulkan wall time divided by probe audio duration.</summary>
    public double? VulkanTotalRealTimeFactor { get; init; }

    /// <summary>Gets short fixture duration.</summary>
    public double? ShortBenchmarkDurationSeconds { get; init; }

    /// <summary>
    /// Each fixture block repeats the CPU and Vulkan total, initialization and processing split.
    /// Nothing here checks that the parts add up to the total.
    /// </summary>
    public long? CpuShortBenchmarkMs { get; init; }

    public long? CpuShortBenchmarkInitializationMs { get; init; }

    public long? CpuShortBenchmarkProcessingMs { get; init; }

    /// <summary>
    /// This is stored as given, not computed from the fields above. For the total factor, 3,000 ms
    /// over 6 s of probe audio gives 0.5.
    /// </summary>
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

    /// <summary>Gets the continuous fixture duration.</summary>
    public double? ContinuousBenchmarkDurationSeconds { get; init; }

    public long? CpuContinuousBenchmarkMs { get; init; }

    public long? CpuContinuousBenchmarkInitializationMs { get; init; }

    public long? CpuContinuousBenchmarkProcessingMs { get; init; }

    public double? CpuContinuousBenchmarkRealTimeFactor { get; init; }

    public long? VulkanContinuousBenchmarkMs { get; init; }

    public long? VulkanContinuousBenchmarkInitializationMs { get; init; }

    public long? VulkanContinuousBenchmarkProcessingMs { get; init; }

    public double? VulkanContinuousBenchmarkRealTimeFactor { get; init; }

    /// <summary>Gets the model-specific CPU/Vulkan winner.</summary>
    public string? PreferredBackendId { get; init; }

    /// <summary>
    /// This stays null unless set, because the record does not derive it from the timings.
    /// </summary>
    public double? VulkanSpeedupRatio { get; init; }

    public WhisperRuntimeAdapterDiagnostic? VulkanRuntimeAdapterDiagnostic { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// This is the only status member that is not nullable, so an instance built without it holds
    /// the enum's zero value.
    /// </summary>
    public BackendValidationFailureCategory FailureCategory { get; init; }

    /// <summary>Gets the overall campaign state.</summary>
    public WhisperBenchmarkCampaignState? CampaignState { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a view without campaign fixtures enumerates nothing instead of
    /// null. The record's generated equality compares this list by reference, so two views with
    /// equal fixture contents in different list instances are not equal.
    /// </summary>
    public IReadOnlyList<WhisperBackendBenchmarkFixtureResult> FixtureResults { get; init; } = [];
}
