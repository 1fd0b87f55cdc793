namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Immutable identity record for a single runtime binary artifact.
/// </summary>
public sealed record RuntimeBinaryArtifactIdentity
{
    /// <summary>
    /// Gets the file name of the runtime binary artifact.
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// Gets the SHA256 hash of the runtime binary artifact.
    /// </summary>
    public required string Sha256 { get; init; }
}
