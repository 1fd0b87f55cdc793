/*
 * Immutable records describe acceleration component acquisition: one file's source,
 * install-relative target, SHA-256 text and byte size, and an install's outcome.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorsabex.Core.Acceleration;

public sealed record AccelerationComponentFile
{
    /// <summary>
    /// Every required init-only member must be set in the object initializer, or the compiler
    /// rejects the construction.
    /// </summary>
    public required string SourcePath { get; init; }

    public required string RelativeInstallPath { get; init; }

    public required string Sha256 { get; init; }

    public required long SizeBytes { get; init; }
}

public sealed record AccelerationComponentInstallResult
{
    public required string ComponentId { get; init; }

    public required bool Installed { get; init; }

    public required string InstallDirectory { get; init; }

    public required DateTimeOffset InstalledAt { get; init; }

    public required IReadOnlyList<string> InstalledFiles { get; init; }
}
