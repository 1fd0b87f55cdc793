/*
 * Immutable snapshot of calibration capture progress: state, sample counts, phase, input level,
 * and an optional rejection reason and message.
 */
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Callers may omit the last three values, which then default to zero level, no rejection and no
/// message.
/// </summary>
public sealed record CalibrationCaptureStatus(
    CalibrationCaptureState State,
    int CurrentSampleIndex,
    int CompletedSamples,
    int RequiredSamples,
    DictionaryCalibrationSampleKind? Phase,
    float InputLevel = 0,
    CalibrationSampleRejectionReason RejectionReason = CalibrationSampleRejectionReason.None,
    string? Message = null);
