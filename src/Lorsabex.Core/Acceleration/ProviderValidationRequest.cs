/*
 * Bundles the inputs for checking one provider against one model: the descriptor, the model's
 * metadata and path, the hardware and runtime inventories, and a time limit.
 */
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Acceleration;

public sealed record ProviderValidationRequest
{
    public required ProviderDescriptor Provider { get; init; }
    public required ModelMetadata Model { get; init; }
    public required string ModelPath { get; init; }
    public required HardwareInventory Hardware { get; init; }
    public required RuntimeInventory Runtime { get; init; }
    public required TimeSpan Timeout { get; init; }
}
