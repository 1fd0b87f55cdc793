namespace Lorsabex.Core.Acceleration.FieldEvidence;

/// <summary>
/// Sanitizer finding with no raw candidate value, header, prompt, or transcript fragment.
/// </summary>
public sealed record AccelerationFieldSanitizerFinding
{
    /// <summary>Stable rule identifier.</summary>
    public required string Id { get; init; }

    /// <summary>Operational, redacted, or privacyBlocker.</summary>
    public required string Severity { get; init; }

    /// <summary>Safe bundle-relative JSON pointer or file reference.</summary>
    public required string Path { get; init; }

    /// <summary>Human-readable non-sensitive explanation.</summary>
    public required string Message { get; init; }

    /// <summary>True when the matched value was replaced with a redaction marker.</summary>
    public required bool Redacted { get; init; }
}
