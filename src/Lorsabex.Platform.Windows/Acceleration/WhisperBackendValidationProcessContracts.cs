using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>Request file the app writes for the isolated Whisper validation host.</summary>
public sealed record WhisperBackendValidationProcessRequest
{
    public string? ModelId { get; init; }
    public string? ModelName { get; init; }
    public required string ModelPath { get; init; }
    public string? ModelVersion { get; init; }
    public string? ExpectedModelSha256 { get; init; }
    public required string RequestedBackendId { get; init; }
    public int? RequestedGpuDeviceId { get; init; }
    public HardwareAdapter? RequestedAdapter { get; init; }
}

/// <summary>Result file the isolated Whisper validation host writes back.</summary>
public sealed record WhisperBackendValidationProcessResult
{
    public bool Passed { get; init; }
    public string? ActualBackendId { get; init; }
    public WhisperRuntimeAdapterDiagnostic? RuntimeAdapterDiagnostic { get; init; }
    public string? ModelArtifactSha256 { get; init; }
    public string? ModelVersion { get; init; }
    public WhisperRuntimeBinaryIdentity? RuntimeBinaryIdentity { get; init; }
    public string? CorrectnessFixtureId { get; init; }
    public int CorrectnessMeasuredRunCount { get; init; }
    public bool? TranscriptStable { get; init; }
    public bool? NonSpeechOutputDetected { get; init; }
    public IReadOnlyList<string> TranscriptSha256 { get; init; } = Array.Empty<string>();
    public string? ErrorMessage { get; init; }
    public string? ErrorDetails { get; init; }
    public BackendValidationFailureCategory FailureCategory { get; init; }
    public int ExitCode { get; init; }
}
