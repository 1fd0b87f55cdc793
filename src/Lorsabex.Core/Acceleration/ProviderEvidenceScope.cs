/*
 * Immutable record naming the engine, model, artifact version and provider that evidence applies
 * to, plus its validation cache key.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record ProviderEvidenceScope
{
    public required string EngineId { get; init; }

    public required string ModelId { get; init; }

    public required string ModelArtifactVersion { get; init; }

    public required string ProviderId { get; init; }

    public required ValidationCacheKey CacheKey { get; init; }
}
