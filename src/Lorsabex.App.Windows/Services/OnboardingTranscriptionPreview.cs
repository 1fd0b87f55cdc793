/*
 * Two immutable records carry an onboarding transcription preview: the request names the model,
 * its path, device and language, and the result returns raw and cleaned text or failure details.
 */
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Platform;

namespace Lorsabex.App.Windows.Services;

internal sealed record OnboardingTranscriptionPreviewRequest(
    ModelMetadata Model,
    string ModelPath,
    string? DeviceId,
    string? PreferredLanguageCode);

internal sealed record OnboardingTranscriptionPreviewResult(
    bool Success,
    string? RawText,
    string? CleanText,
    string? Message = null,
    AudioCaptureErrorKind? ErrorKind = null);
