namespace Lorsabex.Core.Acceleration;

using System;

/// <summary>
/// Describes one GPU compatibility rule.
/// </summary>
public sealed record AccelerationCompatibilityRule
{
    /// <summary>
    /// Gets the rule identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets a value indicating whether this rule is enabled.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Gets the action that should be taken when the rule matches.
    /// </summary>
    public required string Action { get; init; }

    /// <summary>
    /// Gets the required backend identifier.
    /// </summary>
    public string? BackendId { get; init; }

    /// <summary>
    /// Gets the compatibility reason.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Gets the rollout percentage.
    /// </summary>
    public int RolloutPercentage { get; init; } = 100;

    /// <summary>
    /// Gets the target-matching criteria.
    /// </summary>
    public AccelerationCompatibilityMatch Match { get; init; } = new();

    /// <summary>
    /// Gets the Whisper adapter selection policy.
    /// </summary>
    public WhisperAdapterSelectionPolicy? WhisperAdapterSelection { get; init; }
}

/// <summary>
/// Describes policy for selecting a DirectX adapter for Whisper.
/// </summary>
public sealed record WhisperAdapterSelectionPolicy
{
    /// <summary>
    /// Gets the Whisper backend identifier.
    /// </summary>
    public string? BackendId { get; init; }

    /// <summary>
    /// Gets the target adapter name.
    /// </summary>
    public string? AdapterName { get; init; }

    /// <summary>
    /// Gets the vendor name.
    /// </summary>
    public string? Vendor { get; init; }

    /// <summary>
    /// Gets the PCI vendor identifier.
    /// </summary>
    public string? VendorId { get; init; }

    /// <summary>
    /// Gets the PCI device identifier.
    /// </summary>
    public string? DeviceId { get; init; }

    /// <summary>
    /// Gets the driver version.
    /// </summary>
    public string? DriverVersion { get; init; }
}

/// <summary>
/// Describes environment conditions for compatibility-rule matching.
/// </summary>
public sealed record AccelerationCompatibilityMatch
{
    /// <summary>
    /// Gets the acceleration capability identifier.
    /// </summary>
    public string? CapabilityId { get; init; }

    /// <summary>
    /// Gets the backend identifier.
    /// </summary>
    public string? BackendId { get; init; }

    /// <summary>
    /// Gets the GPU vendor.
    /// </summary>
    public string? GpuVendor { get; init; }

    /// <summary>
    /// Gets a GPU-name substring.
    /// </summary>
    public string? GpuNameContains { get; init; }

    /// <summary>
    /// Gets the PCI vendor identifier.
    /// </summary>
    public string? GpuVendorId { get; init; }

    /// <summary>
    /// Gets the PCI device identifier.
    /// </summary>
    public string? GpuDeviceId { get; init; }

    /// <summary>
    /// Gets the minimum driver version inclusive.
    /// </summary>
    public string? DriverVersionMin { get; init; }

    /// <summary>
    /// Gets the maximum driver version exclusive.
    /// </summary>
    public string? DriverVersionMaxExclusive { get; init; }

    /// <summary>
    /// Gets the minimum OS build inclusive.
    /// </summary>
    public int? OsBuildMin { get; init; }

    /// <summary>
    /// Gets the maximum OS build exclusive.
    /// </summary>
    public int? OsBuildMaxExclusive { get; init; }

    /// <summary>
    /// Gets the minimum application version inclusive.
    /// </summary>
    public string? AppVersionMin { get; init; }

    /// <summary>
    /// Gets the maximum application version exclusive.
    /// </summary>
    public string? AppVersionMaxExclusive { get; init; }

    /// <summary>
    /// Gets the model engine identifier.
    /// </summary>
    public string? ModelEngineId { get; init; }

    /// <summary>
    /// Gets the model identifier.
    /// </summary>
    public string? ModelId { get; init; }

    /// <summary>
    /// Gets the model artifact version.
    /// </summary>
    public string? ModelArtifactVersion { get; init; }

    /// <summary>
    /// Gets the model artifact SHA256.
    /// </summary>
    public string? ModelArtifactSha256 { get; init; }

    /// <summary>
    /// Gets the minimum provider runtime version inclusive.
    /// </summary>
    public string? ProviderRuntimeVersionMin { get; init; }

    /// <summary>
    /// Gets the maximum provider runtime version exclusive.
    /// </summary>
    public string? ProviderRuntimeVersionMaxExclusive { get; init; }

    /// <summary>
    /// Gets the provider device identifier.
    /// </summary>
    public string? ProviderDeviceId { get; init; }

    /// <summary>
    /// Gets the validation level.
    /// </summary>
    public string? ValidationLevel { get; init; }

    /// <summary>
    /// Gets the validation-cache schema version.
    /// </summary>
    public int? ValidationCacheSchemaVersion { get; init; }

    /// <summary>
    /// Gets the benchmark-evidence version.
    /// </summary>
    public int? BenchmarkEvidenceVersion { get; init; }
}
