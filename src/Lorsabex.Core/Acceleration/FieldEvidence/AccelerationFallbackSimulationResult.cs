/*
 * Holds, as an immutable record, the outcome of one fallback simulation scenario, keeping both the
 * expected and the simulated backend id; all seven members are required, so each must be set at
 * construction.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorsabex.Core.Acceleration.FieldEvidence;

public sealed record AccelerationFallbackSimulationResult
{
    public required string ScenarioId { get; init; }
    public required string Trigger { get; init; }
    public required string ExpectedBackendId { get; init; }
    public required string SimulatedBackendId { get; init; }
    public required bool FallbackUsed { get; init; }
    public required bool Passed { get; init; }
    public required string Reason { get; init; }
}
