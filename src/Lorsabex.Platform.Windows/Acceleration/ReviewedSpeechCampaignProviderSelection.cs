using System.Linq;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Keeps the explicit provider target small while retaining the CPU reference.
/// No fallback is implied: an unselected provider remains listed as a candidate.
/// </summary>
internal static class ReviewedSpeechCampaignProviderSelection
{
    public static IReadOnlyList<ProviderDescriptor> Select(
        IReadOnlyList<ProviderDescriptor> compatible,
        string? targetedProviderId)
    {
        ArgumentNullException.ThrowIfNull(compatible);
        // With no target, every compatible provider is kept unchanged.
        if (targetedProviderId is null)
            return compatible;
        // Checked before the target, so a missing CPU is reported first. "cpu" is matched exactly
        // here, while the target matches case-insensitively.
        if (!compatible.Any(descriptor => descriptor.ProviderId == "cpu"))
            throw new InvalidOperationException("A CPU provider is required for speech corpus comparison.");
        if (!compatible.Any(descriptor => string.Equals(
                descriptor.ProviderId, targetedProviderId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("The family provider is not compatible with the selected model and environment.");
        // Keeps compatible order; e.g. [cpu, cuda, dml] with target "CUDA" yields [cpu, cuda].
        return compatible
            .Where(descriptor => descriptor.ProviderId == "cpu" || string.Equals(
                descriptor.ProviderId, targetedProviderId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }
}
