using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Validates an installed provider component. Later slices may add model load,
/// smoke inference, and correctness tests; this foundation only classifies outcomes.
/// </summary>
public interface ITranscriptionProviderProbe
{
    /// <summary>
    /// A property, so a probe can be matched to a provider id without running ValidateAsync.
    /// </summary>
    string ProviderId { get; }

    Task<ProviderValidationResult> ValidateAsync(
        ProviderValidationRequest request,
        CancellationToken ct = default);
}
