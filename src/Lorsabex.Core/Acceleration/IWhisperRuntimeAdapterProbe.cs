/*
 * Probes the Whisper runtime adapter for a request and returns a diagnostic.
 */
namespace Lorsabex.Core.Acceleration;

public interface IWhisperRuntimeAdapterProbe
{
    WhisperRuntimeAdapterDiagnostic Probe(WhisperRuntimeAdapterProbeRequest request);
}
