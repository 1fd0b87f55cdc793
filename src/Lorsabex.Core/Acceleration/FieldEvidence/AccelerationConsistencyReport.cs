namespace Lorsabex.Core.Acceleration.FieldEvidence;

/// <summary>Cross-document consistency verdict.</summary>
public sealed record AccelerationConsistencyReport
{
    /// <summary>**conflict**, **inconclusive**, or **consistent**.</summary>
    public required string ConsistencyDecision { get; init; }

    /// <summary>Machine-readable consistency issues.</summary>
    public IReadOnlyList<AccelerationConsistencyIssue> Issues { get; init; } = [];
}

/// <summary>A single consistency rule violation.</summary>
public sealed record AccelerationConsistencyIssue
{
    /// <summary>Stable rule identifier.</summary>
    public required string Id { get; init; }

    /// <summary>operational or privacyBlocker.</summary>
    public required string Severity { get; init; }

    /// <summary>Human-readable description.</summary>
    public required string Message { get; init; }

    /// <summary>Safe JSON pointer or file name.</summary>
    public required string Path { get; init; }
}
