/*
 * Immutable policy-origin record; Source is required, and DefaultAction is "allow" unless an
 * initializer sets it.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record AccelerationPolicyProvenance
{
    public required string Source { get; init; }
    public int? PolicyVersion { get; init; }
    public int? SchemaVersion { get; init; }
    public string DefaultAction { get; init; } = "allow";
    public bool WasCachedPolicyUsed { get; init; }
}
