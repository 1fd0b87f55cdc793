using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Fixed catalog of app-managed acceleration components approved for download. Each entry carries its
/// pinned size and SHA-256; with no approved entries, repair reports that no component is available.
/// </summary>
public sealed class StaticAccelerationComponentCatalog : IAccelerationComponentCatalog
{
    private readonly IReadOnlyList<AccelerationComponentCatalogEntry> _components;

    public StaticAccelerationComponentCatalog(IEnumerable<AccelerationComponentCatalogEntry>? components = null)
        => _components = components?.ToArray() ?? Array.Empty<AccelerationComponentCatalogEntry>();

    public IReadOnlyList<AccelerationComponentCatalogEntry> GetComponents() => _components;

    public IReadOnlyList<AccelerationComponentCatalogEntry> GetComponentsForCapability(string capabilityId)
        => _components
            .Where(component => string.Equals(component.CapabilityId, capabilityId, StringComparison.OrdinalIgnoreCase))
            .ToArray();

    public AccelerationComponentCatalogEntry GetComponent(string componentId)
        => _components.FirstOrDefault(component => string.Equals(component.ComponentId, componentId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Acceleration component '{componentId}' is not in the catalog.");
}
