/*
 * Probes whether a model at a given path works with a provider on the given hardware and runtime.
 * The cached lookup takes the same inputs except the model path, and it can return null.
 * InvalidateAsync drops the results for one pair of model id and provider id.
 */
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Acceleration;

public interface IModelLoadProbeService
{
    Task<ModelLoadProbeResult> ProbeAsync(
        ModelMetadata model,
        string modelPath,
        string providerId,
        HardwareInventory hardware,
        RuntimeInventory runtime,
        CancellationToken ct = default);

    Task<ModelLoadProbeResult?> GetCachedResultAsync(
        ModelMetadata model,
        string providerId,
        HardwareInventory hardware,
        RuntimeInventory runtime,
        CancellationToken ct = default);

    Task InvalidateAsync(string modelId, string providerId, CancellationToken ct = default);
}
