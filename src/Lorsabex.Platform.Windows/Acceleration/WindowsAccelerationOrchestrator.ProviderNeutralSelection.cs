/*
 * Refines an existing transcription path decision using stored per-provider validation and
 * benchmark evidence, but only when an active model exists, the startup preference is Automatic
 * and the battery policy does not block. Candidates come from the Windows provider inventory:
 * production, available, ranking-allowed providers whose compatible engines include the active
 * model's engine. For each candidate, evidence is loaded for a scope built from the model and a
 * provider cache key. It is kept only if it passes the approved-corpus, model-inference and
 * signed-policy gates. Kept benchmarks are ranked. No winner yields a CPU decision, and a winner
 * yields a new decision that carries device details only when it matches the current backend.
 * Every outcome note is appended to the caller's reasons list.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    private async Task<TranscriptionPathDecision> ApplyProviderNeutralSelectionAsync(
        InventorySnapshot snapshot, TranscriptionPathDecision current, List<string> reasons, CancellationToken ct)
    {
        // The battery check gets a throwaway list, so its own reasons never reach the caller's
        // list; any of the three conditions returns the current decision untouched.
        if (_activeModel is null || _startupPreference != AccelerationPreference.Automatic
            || ShouldBatteryPolicyBlock(snapshot.Hardware, _startupPreference, new List<string>()))
        {
            return current;
        }

        // A fresh inventory is built on each call, so candidates reflect only this snapshot's
        // hardware and runtime; the engine match ignores case.
        var providerScopedCandidates = new WindowsProviderRuntimeInventory()
            .GetProviders(snapshot.Hardware, snapshot.Runtime)
            .Where(provider => provider.Maturity == ProviderMaturity.Production &&
                               provider.UnavailableReason is null &&
                               IsProviderAutomaticRankingAllowed(provider.ProviderId) &&
                               provider.CompatibleEngineIds.Contains(_activeModel.EngineId, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        var benchmarks = new List<ProviderBenchmarkResult>();
        // Records that some benchmark claimed the reviewed-speech-corpus kind without being
        // approved, so a reason can explain why selection was left alone.
        var approvedReviewedCorpusMissing = false;
        // Set when signed policy blocks the provider that the current decision uses; this later
        // forces a CPU decision instead of keeping the current one.
        var currentProviderBlocked = false;
        foreach (var descriptor in providerScopedCandidates)
        {
            var cacheKey = BuildProviderCacheKey(snapshot, descriptor.ProviderId);
            var evidenceScope = new ProviderEvidenceScope
            {
                EngineId = _activeModel.EngineId,
                ModelId = _activeModel.Id,
                ModelArtifactVersion = _activeModel.Version,
                ProviderId = descriptor.ProviderId,
                CacheKey = cacheKey
            };
            var validation = await _providerEvidenceStore.LoadValidationAsync(evidenceScope, ct).ConfigureAwait(false);
            var benchmark = await _providerEvidenceStore.LoadBenchmarkAsync(evidenceScope, ct).ConfigureAwait(false);
            // Such a benchmark also fails the approval test in the next gate, so it only raises
            // the flag and is never collected.
            if (benchmark is not null &&
                string.Equals(benchmark.CorrectnessEvidenceKind, "reviewed-speech-corpus", StringComparison.Ordinal) &&
                !IsApprovedSpeechCorpus(benchmark))
            {
                approvedReviewedCorpusMissing = true;
            }

            // Explicit versioned correctness remains the persisted source of
            // truth. A signed corpus proves plausibility only; it is never a
            // standalone substitute for binary/model load and ASR preflight.
            if (validation?.Passed == true &&
                benchmark is not null && IsApprovedSpeechCorpus(benchmark) &&
                string.Equals(validation.RequestedProviderId, descriptor.ProviderId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(validation.ActualProviderId, descriptor.ProviderId, StringComparison.OrdinalIgnoreCase))
            {
                // CPU is exempt. Every other provider needs validation that matches both its id
                // and this cache key, or its benchmark is skipped.
                if (descriptor.ProviderId != "cpu" &&
                    !HasExactProviderModelInferenceEvidence(validation, descriptor.ProviderId, cacheKey))
                {
                    reasons.Add($"{descriptor.ProviderId} benchmark excluded: no matching model-inference validation exists for the selected artifact.");
                    continue;
                }
                var capabilityId = ToCapabilityId(descriptor.ProviderId);
                // A provider with no capability id skips policy evaluation and its benchmark is
                // accepted directly.
                if (capabilityId is not null)
                {
                    // The device id from the model-load probe is passed only when the descriptor
                    // can confirm device identity; otherwise policy sees null.
                    var policyResult = EvaluatePolicy(
                        capabilityId,
                        descriptor.ProviderId,
                        snapshot,
                        new ProviderPolicyContext
                        {
                            RuntimeVersion = ResolvePolicyRuntimeVersion(snapshot.Runtime, descriptor.ProviderId),
                            BenchmarkEvidenceVersion = benchmark.EvidenceVersion,
                            ValidationLevel = ModelInferenceValidationLevel,
                            DeviceId = descriptor.CanConfirmDeviceIdentity ? validation.ModelLoadProbe?.DeviceId : null
                        });
                    if (policyResult.BlocksAcceleration)
                    {
                        // The OR-assignment keeps the flag set once any blocked provider equals
                        // the current backend, ignoring case.
                        currentProviderBlocked |= string.Equals(descriptor.ProviderId, current.BackendId, StringComparison.OrdinalIgnoreCase);
                        reasons.Add($"{descriptor.ProviderId} benchmark excluded by acceleration policy: {policyResult.Reason ?? policyResult.RuleId ?? "provider blocked"}");
                        continue;
                    }
                }
                benchmarks.Add(benchmark);
            }
        }
        // Ranking proceeds only if at least one kept benchmark has the reviewed-speech-corpus
        // kind, compared exactly and case-sensitively.
        if (!benchmarks.Any(benchmark => string.Equals(benchmark.CorrectnessEvidenceKind, "reviewed-speech-corpus", StringComparison.Ordinal)))
        {
            if (approvedReviewedCorpusMissing)
            {
                reasons.Add("Reviewed speech benchmark corpus is not approved by signed acceleration policy; existing backend selection is retained.");
            }
            // For example, if the current backend's evidence was blocked by policy and nothing
            // qualified, the result falls back to CPU rather than keeping the blocked backend.
            return currentProviderBlocked
                ? BuildCpuDecision("Signed acceleration policy blocked the current provider's benchmark evidence.", _activeModel.EngineId)
                : current;
        }

        // The set passed to the ranker always holds cpu and the current backend, compared
        // case-insensitively, so a current backend named CPU adds no second entry.
        var result = ProviderBenchmarkRanker.Rank(
            _activeModel.EngineId,
            _activeModel.Id,
            benchmarks,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "cpu",
                current.BackendId
            },
            _providerSelectionThresholds);
        // A missing winner yields a CPU decision even when the current decision used an
        // accelerated backend.
        if (result.WinningProviderId is null)
        {
            reasons.Add("Current provider-neutral benchmark evidence did not produce a correctness-gated winner with the required margin; CPU remains selected.");
            return BuildCpuDecision("Provider-neutral benchmark evidence did not qualify an accelerated provider.", _activeModel.EngineId);
        }

        var winner = result.WinningProviderId;
        reasons.Add($"Provider-neutral repeated benchmark evidence selected '{winner}' for model '{_activeModel.Id}'.");
        // When the winner equals the current backend, its GPU device and adapter fields are copied
        // over. For a different winner they are cleared and the selection source and outcome are
        // marked as provider-ranked evidence. CPU is always the only fallback.
        return new TranscriptionPathDecision
        {
            EngineId = _activeModel.EngineId,
            BackendId = winner,
            PreferGpu = winner != "cpu",
            GpuDeviceId = winner == current.BackendId ? current.GpuDeviceId : null,
            GpuDeviceSelectionSource = winner == current.BackendId ? current.GpuDeviceSelectionSource : "provider-neutral-evidence",
            GpuDeviceSelectionOutcome = winner == current.BackendId ? current.GpuDeviceSelectionOutcome : "provider-ranked",
            PolicySelectedAdapterName = winner == current.BackendId ? current.PolicySelectedAdapterName : null,
            PolicySelectedAdapterVendor = winner == current.BackendId ? current.PolicySelectedAdapterVendor : null,
            PolicySelectedAdapterVendorId = winner == current.BackendId ? current.PolicySelectedAdapterVendorId : null,
            PolicySelectedAdapterDeviceId = winner == current.BackendId ? current.PolicySelectedAdapterDeviceId : null,
            Reasons = [.. current.Reasons, $"Repeated provider-neutral evidence selected {winner}."],
            FallbackBackendIds = ["cpu"]
        };
    }
}
