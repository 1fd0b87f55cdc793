/*
 * Defines immutable records for one field-test evidence bundle. The envelope carries a schema
 * version, required test, consent, diagnostics, execution, sanitizer, hardware-classification and
 * consistency sections, and optional model-runtime and hardware-matrix sections. Every required
 * member must be set in the object initializer, and records compare by value.
 */
using System.Text.Json;

namespace Lorsabex.Core.Acceleration.FieldEvidence;

public sealed record AccelerationFieldEvidenceEnvelope
{
    /// <summary>
    /// Nothing in this record checks SchemaVersion against this constant, so matching it is up to
    /// whoever builds the envelope.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public required int SchemaVersion { get; init; }
    public required AccelerationFieldTestMetadata FieldTest { get; init; }
    public required AccelerationFieldConsentMetadata Consent { get; init; }
    public required AccelerationDiagnosticsSnapshot AccelerationDiagnostics { get; init; }
    public required AccelerationFieldTestExecution Execution { get; init; }
    public required AccelerationFieldSanitizerReport Sanitizer { get; init; }
    public required HardwareClassificationResult HardwareClassification { get; init; }
    public required AccelerationConsistencyReport Consistency { get; init; }
    /// <summary>
    /// Nullable and not required, so an envelope can be built without either of these two sections.
    /// </summary>
    public AccelerationFieldModelRuntimeMetadata? ModelRuntime { get; init; }
    public HardwareMatrixEvidence? HardwareMatrix { get; init; }
}

public sealed record AccelerationFieldModelRuntimeMetadata
{
    public required string ModelId { get; init; }
    public required string EngineId { get; init; }
    public required string ModelVersion { get; init; }
    public required string ModelSource { get; init; }
}

public sealed record AccelerationFieldTestMetadata
{
    public required string FieldTestId { get; init; }
    public required string CollectionMode { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required string AppVersion { get; init; }
    public required string BuildChannel { get; init; }
    public required string BuildCommitSha { get; init; }
    /// <summary>
    /// Nothing here ties this value to the ConsentVersion in the consent section.
    /// </summary>
    public required string ConsentVersion { get; init; }
    public required string AnonymousDeviceId { get; init; }
    public required string SubmissionId { get; init; }
}

public sealed record AccelerationFieldConsentMetadata
{
    /// <summary>
    /// ConsentVersion is not checked against this constant here.
    /// </summary>
    public const string CurrentConsentVersion = "accel-field-consent-v1";

    public required string ConsentVersion { get; init; }
    public required DateTimeOffset AcceptedAtUtc { get; init; }
    public required bool CollectionIncludesHardwareAndDriverInfo { get; init; }
    public required bool CollectionIncludesAccelerationLogs { get; init; }
    public required bool CollectionIncludesAudio { get; init; }
    public required bool CollectionIncludesTranscripts { get; init; }
    public required string UploadMode { get; init; }
}
