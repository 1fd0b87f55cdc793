namespace Lorsabex.Core.Asr
{
    /// <summary>
    /// Lifecycle state of an ASR engine instance.
    /// </summary>
    public enum AsrEngineState
    {
        /// <summary>Engine has not been initialized yet.</summary>
        Uninitialized,
        /// <summary>Engine is loading model and dependencies.</summary>
        Initializing,
        /// <summary>Engine is ready to start a session.</summary>
        Ready,
        /// <summary>A recognition session is active (accepting audio).</summary>
        SessionActive,
        /// <summary>Engine is processing the current session (running inference).</summary>
        Processing,
        /// <summary>Engine is finalizing the last session after StopAndFinalize.</summary>
        Finalizing,
        /// <summary>A recoverable error occurred. Call Reset() to recover.</summary>
        Error,
        /// <summary>Engine has been disposed. Do not use.</summary>
        Disposed
    }

    /// <summary>
    /// Error codes surfaced by ASR engine implementations.
    /// </summary>
    public enum AsrErrorCode
    {
        /// <summary>Model files not found at the expected path.</summary>
        ModelNotFound = 100,
        /// <summary>Model failed to load (corrupt, wrong format, or insufficient memory).</summary>
        ModelLoadFailed = 101,
        /// <summary>Model is present but incompatible with this engine version or build.</summary>
        ModelIncompatible = 102,
        /// <summary>Engine is not available (native library or dependency missing).</summary>
        EngineNotAvailable = 200,
        /// <summary>Inference failed during processing or at startup validation.</summary>
        InferenceError = 201,
        /// <summary>No active session. Call StartSession first.</summary>
        SessionNotActive = 300,
        /// <summary>Attempted to start a session while one is already active.</summary>
        SessionAlreadyActive = 301
    }
}
