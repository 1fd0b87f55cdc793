namespace Lorsabex.Core.Hardware;

/// <summary>
/// Defines the contract for retrieving hardware information.
/// </summary>
public interface IHardwareService
{
    /// <summary>
    /// Gets the current hardware information of the device.
    /// </summary>
    /// <returns>The hardware information.</returns>
    HardwareInfo GetHardwareInfo();
}
