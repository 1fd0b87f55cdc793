/*
 * Contract that turns hardware and runtime inventories into a read-only list of acceleration
 * capabilities.
 */
using System.Collections.Generic;

namespace Lorsabex.Core.Acceleration
{
    public interface IAccelerationCapabilityProvider
    {
        IReadOnlyList<AccelerationCapability> GetCapabilities(HardwareInventory hardware, RuntimeInventory runtime);
    }
}
