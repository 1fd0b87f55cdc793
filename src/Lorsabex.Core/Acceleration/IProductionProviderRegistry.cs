using System.Collections.Generic;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Facet foundation: exposes only providers with production-grade release approval.
/// Runtime capability inventory and adapter selection iteration are separate facets.
/// </summary>
public interface IProductionProviderRegistry
{
    /// <summary>
    /// Filters by the model and both inventories, so the same model can yield different providers
    /// on different machines.
    /// </summary>
    IReadOnlyList<ProviderDescriptor> GetCompatibleProviders(
        ModelMetadata model,
        HardwareInventory hardware,
        RuntimeInventory runtime);

    ITranscriptionProviderFactory GetRequiredFactory(string providerId);

    /// <summary>
    /// The factory and the probe are separate lookups keyed by the same provider id string.
    /// </summary>
    ITranscriptionProviderProbe GetRequiredProbe(string providerId);
}
