/*
 * Holds the outcome of a benchmark that times one model on the CPU and on other backends. The
 * outer record carries run metadata, the audio fixtures, the aggregate samples per backend and the
 * error details. The nested record holds the same kind of figures for one fixture. Both records
 * are init-only data that compute nothing, so the speedups, the preferred backend and the
 * selection basis must be set by whatever code creates them.
 */
using System;
using System.Collections.Generic;

namespace Lorsabex.Core.Acceleration;

/// <summary>Result of comparing CPU and Vulkan with the same real model run.</summary>
public sealed record ComparativeBackendBenchmarkResult
{
    public required string ModelId { get; init; }

    public required string ActiveBackendId { get; init; }

    public required DateTimeOffset MeasuredAt { get; init; }

    public required double DurationSeconds { get; init; }

    /// <summary>
    /// Defaults to an empty array, so readers can enumerate without a null check when no fixtures
    /// were recorded.
    /// </summary>
    public IReadOnlyList<BenchmarkAudioFixture> AudioFixtures { get; init; } =
        Array.Empty<BenchmarkAudioFixture>();

    public IReadOnlyList<ComparativeBackendFixtureResult> FixtureResults { get; init; } =
        Array.Empty<ComparativeBackendFixtureResult>();

    public BenchmarkTimingSample? Cpu { get; init; }

    public BenchmarkTimingSample? ActiveBackend { get; init; }

    public BenchmarkTimingSample? Vulkan { get; init; }

    /// <summary>
    /// The default dictionary ignores case when it compares keys, so "Vulkan" and "vulkan" find the
    /// same entry. A dictionary supplied through init keeps its own comparer instead.
    /// </summary>
    public IReadOnlyDictionary<string, BenchmarkTimingSample> Backends { get; init; } =
        new Dictionary<string, BenchmarkTimingSample>(StringComparer.OrdinalIgnoreCase);

    public string? PreferredBackendId { get; init; }

    public double? SpeedupVsCpu { get; init; }

    public double? VulkanSpeedupVsCpu { get; init; }

    /// <summary>
    /// Stays "not-measured" unless an initializer sets another basis.
    /// </summary>
    public string SelectionBasis { get; init; } = "not-measured";

    public string? VulkanErrorMessage { get; init; }

    public BackendValidationFailureCategory? VulkanFailureCategory { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Unlike the nullable Vulkan category, this one cannot be null, so when it is left unset it
    /// takes the enum's default value.
    /// </summary>
    public BackendValidationFailureCategory FailureCategory { get; init; }
}

/// <summary>Same-run CPU/backend measurement for one real audio fixture.</summary>
public sealed record ComparativeBackendFixtureResult
{
    public required BenchmarkAudioFixture Fixture { get; init; }

    public required BenchmarkTimingSample Cpu { get; init; }

    /// <summary>
    /// Required, while the sample lists below default to empty, so a result may carry one timing
    /// per backend without any sample list.
    /// </summary>
    public required BenchmarkTimingSample ActiveBackend { get; init; }

    public BenchmarkTimingSample? Vulkan { get; init; }

    public IReadOnlyList<BenchmarkTimingSample> CpuSamples { get; init; } =
        Array.Empty<BenchmarkTimingSample>();

    public IReadOnlyList<BenchmarkTimingSample> ActiveBackendSamples { get; init; } =
        Array.Empty<BenchmarkTimingSample>();

    public IReadOnlyList<BenchmarkTimingSample> VulkanSamples { get; init; } =
        Array.Empty<BenchmarkTimingSample>();

    public IReadOnlyDictionary<string, BenchmarkTimingSample> Backends { get; init; } =
        new Dictionary<string, BenchmarkTimingSample>(StringComparer.OrdinalIgnoreCase);

    public string? PreferredBackendId { get; init; }

    public double? SpeedupVsCpu { get; init; }

    public double? VulkanSpeedupVsCpu { get; init; }

    public string SelectionBasis { get; init; } = "not-measured";

    public string? VulkanErrorMessage { get; init; }

    public BackendValidationFailureCategory? VulkanFailureCategory { get; init; }
}
