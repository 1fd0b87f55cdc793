/*
 * Lists the modes the acceleration subsystem can use at startup.
 */
namespace Lorsabex.Core.Acceleration;

public enum AccelerationStartupMode
{
    FastNonBlocking,
    FullValidation,
    DiagnosticsOnly
}
