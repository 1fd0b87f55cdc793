using System.Collections.Concurrent;
using System.Threading.Channels;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Asr;
using Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Turns a preview request into a transcription preview result asynchronously. It can also report
/// float audio levels through an optional progress callback and accepts a cancellation token.
/// </summary>
internal interface IOnboardingTranscriptionPreviewService
{
    Task<OnboardingTranscriptionPreviewResult> CreatePreviewAsync(
        OnboardingTranscriptionPreviewRequest request,
        IProgress<float>? levelProgress = null,
        CancellationToken cancellationToken = default);
}
