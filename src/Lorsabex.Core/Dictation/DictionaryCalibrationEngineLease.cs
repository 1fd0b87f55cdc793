/*
 * Pairs an ASR engine and its session config with a release action that runs when the lease is
 * disposed.
 */
using Lorsabex.Core.Asr;

namespace Lorsabex.Core.Dictation;

public sealed class DictionaryCalibrationEngineLease : IDisposable
{
    private Action? _release;

    internal DictionaryCalibrationEngineLease(
        IAsrEngine engine,
        AsrSessionConfig sessionConfig,
        Action release)
    {
        Engine = engine;
        SessionConfig = sessionConfig;
        _release = release;
    }

    public IAsrEngine Engine { get; }
    public AsrSessionConfig SessionConfig { get; }

    /// <summary>
    /// Exchange clears the action atomically, so repeated or concurrent Dispose calls invoke it at
    /// most once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
