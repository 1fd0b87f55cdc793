/*
 * Immutable NPU description; Name and Vendor are required, the rest default to null.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record NpuDiagnosticsSummary
{
    public required string Name { get; init; }
    public required string Vendor { get; init; }
    public string? DeviceId { get; init; }
    public string? DriverVersion { get; init; }
}
