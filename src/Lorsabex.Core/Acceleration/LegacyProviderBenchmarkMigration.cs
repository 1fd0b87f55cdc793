/*
 * Turns one legacy Whisper speed result into provider benchmark records. Migrate always builds a
 * CPU record and adds a Vulkan record only when the legacy Vulkan total is present. Both records
 * go through Build, which stamps fixed engine, evidence and runtime labels and copies the caller's
 * model artifact version and power state. Each record's samples come from the four legacy phases
 * via Add, which drops any phase lacking a positive duration and total.
 */
namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Converts a legacy `WhisperBackendSpeedResult` into
/// `ProviderBenchmarkResult` records: one for the CPU provider, and one
/// for the Vulkan provider when a Vulkan total is present.
/// </summary>
public static class LegacyProviderBenchmarkMigration
{
    /// <summary>
    /// The returned list holds one or two entries, CPU first. The artifact version and power flags
    /// are copied unchanged into every record.
    /// </summary>
    public static IReadOnlyList<ProviderBenchmarkResult> Migrate(
        WhisperBackendSpeedResult legacy,
        string modelArtifactVersion,
        bool onAcPower,
        bool batterySaverEnabled)
    {
        // The CPU record is always marked passed with no failure category and no reason, whatever
        // legacy.FailureCategory holds, even if every phase was skipped and its sample list is
        // empty.
        var migrated = new List<ProviderBenchmarkResult>
        {
            Build(
                legacy,
                modelArtifactVersion,
                "cpu",
                BuildCpuSamples(legacy),
                onAcPower,
                batterySaverEnabled,
                passed: true,
                BackendValidationFailureCategory.None,
                failureReason: null)
        };

        // Only the probe-level Vulkan total decides this, so Vulkan phase timings without a Vulkan
        // total produce no Vulkan record.
        if (legacy.VulkanTotalMs.HasValue)
        {
            // The legacy failure category and error message are attached to the Vulkan record
            // only, and it passes only when that category is None.
            migrated.Add(Build(
                legacy,
                modelArtifactVersion,
                "vulkan",
                BuildVulkanSamples(legacy),
                onAcPower,
                batterySaverEnabled,
                passed: legacy.FailureCategory == BackendValidationFailureCategory.None,
                legacy.FailureCategory,
                legacy.ErrorMessage));
        }

        return migrated;
    }

    /// <summary>
    /// A failed record gets a null ActualProviderId, and both the correctness and stability gates
    /// take the same passed value. Any provider id other than exactly "vulkan" gets the CPU runtime
    /// label. CpuFallbackOccurred is always false.
    /// </summary>
    private static ProviderBenchmarkResult Build(
        WhisperBackendSpeedResult legacy,
        string modelArtifactVersion,
        string providerId,
        IReadOnlyList<ProviderBenchmarkSample> samples,
        bool onAcPower,
        bool batterySaverEnabled,
        bool passed,
        BackendValidationFailureCategory failureCategory,
        string? failureReason) => new()
    {
        EvidenceVersion = 1,
        EngineId = "whisper-cpp",
        ModelId = legacy.ModelId,
        ModelArtifactVersion = modelArtifactVersion,
        RequestedProviderId = providerId,
        ActualProviderId = passed ? providerId : null,
        RuntimeVersion = providerId == "vulkan"
            ? "legacy-whisper-vulkan"
            : "legacy-whisper-cpu",
        MeasuredAt = legacy.MeasuredAt,
        Samples = samples,
        PassedCorrectnessGate = passed,
        PassedStabilityGate = passed,
        CpuFallbackOccurred = false,
        OnAcPower = onAcPower,
        BatterySaverEnabled = batterySaverEnabled,
        FailureCategory = failureCategory,
        FailureReason = failureReason,
        CacheKey = legacy.CacheKey
    };

