/*
 * Validates a capability against hardware and runtime inventories and keeps cached results per
 * capability. GetCachedResultAsync takes the current cache key and can return null.
 * InvalidateCacheAsync drops the cached result for one capability.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Acceleration
{
    public interface IBackendValidationService
    {
        Task<BackendValidationResult> ValidateAsync(
            string capabilityId,
            HardwareInventory hardware,
            RuntimeInventory runtime,
            CancellationToken ct = default);

        Task<BackendValidationResult?> GetCachedResultAsync(
            string capabilityId,
            ValidationCacheKey currentKey,
            CancellationToken ct = default);

        Task InvalidateCacheAsync(string capabilityId, CancellationToken ct = default);
    }
}
