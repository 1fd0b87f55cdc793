/*
 * Disposable runner for Gemma transcription. StartAsync takes a model path and returns runtime
 * info, and TranscribeAsync maps a request to a response. Both calls take a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Asr;

public interface IGemmaTranscriptionRunner : IDisposable
{
    Task<GemmaRunnerRuntimeInfo> StartAsync(
        string modelPath,
        CancellationToken ct);

    Task<GemmaTranscriptionResponse> TranscribeAsync(
        GemmaTranscriptionRequest request,
        CancellationToken ct);
}
