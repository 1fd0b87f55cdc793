/*
 * Supplies a snapshot of the machine's hardware inventory.
 */
namespace Lorsabex.Core.Acceleration
{
    public interface IHardwareInventoryService
    {
        HardwareInventory GetInventory();
    }
}
