/*
 * Immutable request describing one acceleration field test: the chosen profile, when consent was
 * accepted, whether advanced consent was given, where output goes, an upload mode that defaults to
 * manual export, and optional identifiers and hardware matrix evidence.
 */
using Lorsabex.Core.Acceleration.FieldEvidence;

namespace Lorsabex.App.Windows.Services;

public sealed record AccelerationFieldTestRequest {
    public required AccelerationFieldTestProfile Profile { get; init; }
    public required DateTimeOffset ConsentAcceptedAtUtc { get; init; }
    public required bool AdvancedConsentAccepted { get; init; }
    public required string OutputDirectory { get; init; }
    public string UploadMode { get; init; } = "manual-export";
    public string? SubmissionId { get; init; }
    public string? FieldTestId { get; init; }
    public HardwareMatrixEvidence? HardwareMatrix { get; init; }
}
