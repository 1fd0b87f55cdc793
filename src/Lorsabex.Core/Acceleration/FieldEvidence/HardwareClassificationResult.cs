namespace Lorsabex.Core.Acceleration.FieldEvidence;

/// <summary>
/// Public hardware baseline class and bounded taxonomy categories.
/// </summary>
public sealed record HardwareClassificationResult
{
    /// <summary>Hardware baseline class.</summary>
    public required string HardwareClass { get; init; }

    /// <summary>Executor taxonomy category.</summary>
    public required string P0Category { get; init; }

    /// <summary>Backend provenance label.</summary>
    public string? P1Category { get; init; }

    /// <summary>high, medium, or low.</summary>
    public required string Confidence { get; init; }

    /// <summary>Non-sensitive evidence signals, for example vendor identifiers or named GPU families.</summary>
    public IReadOnlyList<string> Signals { get; init; } = [];
}
