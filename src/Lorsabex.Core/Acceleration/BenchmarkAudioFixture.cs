namespace Lorsabex.Core.Acceleration;

/// <summary>One real audio fixture used in a backend benchmark.</summary>
public sealed record BenchmarkAudioFixture
{
    public required string Id { get; init; }

    public required double DurationSeconds { get; init; }

    /// <summary>
    /// Identifies the audio content apart from Id, as a SHA-256 digest.
    /// </summary>
    public required string InputSha256 { get; init; }
}
