/*
 * Validates a Whisper backend capability with a specific model file on the given hardware and
 * runtime. It returns the same result type as general backend validation. The adapter and GPU
 * device id are optional and default to null.
 */
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Acceleration
{
    public interface IWhisperBackendSmokeValidationService
    {
        Task<BackendValidationResult> ValidateWhisperBackendAsync(
            string capabilityId,
            ModelMetadata model,
            string modelPath,
            HardwareInventory hardware,
            RuntimeInventory runtime,
            HardwareAdapter? selectedAdapter = null,
            int? selectedGpuDeviceId = null,
            CancellationToken ct = default);
    }
}