    /// <summary>
    /// The CPU side of <see cref="WhisperBackendSpeedResult"/> records
    /// separate totals per phase (probe, short, medium, continuous) rather
    /// than detailed per-sample timings. The migration translates each
    /// present phase into one sample per phase, preserving total,
    /// initialization, processing, and the backend's reported real-time
    /// factor. A missing initialization time becomes zero, a missing
    /// processing time falls back to the total, and a missing real-time
    /// factor is computed from the total and the audio duration.
    /// </summary>
    private static IReadOnlyList<ProviderBenchmarkSample> BuildCpuSamples(
        WhisperBackendSpeedResult result)
    {
        // Samples are appended in the fixed order probe, short, medium, continuous. The probe
        // phase reads the overall CPU totals rather than a dedicated probe field.
        var samples = new List<ProviderBenchmarkSample>();
        Add(samples, "probe", result.ProbeDurationSeconds,
            result.CpuTotalMs,
            result.CpuInitializationMs,
            result.CpuProcessingMs,
            result.CpuTotalRealTimeFactor);
        Add(samples, "short", result.ShortBenchmarkDurationSeconds,
            result.CpuShortBenchmarkMs,
            result.CpuShortBenchmarkInitializationMs,
            result.CpuShortBenchmarkProcessingMs,
            result.CpuShortBenchmarkRealTimeFactor);
        Add(samples, "medium", result.MediumBenchmarkDurationSeconds,
            result.CpuMediumBenchmarkMs,
            result.CpuMediumBenchmarkInitializationMs,
            result.CpuMediumBenchmarkProcessingMs,
            result.CpuMediumBenchmarkRealTimeFactor);
        Add(samples, "continuous", result.ContinuousBenchmarkDurationSeconds,
            result.CpuContinuousBenchmarkMs,
            result.CpuContinuousBenchmarkInitializationMs,
            result.CpuContinuousBenchmarkProcessingMs,
            result.CpuContinuousBenchmarkRealTimeFactor);
        return samples;
    }

    private static IReadOnlyList<ProviderBenchmarkSample> BuildVulkanSamples(
        WhisperBackendSpeedResult result)
    {
        var samples = new List<ProviderBenchmarkSample>();
        // Mirrors the CPU builder field for field. The audio durations are shared with the CPU
        // side, so the same phase can be skipped for one provider and kept for the other only
        // through its totals.
        Add(samples, "probe", result.ProbeDurationSeconds,
            result.VulkanTotalMs,
            result.VulkanInitializationMs,
            result.VulkanProcessingMs,
            result.VulkanTotalRealTimeFactor);
        Add(samples, "short", result.ShortBenchmarkDurationSeconds,
            result.VulkanShortBenchmarkMs,
            result.VulkanShortBenchmarkInitializationMs,
            result.VulkanShortBenchmarkProcessingMs,
            result.VulkanShortBenchmarkRealTimeFactor);
        Add(samples, "medium", result.MediumBenchmarkDurationSeconds,
            result.VulkanMediumBenchmarkMs,
            result.VulkanMediumBenchmarkInitializationMs,
            result.VulkanMediumBenchmarkProcessingMs,
            result.VulkanMediumBenchmarkRealTimeFactor);
        Add(samples, "continuous", result.ContinuousBenchmarkDurationSeconds,
            result.VulkanContinuousBenchmarkMs,
            result.VulkanContinuousBenchmarkInitializationMs,
            result.VulkanContinuousBenchmarkProcessingMs,
            result.VulkanContinuousBenchmarkRealTimeFactor);
        return samples;
    }

    private static void Add(
        ICollection<ProviderBenchmarkSample> samples,
        string sampleClass,
        double? durationSeconds,
        long? totalMs,
        long? initializationMs,
        long? processingMs,
        double? realTimeFactor)
    {
        // The negated comparison also rejects NaN. A phase is skipped when its duration is null,
        // zero, negative or NaN, or its total is null, zero or negative. For example, a duration
        // of 0 with a total of 800 adds nothing.
        if (durationSeconds is not { } duration || !(duration > 0)
            || totalMs is not { } total || total <= 0)
        {
            return;
        }

        // Each legacy phase becomes a single non-warmup run numbered 1. When no factor was stored,
        // it is total over duration in milliseconds: a total of 1500 ms over 3 s of audio gives
        // 1500 / 3000 = 0.5.
        samples.Add(new ProviderBenchmarkSample
        {
            SampleClass = sampleClass,
            IsWarmup = false,
            RunNumber = 1,
            AudioDurationSeconds = duration,
            InitializationMs = initializationMs ?? 0,
            ProcessingMs = processingMs ?? total,
            TotalMs = total,
            RealTimeFactor = realTimeFactor ?? (total / (duration * 1000.0))
        });
    }
}
