using System.Diagnostics.CodeAnalysis;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// The result of repairing one acceleration capability.
/// </summary>
public sealed record AccelerationRepairResult
{
    /// <summary>Which capability was repaired.</summary>
    public required string CapabilityId { get; init; }

    /// <summary>Which component was repaired, if any.</summary>
    public string? ComponentId { get; init; }

    /// <summary>True when the repair succeeded.</summary>
    public required bool Succeeded { get; init; }

    /// <summary>True when files were restored.</summary>
    public bool RepairedFiles { get; init; }

    /// <summary>The component installation that restored the files, when it ran.</summary>
    public AccelerationComponentInstallResult? InstallResult { get; init; }

    /// <summary>The validation that followed the repair.</summary>
    public BackendValidationResult? ValidationResult { get; init; }

    /// <summary>Runtime inventory after the repair.</summary>
    public RuntimeInventory? RuntimeAfterRepair { get; init; }

    /// <summary>Names of the files that were restored.</summary>
    public IReadOnlyList<string> RepairedFileNames { get; init; } = Array.Empty<string>();

    /// <summary>Reasons behind the outcome.</summary>
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();

    /// <summary>What blocked the repair, if anything.</summary>
    public string? ErrorMessage { get; init; }
}
