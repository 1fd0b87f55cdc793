namespace Lorsabex.Core.Acceleration.FieldEvidence;

/// <summary>
/// Result of applying the field-evidence redaction contract.
/// </summary>
public sealed record AccelerationFieldSanitizerReport
{
    /// <summary>Current field sanitizer contract version.</summary>
    public const string CurrentSanitizerVersion = "2";

    /// <summary>Version of the redaction and validation contract applied to the bundle.</summary>
    public required string SanitizerVersion { get; init; }

    /// <summary>True when no finding requires quarantine of the output directory.</summary>
    public required bool Passed { get; init; }

    /// <summary>UTC timestamp of the scan.</summary>
    public required DateTimeOffset ScannedAtUtc { get; init; }

    /// <summary>Count of text secret spans redacted.</summary>
    public required int RedactionCount { get; init; }

    /// <summary>True when audio bytes were intentionally included. Normal bundles MUST set this false.</summary>
    public required bool AudioIncluded { get; init; }

    /// <summary>True when transcript or content-span arrays were intentionally included.</summary>
    public required bool TranscriptsIncluded { get; init; }

    /// <summary>Redactions, denied paths, and validation blockers.</summary>
    public IReadOnlyList<AccelerationFieldSanitizerFinding> Findings { get; init; } = [];
}
