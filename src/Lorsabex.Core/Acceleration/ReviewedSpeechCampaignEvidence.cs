using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// The minimal, claim-scoped result of a reviewed-speech promotion run.
///
/// The reference carries no corpus text, no original audio, no raw
/// accelerator timing samples, and no `raw_run.json` body. It records
/// scope identity, evidence identity (corpus hash, run id and run
/// evidence hash), and the publication timestamp.
/// </summary>
public sealed record ReviewedSpeechCampaignReference(
    ReviewedSpeechCampaignScope Scope,
    string CorpusSha256,
    string RunId,
    string RunEvidenceSha256,
    DateTimeOffset PublishedAtUtc);

/// <summary>
/// Scope identity used to validate a reviewed-campaign reference against
/// the current run. The provider scope's `CacheKey` is carried here as
/// `EnvironmentKey` with provider-scoped and GPU-selection fields cleared.
/// </summary>
public sealed record ReviewedSpeechCampaignScope
{
    public required string EngineId { get; init; }
    public required string ModelId { get; init; }
    public required string ModelArtifactVersion { get; init; }
    public required ValidationCacheKey EnvironmentKey { get; init; }

    /// <summary>
    /// Provider, runtime, device, GPU-selection and benchmark-evidence-version fields are cleared.
    /// As a result, provider scopes that differ only in those fields produce equal environment
    /// keys, so a reviewed campaign reference validates across providers and GPUs on the same
    /// environment.
    /// </summary>
    public static ReviewedSpeechCampaignScope FromProvider(
        ProviderEvidenceScope scope) => new()
    {
        EngineId = scope.EngineId,
        ModelId = scope.ModelId,
        ModelArtifactVersion = scope.ModelArtifactVersion,
        EnvironmentKey = scope.CacheKey with
        {
            ProviderId = null,
            ProviderRuntimeVersion = null,
            ProviderDeviceId = null,
            SelectedGpuAdapterName = null,
            SelectedGpuVendor = null,
            SelectedGpuVendorId = null,
            SelectedGpuDeviceId = null,
            SelectedGpuDriverVersion = null,
            SelectedGpuLocalInstanceKey = null,
            BenchmarkEvidenceVersion = null
        }
    };
}
