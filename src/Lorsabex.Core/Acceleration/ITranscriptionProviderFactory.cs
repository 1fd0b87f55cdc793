using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Creates engines only after the strategy layer chose this provider.
/// </summary>
public interface ITranscriptionProviderFactory
{
    ProviderDescriptor Descriptor { get; }

    bool IsCompatible(ModelMetadata model, HardwareInventory hardware, RuntimeInventory runtime);

    /// <summary>
    /// requestedProviderId is passed separately from Descriptor, so it can differ from this
    /// factory's own id.
    /// </summary>
    IAsrEngine Create(ModelMetadata model, string requestedProviderId);
}
