/*
 * Summarizes one acceleration field test run as an immutable record: its start and completion
 * times, whether validation, benchmark and fallback simulation were requested, each one's state,
 * and optional nested results that include the activation-decision and fallback-simulation
 * records.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorsabex.Core.Acceleration.FieldEvidence;

public sealed record AccelerationFieldTestExecution
{
    public required string State { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required DateTimeOffset CompletedAtUtc { get; init; }
    public required bool ValidationRequested { get; init; }
    public required bool BenchmarkRequested { get; init; }
    public required bool FallbackSimulationRequested { get; init; }
    public required string ValidationState { get; init; }
    public required string BenchmarkState { get; init; }
    public string? BenchmarkMode { get; init; }
    public string? BenchmarkSkipReason { get; init; }
    public ComparativeBackendBenchmarkResult? ComparativeBenchmark { get; init; }
    /// <summary>
    /// The list members default to empty collections rather than null, so readers can enumerate
    /// them even when an initializer leaves them unset.
    /// </summary>
    public IReadOnlyList<ProviderBenchmarkResult> ProviderBenchmarks { get; init; } = [];
    public required string FallbackSimulationState { get; init; }
    public AccelerationActivationDecisionRecord? ActivationDecision { get; init; }
    public IReadOnlyList<AccelerationFallbackSimulationResult> FallbackSimulationResults { get; init; } = [];
    public IReadOnlyList<string> PartialFailures { get; init; } = [];
}
