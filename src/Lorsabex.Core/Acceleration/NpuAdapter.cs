/*
 * Describes one detected NPU by name and vendor, with optional device id and driver version.
 */
namespace Lorsabex.Core.Acceleration;

/// <summary>
/// NPU hardware descriptor.
/// </summary>
public sealed class NpuAdapter
{
    public required string Name { get; init; }
    public required string Vendor { get; init; }
    public string? DeviceId { get; init; }
    public string? DriverVersion { get; init; }
}
