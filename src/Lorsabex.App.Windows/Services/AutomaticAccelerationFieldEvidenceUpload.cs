namespace Lorsabex.App.Windows.Services;

/// <summary>
/// The privacy-bounded receipt returned by the evidence API. Version-one
/// responses contain exactly these six display-safe fields.
/// </summary>
public sealed record AutomaticAccelerationFieldEvidenceReceipt
{
    /// <summary>
    /// Defaults to 1 when not set; the other five fields must be supplied at construction.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required string SubmissionId { get; init; }
    public required string Status { get; init; }
    public required DateTimeOffset ReceivedAtUtc { get; init; }
    public required string BundleSha256 { get; init; }
    public required string StorageVerificationState { get; init; }
}
