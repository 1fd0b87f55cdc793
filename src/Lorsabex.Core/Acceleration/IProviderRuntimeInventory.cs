using System.Collections.Generic;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Detects installed/exposed provider runtime facts without validating hardware or
/// changing command-plane installation intent.
/// </summary>
public interface IProviderRuntimeInventory
{
    /// <summary>
    /// Same parameters as IProductionProviderRegistry.GetCompatibleProviders, minus the model
    /// argument.
    /// </summary>
    IReadOnlyList<ProviderDescriptor> GetProviders(
        HardwareInventory hardware,
        RuntimeInventory runtime);
}
