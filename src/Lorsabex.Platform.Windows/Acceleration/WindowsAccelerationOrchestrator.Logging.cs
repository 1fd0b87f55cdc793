/*
 * Runs a reviewed-speech benchmark campaign over the active model's compatible providers, and also
 * resets stored failures, writes structured diagnostic log events and resolves a DirectML
 * validation result. The campaign loads the corpus, takes one inventory snapshot, orders providers
 * with CPU first and then by any prior family real-time factor, and validates then benchmarks each
 * provider, saving evidence as it goes. The CPU run's normalized transcripts become the baseline
 * for every later provider, and a failed CPU run ends the loop. When a family-qualification store
 * is present, the finished results are ranked once to save new qualifications and retire stale
 * ones. The logging helpers derive severity and outcome from each result. The DirectML helper
 * appends skip reasons to, and records results in, collections owned by its caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Windows implementation of the acceleration orchestrator.
/// Coordinates startup selection, repair planning, background probing, and diagnostics.
/// </summary>
public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    /// <summary>
    /// Evaluates a pinned reviewed-speech corpus across every installable,
    /// model-compatible production provider for the active model.
    /// </summary>
    private async Task<ReviewedSpeechCampaignResult> RunReviewedSpeechBenchmarkCampaignCoreAsync(
        string modelPath,
        string corpusManifestPath,
        int measuredRuns,
        string? targetedProviderId,
        CancellationToken ct = default)
    {
        // The range is inclusive, so 3 through 20 are accepted and values such as 2 or 21 throw
        // before the corpus, inventory or any store is touched.
        if (measuredRuns is < 3 or > 20)
            throw new ArgumentOutOfRangeException(nameof(measuredRuns));
        // The model path may name either a file or a directory, and an empty or whitespace path is
        // rejected even when an active model is set.
        if (_activeModel is null ||
            string.IsNullOrWhiteSpace(modelPath) ||
            (!File.Exists(modelPath) && !Directory.Exists(modelPath)))
            throw new InvalidOperationException("An installed active model is required for reviewed speech benchmarking.");

        // The corpus supplies Id, FixtureSetSha256 and Sha256, which later tag rejected benchmarks
        // and key the family-qualification scopes.
        var corpus = ReviewedSpeechCorpusLoader.Load(corpusManifestPath);
        // One snapshot is reused for the whole campaign, so the registry, inventory and every
        // provider cache key see the same hardware and runtime state.
        var snapshot = BuildInventorySnapshot();
        var registry = WindowsProductionProviderRegistryFactory.Create(
            snapshot.Hardware,
            snapshot.Runtime,
            _validationService,
            _modelLoadProbeService);
        // This inventory only feeds the candidate summary in the returned result and plays no part
        // in choosing which providers run.
        var inventory = new WindowsProviderRuntimeInventory()
            .GetProviders(snapshot.Hardware, snapshot.Runtime);
        // Sorting on key 0 for the exact id "cpu" and 1 otherwise puts CPU first, and because
        // OrderBy is stable the other providers keep the registry's order.
        var compatible = registry.GetCompatibleProviders(
                _activeModel,
                snapshot.Hardware,
                snapshot.Runtime)
            .OrderBy(static provider => provider.ProviderId == "cpu"
                    ? 0
                    : 1)
            .ToArray();
        // Narrowing to a targeted provider happens in the selection helper, and the check further
        // down still demands a provider with id "cpu" at the front.
        var campaignProviders = ReviewedSpeechCampaignProviderSelection
            .Select(compatible, targetedProviderId);
        // Both maps use case-insensitive keys. familyOrder holds each provider's prior relative
        // real-time factor to CPU, and the second map keeps the scope with the qualification so a
        // stale entry can be invalidated later.
        var familyOrder = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var priorFamilyQualifications = new Dictionary<string,
            (ProviderFamilyEvidenceScope Scope, ProviderFamilyQualification Qualification)>(
            StringComparer.OrdinalIgnoreCase);
        // Without a qualification store, no priors are loaded, non-CPU providers keep selection
        // order, and nothing is saved or retired after the loop.
        if (_providerFamilyQualificationStore is not null)
        {
            foreach (var candidate in
                campaignProviders.Where(static candidate => candidate.ProviderId != "cpu"))
            {
                // The lookup scope combines engine, provider, corpus hash and the snapshot's cache
                // key for that provider, so a qualification recorded against another corpus or
                // cache identity is not found.
                var scope = ProviderFamilyEvidenceScope.FromModelKey(
                    _activeModel.EngineId,
                    candidate.ProviderId,
                    corpus.Sha256,
                    BuildProviderCacheKey(snapshot, candidate.ProviderId));
                var prior = await _providerFamilyQualificationStore
                    .LoadFamilyQualificationAsync(scope, ct)
                    .ConfigureAwait(false);
                if (prior is not null)
                {
                    familyOrder[candidate.ProviderId] =
                        prior.RelativeRealTimeFactorToCpu;
                    priorFamilyQualifications[candidate.ProviderId] = (scope, prior);
                }
            }
        }
        // CPU stays first, and the rest sort by ascending prior factor with unknown providers last
        // via PositiveInfinity. For example, priors of 0.4 for A and 0.7 for B, with none for C,
        // give cpu, A, B, C.
        var ordered = campaignProviders
            .OrderBy(static candidate => candidate.ProviderId == "cpu"
                    ? 0
                    : 1)
            .ThenBy(candidate => familyOrder.TryGetValue(candidate.ProviderId, out var rtf)
                ? rtf
                : double.PositiveInfinity)
            .ToArray();
        // CPU must run first because its transcripts become the comparison baseline. An empty
        // selection, or a targeted selection without "cpu", therefore throws here.
        if (ordered.Length == 0 || ordered[0].ProviderId != "cpu")
            throw new InvalidOperationException("A CPU provider is required for speech corpus comparison.");

        // Every provider attempted gets exactly one entry here, whether rejected or benchmarked,
        // in run order.
        var results = new List<ProviderBenchmarkResult>(ordered.Length);
        // The baseline stays null through the CPU run itself and is set only once CPU passes its
        // gates.
        IReadOnlyDictionary<string, string>? cpuBaseline = null;
        foreach (var descriptor in ordered)
        {
            // Cancellation is checked between providers, and each awaited call also receives the
            // token.
            ct.ThrowIfCancellationRequested();
            // Validation uses a fixed 20-minute timeout, whatever the value of measuredRuns.
            var request = new ProviderValidationRequest
            {
                Provider = descriptor,
                Model = _activeModel,
                ModelPath = modelPath,
                Hardware = snapshot.Hardware,
                Runtime = snapshot.Runtime,
                Timeout = TimeSpan.FromMinutes(20)
            };
            // This scope keys the stored validation evidence by engine, model id, artifact
            // version, provider and snapshot-derived cache key.
            var scope = new ProviderEvidenceScope
            {
                EngineId = _activeModel.EngineId,
                ModelId = _activeModel.Id,
                ModelArtifactVersion = _activeModel.Version,
                ProviderId = descriptor.ProviderId,
                CacheKey = BuildProviderCacheKey(snapshot, descriptor.ProviderId)
            };
            // The validation is saved before its outcome is checked, so failed validations are
            // persisted as well.
            var validation = await registry.GetRequiredProbe(descriptor.ProviderId)
                .ValidateAsync(request, ct)
                .ConfigureAwait(false);
            await _providerEvidenceStore.SaveValidationAsync(scope, validation, ct).ConfigureAwait(false);
            if (!validation.Passed)
            {
                // A rejected benchmark carries the corpus identifiers so it is stored and ranked
                // alongside passing runs on the same corpus.
                var rejected = BuildRejectedBenchmark(request, scope.CacheKey, validation) with
                {
                    CorrectnessEvidenceKind = "reviewed-speech-corpus",
                    FixtureSetId = corpus.Id,
                    FixtureSetSha256 = corpus.FixtureSetSha256,
                    ReferenceCorpusId = corpus.Id,
                    ReferenceCorpusSha256 = corpus.Sha256
                };
                await _providerEvidenceStore.SaveBenchmarkAsync(rejected, ct).ConfigureAwait(false);
                results.Add(rejected);
                // A CPU validation failure ends the campaign because no baseline can exist, while
                // a failure on any other provider only moves on to the next one.
                if (descriptor.ProviderId == "cpu") break;
                continue;
            }
            // Because measured runs change, the timeout scales linearly: 3 runs give 20 minutes
            // and 20 runs give about 133.3 minutes.
            var benchmarkRequest = request with
            {
                // Clip warm-ups and measured runs can each consume up to
                // two minutes, matching the mandatory 3 x 20 release budget.
                Timeout = TimeSpan.FromMinutes(20.0 * measuredRuns / 3.0)
            };
            // A fresh benchmark service is built for each provider, using that provider's factory
            // and the requested run count.
            var service = new WindowsProviderBenchmarkService(
                registry.GetRequiredFactory(descriptor.ProviderId),
                _appVersion,
                measuredRuns);
            // cpuBaseline is null for the CPU run and holds CPU's normalized transcripts for every
            // provider benchmarked after it.
            var observation = await service.BenchmarkReviewedSpeechAsync(
                benchmarkRequest,
                corpus,
                cpuBaseline,
                ct).ConfigureAwait(false);
            await _providerEvidenceStore.SaveBenchmarkAsync(observation.Result, ct).ConfigureAwait(false);
            results.Add(observation.Result);
            // The CPU run must pass correctness, pass stability and report no failure category.
            // Otherwise the loop stops, so results then holds only the CPU entry.
            if (descriptor.ProviderId == "cpu")
            {
                if (!observation.Result.PassedCorrectnessGate ||
                    !observation.Result.PassedStabilityGate ||
                    observation.Result.FailureCategory != BackendValidationFailureCategory.None)
                {
                    // GPU comparisons are meaningless without a qualified
                    // CPU correctness baseline.
                    break;
                }
                // The baseline is assigned only here, after the CPU gates pass.
                cpuBaseline = observation.NormalizedTranscripts;
            }
        }
        // Ranking runs once over all collected results, including rejected entries, with "cpu"
        // passed as the reference set.
        if (_providerFamilyQualificationStore is not null)
        {
            // Family ordering is an advisory index. Measure it from the
            // complete numeric campaign in one pass, rather than repeatedly
            // recomputing R(P, c) as each provider is evaluated.
            var campaignRanking = ProviderBenchmarkRanker.Rank(
                _activeModel.EngineId,
                _activeModel.Id,
                results,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "cpu"
                },
                _providerSelectionThresholds);
            // Only a passing CPU entry, matched case-insensitively on requested provider id, can
            // anchor new qualifications, and without one no qualification is saved.
            var cpuEntry = campaignRanking.Entries.FirstOrDefault(static entry =>
                entry.Passed &&
                string.Equals(entry.Benchmark.RequestedProviderId,
                    "cpu",
                    StringComparison.OrdinalIgnoreCase));
            // Providers recorded here received a fresh qualification, so their prior entries are
            // left alone by the retirement pass below.
            var refreshedProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (cpuEntry is not null)
            {
                // Each passing non-CPU entry is paired with the CPU entry to derive its relative
                // qualification.
                foreach (var gpuEntry in campaignRanking.Entries.Where(static entry =>
                    entry.Passed &&
                    !string.Equals(entry.Benchmark.RequestedProviderId,
                        "cpu",
                        StringComparison.OrdinalIgnoreCase)))
                {
                    // TryCreate can return null. That provider is then not refreshed, and its
                    // prior may be retired below.
                    var qualification = ProviderFamilyQualification.TryCreate(cpuEntry, gpuEntry);
                    if (qualification is null) continue;
                    // The save scope is built the same way as the lookup scope, but it uses the
                    // GPU benchmark's own cache key and the qualification's corpus hash.
                    var scope = ProviderFamilyEvidenceScope.FromModelKey(
                        qualification.EngineId,
                        qualification.ProviderId,
                        qualification.ReferenceCorpusSha256,
                        gpuEntry.Benchmark.CacheKey);
                    await _providerFamilyQualificationStore
                        .SaveFamilyQualificationAsync(scope, qualification, ct)
                        .ConfigureAwait(false);
                    refreshedProviders.Add(qualification.ProviderId);
                }
            }

            // A campaign for another internal cache identity must not erase a
            // still-current ORT/model qualification. If CPU re-established the
            // exact model/corpus baseline but no replacement qualification was
            // produced for a provider, that provider's old advisory signal is
            // no longer current and must be retired rather than left queueable.
            foreach (var prior in priorFamilyQualifications)
            {
                // This retirement pass runs whether or not a passing CPU entry was found, and it
                // skips only the providers refreshed above.
                if (refreshedProviders.Contains(prior.Key)) continue;
                // A prior is retired only when it was measured against the same model id and
                // artifact version as the active model, compared case-insensitively.
                if (!string.Equals(prior.Value.Qualification.SourceModelId,
                        _activeModel.Id,
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(prior.Value.Qualification.SourceModelArtifactVersion,
                        _activeModel.Version,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // The file-level hash is preferred, with the model-level hash as the fallback. A
                // prior recorded against a different artifact hash is kept.
                var priorArtifactSha = _activeModel.File.Sha256 ?? _activeModel.Sha256;
                if (!string.Equals(prior.Value.Qualification.SourceModelArtifactSha256,
                        priorArtifactSha,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // Invalidation uses the exact scope the prior was loaded from, so qualifications
                // under other scopes are untouched.
                await _providerFamilyQualificationStore
                    .InvalidateFamilyQualificationAsync(prior.Value.Scope, ct)
                    .ConfigureAwait(false);
            }
        }
        // The candidate summary receives the full compatible list rather than the targeted
        // selection, together with the inventory, all results and the target id.
        return new ReviewedSpeechCampaignResult(
            results,
            ReviewedSpeechCampaignCandidates.Build(
                _activeModel,
                inventory,
                compatible,
                results,
                targetedProviderId));
    }

    /// <summary>
    /// Clearing recorded failures for one capability is delegated entirely to the failure store.
    /// </summary>
    public Task ResetFailuresAsync(string capabilityId, CancellationToken ct = default)
    {
        return _failureStore.ClearAsync(capabilityId, ct);
    }

    /// <summary>
    /// Severity becomes Warning when any failure reason exists, and the outcome reads "fallback" or
    /// "selected" from UsedFallback. The duration is truncated and clamped at zero, so 12.9 ms logs
    /// as 12 and a negative span logs as 0.
    /// </summary>
    private static void LogStartupResult(AccelerationStartupResult result)
    {
        // The two null arguments are passed positionally before properties, and missing model
        // source context logs model_source as "unavailable".
        DebugLog.LogDiagnostic(
            "acceleration_startup_selection_completed",
            $"[AccelerationOrchestrator] Startup selected {result.ActiveBackendId} for {result.RequestedBackendId}.",
            result.FailureReasons.Count > 0 ? LogSeverity.Warning : LogSeverity.Info,
            LogCategory.Engine,
            "AccelerationOrchestrator",
            result.UsedFallback ? "fallback" : "selected",
            null,
            null,
            properties: new Dictionary<string, object?>
            {
                ["mode"] = result.Mode.ToString(),
                ["preference"] = result.Preference.ToString(),
                ["requestedBackendId"] = result.RequestedBackendId,
                ["activeBackendId"] = result.ActiveBackendId,
                ["engineId"] = result.SelectedBackendDecision?.EngineId,
                ["preferGpu"] = result.SelectedBackendDecision?.PreferGpu,
                ["usedFallback"] = result.UsedFallback,
                ["durationMs"] = Math.Max(0L, (long)(result.CompletedAt - result.StartedAt).TotalMilliseconds),
                ["validationResultCount"] = result.ValidationResults.Count,
                ["skipReasons"] = result.SkipReasons,
                ["failureReasons"] = result.FailureReasons,
                ["selectionReasons"] = result.SelectedBackendDecision?.Reasons,
                ["fallbackBackendIds"] = result.SelectedBackendDecision?.FallbackBackendIds,
                ["model_id"] = result.ModelSourceContext?.ModelId,
                ["engine_id"] = result.ModelSourceContext?.EngineId,
                ["model_version"] = result.ModelSourceContext?.ModelVersion,
                ["model_source"] = result.ModelSourceContext?.ModelSource ?? "unavailable"
            });
    }

    /// <summary>
    /// Severity and outcome both follow Activated alone. The validation fields log null when there
    /// is no validation result.
    /// </summary>
    private static void LogActivationResult(AccelerationActivationResult result)
    {
        DebugLog.LogDiagnostic(
            "acceleration_activation_completed",
            $"[AccelerationOrchestrator] Activation request {result.RequestedBackendId} -> {result.ActiveBackendId}.",
            result.Activated ? LogSeverity.Info : LogSeverity.Warning,
            LogCategory.Engine,
            "AccelerationOrchestrator",
            result.Activated ? "activated" : "fallback",
            null,
            null,
            properties: new Dictionary<string, object?>
            {
                ["requestedCapabilityId"] = result.RequestedCapabilityId,
                ["requestedBackendId"] = result.RequestedBackendId,
                ["activeBackendId"] = result.ActiveBackendId,
                ["activated"] = result.Activated,
                ["usedFallback"] = result.UsedFallback,
                ["validationPassed"] = result.ValidationResult?.Passed,
                ["validationDurationMs"] = result.ValidationResult?.DurationMs,
                ["failureCategory"] = result.ValidationResult?.FailureCategory.ToString(),
                ["errorMessage"] = result.ErrorMessage,
                ["reasons"] = result.Reasons,
                ["selectionReasons"] = result.SelectedBackendDecision?.Reasons
            });
    }

    /// <summary>
    /// The error message appears in the text only on failure, while the properties carry it in both
    /// cases, along with the installed file count when an install result exists.
    /// </summary>
    private static void LogRepairResult(AccelerationRepairResult result)
    {
        DebugLog.LogDiagnostic(
            "acceleration_component_repair_evaluated",
            result.Succeeded
                ? $"[AccelerationOrchestrator] Repair completed for {result.CapabilityId}."
                : $"[AccelerationOrchestrator] Repair failed for {result.CapabilityId}: {result.ErrorMessage}",
            result.Succeeded ? LogSeverity.Info : LogSeverity.Warning,
            LogCategory.Engine,
            "AccelerationOrchestrator",
            result.Succeeded ? "passed" : "failed",
            null,
            null,
            properties: new Dictionary<string, object?>
            {
                ["capabilityId"] = result.CapabilityId,
                ["componentId"] = result.ComponentId,
                ["succeeded"] = result.Succeeded,
                ["repairedFiles"] = result.RepairedFiles,
                ["installedFileCount"] = result.InstallResult?.InstalledFiles.Count,
                ["validationPassed"] = result.ValidationResult?.Passed,
                ["validationDurationMs"] = result.ValidationResult?.DurationMs,
                ["failureCategory"] = result.ValidationResult?.FailureCategory.ToString(),
                ["errorMessage"] = result.ErrorMessage,
                ["reasons"] = result.Reasons
            });
    }

    /// <summary>
    /// This snapshot event is always logged at Info, and the runtime component flags are copied as
    /// they are so the log shows which CUDA, cuBLAS, Vulkan and DirectML pieces were detected.
    /// </summary>
    private static void LogDiagnosticsSnapshot(AccelerationDiagnosticsSnapshot snapshot)
    {
        DebugLog.LogDiagnostic(
            "acceleration_diagnostics_snapshot_built",
            $"[AccelerationOrchestrator] Diagnostics snapshot built: active={snapshot.ActiveBackendId}, requested={snapshot.RequestedBackendId}.",
            LogSeverity.Info,
            LogCategory.Engine,
            "AccelerationOrchestrator",
            properties: new Dictionary<string, object?>
            {
                ["requestedBackendId"] = snapshot.RequestedBackendId,
                ["activeBackendId"] = snapshot.ActiveBackendId,
                ["usedFallback"] = snapshot.UsedFallback,
                ["inactiveReason"] = snapshot.InactiveReason,
                ["validationResultCount"] = snapshot.ValidationResults.Count,
                ["recentFailureCount"] = snapshot.RecentFailures.Count,
                ["gpuCount"] = snapshot.Gpus.Count,
                ["directMlSource"] = snapshot.RuntimeComponents.DirectMlSource,
                ["cudaDriverPresent"] = snapshot.RuntimeComponents.NvCudaPresent,
                ["cudartPresent"] = snapshot.RuntimeComponents.CudartPresent,
                ["cublasPresent"] = snapshot.RuntimeComponents.CublasPresent,
                ["cublasLtPresent"] = snapshot.RuntimeComponents.CublasLtPresent,
                ["vulkanPresent"] = snapshot.RuntimeComponents.SystemVulkanPresent,
                ["selectionReasons"] = snapshot.SelectionReasons,
                ["model_id"] = snapshot.ModelSourceContext?.ModelId,
                ["engine_id"] = snapshot.ModelSourceContext?.EngineId,
                ["model_version"] = snapshot.ModelSourceContext?.ModelVersion,
                ["model_source"] = snapshot.ModelSourceContext?.ModelSource ?? "unavailable"
            });
    }

    /// <summary>
    /// Gates are checked in order: feature flag, capability availability, policy, then mode. Each
    /// early exit appends one skip reason and returns null without touching validationResults.
    /// </summary>
    private async Task<BackendValidationResult?> ResolveDirectMlValidationAsync(
        AccelerationStartupMode mode,
        InventorySnapshot snapshot,
        Dictionary<string, BackendValidationResult> validationResults,
        List<string> skipReasons,
        CancellationToken ct)
    {
        if (!_featureFlags.EnableDirectMlValidation)
        {
            skipReasons.Add("DirectML validation is disabled by the current feature flags.");
            return null;
        }

        // The capability id match is case-insensitive, and a missing capability yields null, which
        // CanValidateCapability receives as is.
        var capability = snapshot.Capabilities.FirstOrDefault(c =>
            string.Equals(c.CapabilityId, "directml-onnx", StringComparison.OrdinalIgnoreCase));

        if (!CanValidateCapability(capability))
        {
            // A generic reason is used when the capability is absent or has no status summary.
            skipReasons.Add(capability?.StatusSummary ?? "DirectML is not available for validation on this device.");
            return null;
        }
        // Policy is evaluated with no verified provider context, since no DirectML validation has
        // been resolved at this point.
        var policyDecision = EvaluatePolicy(
            capabilityId: "directml-onnx",
            backendId: "directml",
            snapshot: snapshot,
            verifiedProviderContext: null);
        if (policyDecision.BlocksAcceleration)
        {
            // When the policy gives no reason, the skip text names the blocking rule id instead.
            skipReasons.Add(policyDecision.Reason
                ?? $"Acceleration policy rule '{policyDecision.RuleId}' disabled DirectML validation.");
            return null;
        }

        BackendValidationResult? result;
        // Only FullValidation runs a live validation. Every other mode reads a cached result keyed
        // by app version, hardware and runtime, so a change in any of these misses the cache.
        if (mode == AccelerationStartupMode.FullValidation)
        {
            result = await _validationService
                .ValidateAsync("directml-onnx", snapshot.Hardware, snapshot.Runtime, ct)
                .ConfigureAwait(false);
        }
        else
        {
            var cacheKey = ValidationCacheKey.Build(_appVersion, snapshot.Hardware, snapshot.Runtime);
            result = await _validationService.GetCachedResultAsync("directml-onnx", cacheKey, ct).ConfigureAwait(false);
            if (result is null)
            {
                // A cache miss is reported as a skip reason, and the method still returns null.
                skipReasons.Add("No cached DirectML validation result is available yet.");
            }
        }

        // Only a non-null result is stored, and it overwrites any earlier "directml-onnx" entry in
        // the caller's dictionary.
        if (result is not null)
        {
            validationResults["directml-onnx"] = result;
        }

        return result;
    }
}
