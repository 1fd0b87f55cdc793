/*
 * Immutable records for calibration capture: a prompt carries the text expected for one indexed
 * sample and phase.
 */
namespace Lorsabex.Core.Dictation;

public sealed record CalibrationCapturePrompt(
    int SampleIndex,
    DictionaryCalibrationSampleKind Phase,
    string ExpectedText);

/// <summary>
/// Outcome of one capture; rejection reason and transcripts default to None and null when not
/// supplied.
/// </summary>
public sealed record CalibrationAudioSample(
    int SampleIndex,
    DictionaryCalibrationSampleKind Phase,
    string? ExpectedText,
    TimeSpan CaptureDuration,
    CalibrationCaptureState CaptureStatus,
    CalibrationSampleRejectionReason RejectionReason = CalibrationSampleRejectionReason.None,
    string? Transcript = null,
    IReadOnlyList<CalibrationBoundaryTranscript>? BoundaryTranscripts = null);
