namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Hardware device descriptor with classification metadata for memory budget calculations.
/// Immutable — safe to share across threads.
/// </summary>
public sealed class HardwareAdapter
{
    public required string Name { get; init; }
    public required string Vendor { get; init; }
    public string? VendorId { get; init; }
    public string? DeviceId { get; init; }
    public string? DriverVersion { get; init; }
    /// <summary>
    /// Only Name, Vendor, DedicatedVramBytes and SupportsDx12 must be set. Every identifier here
    /// may be null.
    /// </summary>
    public string? LocalInstanceKey { get; init; }

    /// <summary>
    /// Whether the GPU shares system memory. Tri-state so that unknown classification
    /// is not conflated with a known discrete adapter.
    /// </summary>
    public bool? IsIntegrated { get; init; }
    /// <summary>
    /// Both classification strings are copied into the budget result. A null source becomes
    /// "unavailable" and a null confidence becomes "low".
    /// </summary>
    public string? IntegrationClassificationSource { get; init; }
    public string? IntegrationClassificationConfidence { get; init; }

    /// <summary>Dedicated VRAM in bytes. 0 when no dedicated memory is reported.</summary>
    public required long DedicatedVramBytes { get; init; }

    /// <summary>
    /// Shared system memory the adapter can use, in bytes. Null when shared capacity is unknown.
    /// </summary>
    public long? SharedSystemMemoryBytes { get; init; }
    public required bool SupportsDx12 { get; init; }
}
