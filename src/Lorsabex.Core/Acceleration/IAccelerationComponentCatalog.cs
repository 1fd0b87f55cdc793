/*
 * Lookup contract for installable acceleration components, giving the full list, the entries
 * filtered by capability id, or a single entry by component id.
 */
using System.Collections.Generic;

namespace Lorsabex.Core.Acceleration
{
    public interface IAccelerationComponentCatalog
    {
        IReadOnlyList<AccelerationComponentCatalogEntry> GetComponents();
        IReadOnlyList<AccelerationComponentCatalogEntry> GetComponentsForCapability(string capabilityId);
        AccelerationComponentCatalogEntry GetComponent(string componentId);
    }
}
