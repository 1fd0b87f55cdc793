/*
 * Two immutable records hold outcomes: one with a bundle path and upload flags, the other with
 * upload status plus optional failure details and a receipt.
 */
namespace Lorsabex.App.Windows.Services;

public sealed record AccelerationFieldEvidenceExportResult(
    string BundlePath,
    bool UploadRequested,
    bool Uploaded,
    string SubmissionId,
    string UploadError
);

/// <summary>
/// Only the first three values are required; the failure fields and Receipt default to null and
/// Retryable to false.
/// </summary>
public sealed record AccelerationFieldEvidenceUploadResult(
    bool Uploaded,
    string SubmissionId,
    string UploadError,
    string? FailureStage = null,
    string? FailureCategory = null,
    string? HttpStatusClass = null,
    AutomaticAccelerationFieldEvidenceReceipt? Receipt = null,
    bool Retryable = false
);
