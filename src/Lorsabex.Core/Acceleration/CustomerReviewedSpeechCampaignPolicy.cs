/*
 * Describes a speech campaign's limits as an immutable record in which every property is required,
 * so an object initializer that omits any of them fails to compile.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record CustomerReviewedSpeechCampaignPolicy
{
    public required string CampaignId { get; init; }

    public required DateTimeOffset ExpiresAtUtc { get; init; }

    public required string CorpusSha256 { get; init; }

    public required Uri PackageUri { get; init; }

    public required string PackageSha256 { get; init; }

    public required long PackageSizeBytes { get; init; }

    public required string AppVersion { get; init; }

    public required string ModelEngineId { get; init; }

    public required string ModelId { get; init; }

    public required string ModelArtifactVersion { get; init; }

    public required string ModelArtifactSha256 { get; init; }

    public required string GpuVendorId { get; init; }

    public required string GpuDeviceId { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two policies holding equal provider ids
    /// in different list instances are unequal.
    /// </summary>
    public required IReadOnlyList<string> ProviderIds { get; init; }

    public required int RolloutPercentage { get; init; }

    public required int MaximumDurationSeconds { get; init; }

    public required int MaximumAttempts { get; init; }

    public required long MinimumAvailableRamBytes { get; init; }
}
