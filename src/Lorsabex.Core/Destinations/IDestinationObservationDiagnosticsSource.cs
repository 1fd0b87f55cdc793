/*
 * Try-pattern access to the diagnostics recorded for a destination observation id.
 */
namespace Lorsabex.Core.Destinations;

public interface IDestinationObservationDiagnosticsSource
{
    bool TryTakeObservationDiagnostics(
        DestinationObservationId observation,
        out DestinationObservationAttemptDiagnostics diagnostics);
}
