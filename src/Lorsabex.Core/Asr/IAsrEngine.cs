using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Asr
{
    /// <summary>
    /// Hardware-agnostic ASR engine contract.
    /// Implementations must keep model weights loaded in memory after initialization.
    ///
    /// Thread-safety contract:
    ///   - All public methods must be called from a single orchestrator thread
    ///     OR managed with external synchronization (e.g., a lock in the caller).
    ///   - PushAudio must be called from the audio-capture thread; implementations
    ///     must internally buffer/enqueue the data and return quickly.
    ///   - Events are raised on an implementation-defined thread; callers should
    ///     marshal to the appropriate synchronization context (e.g., Dispatcher).
    ///
    /// Lifecycle:
    ///   Uninitialized → InitializeAsync → Ready → StartSession → SessionActive
    ///   → PushAudio (repeat) → StopAndFinalize → Ready
    ///   (or CancelSession → Ready). Dispose terminates the engine.
    /// </summary>
    public interface IAsrEngine : IDisposable
    {
        /// <summary>Loads the model from disk and prepares the engine for recognition.</summary>
        /// <param name="modelPath">Absolute path to the directory containing model files.</param>
        /// <param name="ct">Cancellation token; if cancelled the engine remains in its current state.</param>
        Task InitializeAsync(string modelPath, CancellationToken ct = default);

        /// <summary>Starts a new recognition session. Only valid from Ready state.</summary>
        /// <param name="config">Session parameters controlling language, timing, and latency.</param>
        /// <exception cref="AsrEngineException">State is not Ready or a session is already active.</exception>
        void StartSession(AsrSessionConfig config);

        /// <summary>
        /// Pushes audio data into the recognition stream.
        /// Called frequently from the audio-capture thread. Implementations must buffer
        /// and process asynchronously; this method must return without blocking.
        /// </summary>
        /// <param name="pcm">16-bit PCM samples. Must match the format declared in <see cref="StartSession"/>.</param>
        void PushAudio(ReadOnlyMemory<short> pcm);

        /// <summary>
        /// Stops the active session and returns the final recognition result.
        /// Allows the engine to flush any remaining buffered audio before returning.
        /// </summary>
        /// <param name="ct">Cancellation token for the finalization phase.</param>
        Task<AsrFinalResult> StopAndFinalizeAsync(CancellationToken ct = default);

        /// <summary>
        /// Immediately cancels the active session and discards any buffered data.
        /// Returns to Ready state without raising a final result.
        /// </summary>
        void CancelSession();

        /// <summary>
        /// Resets the engine from Error state back to Ready state.
        /// Safe to call from any state; returns immediately if already Ready or Uninitialized.
        /// </summary>
        void Reset();

        /// <summary>Identifies the engine implementation (e.g., "sherpa_onnx", "windows_speech", "cloud_whisper").</summary>
        string EngineId { get; }

        /// <summary>Human-readable engine name for UI display.</summary>
        string DisplayName { get; }

        /// <summary>Current lifecycle state of this engine instance.</summary>
        AsrEngineState State { get; }

        /// <summary>
        /// Capabilities declared by this engine implementation.
        /// Values must not change after the engine is constructed.
        /// </summary>
        AsrEngineCapabilities Capabilities { get; }

        /// <summary>
        /// Raised from the recognition loop thread when a partial (non-final) result is available.
        /// Consumers must marshal to the UI thread if needed.
        /// </summary>
        event EventHandler<AsrPartialResultEventArgs>? PartialResultAvailable;

        /// <summary>Raised from the recognition loop thread when a final segment result is available.</summary>
        event EventHandler<AsrFinalResultEventArgs>? FinalResultAvailable;

        /// <summary>Raised from the recognition loop thread when an error occurs.</summary>
        event EventHandler<AsrErrorEventArgs>? ErrorOccurred;

        /// <summary>Raised periodically during a session with performance metrics.</summary>
        event EventHandler<AsrMetricsEventArgs>? MetricsAvailable;
    }
}
