namespace Lorsabex.Core.Acceleration;

/// <summary>
/// A single downloadable component that participates in the acceleration
/// capability matrix, with its hosting metadata.
/// </summary>
public sealed record AccelerationComponentCatalogEntry
{
    /// <summary>Stable ID, e.g. <c>directml-runtime-1.23.0-x64</c>.</summary>
    public required string ComponentId { get; init; }

    /// <summary>The capability this component satisfies.</summary>
    public required string CapabilityId { get; init; }

    public required string DisplayName { get; init; }

    public required string Vendor { get; init; }

    /// <summary>SemVer-ish version string, e.g. <c>1.23.0</c>.</summary>
    public required string Version { get; init; }

    /// <summary>Download link of the payload.</summary>
    public required Uri DownloadUri { get; init; }

    /// <summary>
    /// SHA-256 digest of the payload at DownloadUri.
    /// </summary>
    public required string Sha256 { get; init; }

    /// <summary>
    /// Size of the payload in bytes.
    /// </summary>
    public required long SizeBytes { get; init; }

    /// <summary>
    /// When true the payload is an archive that is unpacked into
    /// <see cref="DestinationSubdirectory" />.
    /// </summary>
    public required bool IsArchive { get; init; }

    /// <summary>
    /// Subdirectory that archive entries unpack into. Ignored for non-archive payloads.
    /// </summary>
    public required string DestinationSubdirectory { get; init; }

    /// <summary>
    /// Files produced for this component.
    /// </summary>
    public required IReadOnlyList<AccelerationComponentFile> Files { get; init; }

    /// <summary>Short license name shown in UI.</summary>
    public string LicenseName { get; init; } = string.Empty;

    /// <summary>Public landing URL for the component license/notice.</summary>
    public Uri? LicenseUri { get; init; }

    /// <summary>True when the payload requires elevation to install.</summary>
    public bool RequiresAdmin { get; init; }

    /// <summary>True when the host process must restart after install for the runtime to take effect.</summary>
    public bool RequiresRestart { get; init; }
}
