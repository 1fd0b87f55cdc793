/*
 * Reports one calibration capture outcome; only State is required, and the other fields default to
 * empty or zero.
 */
using System;

namespace Lorsabex.Core.Dictation;

public sealed record CalibrationEndpointResult(
    CalibrationCaptureState State,
    short[]? Audio = null,
    CalibrationSampleRejectionReason RejectionReason = CalibrationSampleRejectionReason.None,
    TimeSpan? SpeechDuration = null,
    float InputLevel = 0);
