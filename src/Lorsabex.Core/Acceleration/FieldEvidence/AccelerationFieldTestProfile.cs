/*
 * Enumerates the test profiles available for gathering acceleration field evidence.
 */
namespace Lorsabex.Core.Acceleration.FieldEvidence;

public enum AccelerationFieldTestProfile
{
    PassiveSnapshot,
    SafeValidation,
    ShortBenchmark,
    ComparativeBenchmark,
    FallbackSimulation,
    HardwareMatrix
}
