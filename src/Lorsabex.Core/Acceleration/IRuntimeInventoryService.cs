/*
 * Supplies a snapshot of the installed runtime inventory.
 */
namespace Lorsabex.Core.Acceleration
{
    public interface IRuntimeInventoryService
    {
        RuntimeInventory GetInventory();
    }
}
