/*
 * Immutable description of one GPU; name, vendor, dedicated memory size, memory class and DX12
 * support must be set, while identifiers, driver and integration details stay null when not
 * supplied.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record GpuDiagnosticsSummary
{
    public required string Name { get; init; }
    public required string Vendor { get; init; }
    public string? VendorId { get; init; }
    public string? DeviceId { get; init; }
    public string? DriverVersion { get; init; }
    public bool? IsIntegrated { get; init; }
    public string? IntegrationClassificationSource { get; init; }
    public string? IntegrationClassificationConfidence { get; init; }
    public required long DedicatedVramBytes { get; init; }
    public long? SharedSystemMemoryBytes { get; init; }
    public required string MemoryClass { get; init; }
    public required bool SupportsDx12 { get; init; }
}
