namespace Lorsabex.Core.Acceleration;

/// <summary>Outcome of one fixture pass of the Whisper CPU/Vulkan speed benchmark.</summary>
public sealed record WhisperBackendBenchmarkFixtureResult
{
    public required string BackendId { get; init; }

    public required string FixtureId { get; init; }

    public double DurationSeconds { get; init; }

    public bool IsColdStart { get; init; }

    public WhisperBenchmarkFixtureState State { get; init; }

    public long? ElapsedMs { get; init; }

    public BackendValidationFailureCategory FailureCategory { get; init; }

    public string? FailureDetail { get; init; }
}
