using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Production provider registry: the inventory's production providers that have a factory and a probe
/// and whose factory accepts the model on this hardware and runtime.
/// </summary>
public sealed class ProductionProviderRegistry : IProductionProviderRegistry
{
    private readonly IProviderRuntimeInventory _inventory;
    private readonly Dictionary<string, ITranscriptionProviderFactory> _factories;
    private readonly Dictionary<string, ITranscriptionProviderProbe> _probes;

    public ProductionProviderRegistry(
        IProviderRuntimeInventory inventory,
        IEnumerable<ITranscriptionProviderFactory> factories,
        IEnumerable<ITranscriptionProviderProbe> probes)
    {
        _inventory = inventory;
        _factories = factories.ToDictionary(factory => factory.Descriptor.ProviderId, StringComparer.OrdinalIgnoreCase);
        _probes = probes.ToDictionary(probe => probe.ProviderId, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<ProviderDescriptor> GetCompatibleProviders(
        ModelMetadata model,
        HardwareInventory hardware,
        RuntimeInventory runtime)
        => _inventory.GetProviders(hardware, runtime)
            .Where(descriptor => descriptor.Maturity == ProviderMaturity.Production
                && _probes.ContainsKey(descriptor.ProviderId)
                && _factories.TryGetValue(descriptor.ProviderId, out var factory)
                && factory.IsCompatible(model, hardware, runtime))
            .ToArray();

    public ITranscriptionProviderFactory GetRequiredFactory(string providerId)
        => _factories.TryGetValue(providerId, out var factory)
            ? factory
            : throw new KeyNotFoundException($"No production factory is registered for provider '{providerId}'.");

    public ITranscriptionProviderProbe GetRequiredProbe(string providerId)
        => _probes.TryGetValue(providerId, out var probe)
            ? probe
            : throw new KeyNotFoundException($"No production probe is registered for provider '{providerId}'.");
}
