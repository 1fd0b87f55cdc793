/*
 * Saves Whisper backend speed results and looks up a cached result by model id and current
 * validation cache key. The lookup can return null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Acceleration;

public interface IWhisperBackendSpeedStore
{
    Task<WhisperBackendSpeedResult?> GetCachedResultAsync(
        string modelId,
        ValidationCacheKey currentKey,
        CancellationToken ct = default);

    Task SaveAsync(
        WhisperBackendSpeedResult result,
        CancellationToken ct = default);
}
