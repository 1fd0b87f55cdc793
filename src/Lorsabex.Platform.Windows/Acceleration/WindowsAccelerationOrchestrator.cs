/*
 * Probes, validates and benchmarks the acceleration providers that can run the active speech model
 * on this Windows machine, and saves the validation and benchmark evidence for each one. The
 * constructor fills every service argument left null with a Windows or JSON-backed default, so
 * only the family qualification store, policy, provenance and model may stay null. Each public run
 * builds a fresh inventory snapshot, creates a production provider registry from it and asks the
 * registry for providers compatible with the active model. It then sends each provider through the
 * registry's probe, and through a benchmark or policy check where the run calls for one. Speed
 * proof runs the full provider campaign before any Whisper-specific benchmark, and family
 * refinement reuses qualifications that other models earned for the same engine and corpus.
 */
using System.IO;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    /// <summary>
    /// Passed as the policy context's validation level during family refinement, after a provider
    /// has passed a bounded load-and-inference check for the selected model.
    /// </summary>
    private const string ModelInferenceValidationLevel = "model-inference";
    private readonly IHardwareInventoryService _hardwareInventoryService;
    private readonly IRuntimeInventoryService _runtimeInventoryService;
    private readonly IAccelerationCapabilityProvider _capabilityProvider;
    private readonly IAccelerationComponentCatalog _componentCatalog;
    private readonly IAccelerationComponentInstallService _componentInstallService;
    private readonly IBackendValidationService _validationService;
    private readonly IBackendFailureStore _failureStore;
    private readonly IWhisperBackendSpeedStore _whisperSpeedStore;
    private readonly IModelLoadProbeService _modelLoadProbeService;
    private readonly IProviderEvidenceStore _providerEvidenceStore;
    /// <summary>
    /// Stays null when no store is passed and the evidence store does not implement the
    /// qualification interface; family refinement then returns a single reason instead of probing.
    /// </summary>
    private readonly IProviderFamilyQualificationStore? _providerFamilyQualificationStore;
    /// <summary>
    /// Resolved once at construction from the policy, the active model and the caller's thresholds,
    /// or default thresholds when none are passed.
    /// </summary>
    private readonly ProviderSelectionThresholds _providerSelectionThresholds;
    private readonly AccelerationFeatureFlags _featureFlags;
    private readonly AccelerationCompatibilityPolicy? _accelerationPolicy;
    private readonly AccelerationPolicyProvenance? _accelerationPolicyProvenance;
    private readonly AccelerationPreference _startupPreference;
    /// <summary>
    /// When null, the benchmark campaign returns an empty list, speed proof returns null and family
    /// refinement throws.
    /// </summary>
    private readonly ModelMetadata? _activeModel;
    private readonly string? _activeModelPath;
    private readonly ModelRuntimeSourceContext? _modelSourceContext;
    private readonly string _appVersion;
    private readonly TimeSpan _failureCooldown;
    /// <summary>
    /// Clamped to at least 1 in the constructor.
    /// </summary>
    private readonly int _failureSkipThreshold;
    /// <summary>
    /// Read once at construction, so later changes in the identity provider do not reach this
    /// instance.
    /// </summary>
    private readonly string _rolloutIdentity;

    /// <summary>
    /// Every dependency is optional so tests can inject fakes while production callers get the
    /// Windows implementations. Null arguments are replaced here, so later methods never null-check
    /// these services.
    /// </summary>
    public WindowsAccelerationOrchestrator(
        IHardwareInventoryService? hardwareInventoryService = null,
        IRuntimeInventoryService? runtimeInventoryService = null,
        IAccelerationCapabilityProvider? capabilityProvider = null,
        IAccelerationComponentCatalog? componentCatalog = null,
        IAccelerationComponentInstallService? componentInstallService = null,
        IBackendValidationService? validationService = null,
        IBackendFailureStore? failureStore = null,
        IWhisperBackendSpeedStore? whisperSpeedStore = null,
        IModelLoadProbeService? modelLoadProbeService = null,
        ModelMetadata? activeModel = null,
        string? activeModelPath = null,
        ModelRuntimeSourceContext? modelSourceContext = null,
        AccelerationFeatureFlags? featureFlags = null,
        AccelerationCompatibilityPolicy? accelerationPolicy = null,
        AccelerationPolicyProvenance? accelerationPolicyProvenance = null,
        AccelerationPreference startupPreference = AccelerationPreference.Automatic,
        string? appVersion = null,
        TimeSpan? failureCooldown = null,
        int failureSkipThreshold = 1,
        IAccelerationRolloutIdentityProvider? rolloutIdentityProvider = null,
        IProviderEvidenceStore? providerEvidenceStore = null,
        ProviderSelectionThresholds? providerSelectionThresholds = null,
        IProviderFamilyQualificationStore? providerFamilyQualificationStore = null)
    {
        _hardwareInventoryService = hardwareInventoryService ?? new WindowsHardwareInventoryService();
        _runtimeInventoryService = runtimeInventoryService ?? new WindowsRuntimeInventoryService();
        _capabilityProvider = capabilityProvider ?? new WindowsAccelerationCapabilityProvider();
        _componentCatalog = componentCatalog ?? new StaticAccelerationComponentCatalog();
        _componentInstallService = componentInstallService
            ?? new WindowsAccelerationComponentInstallService(new HttpClient());
        // Receives the caller's appVersion as given, which may be null; the ResolveAppVersion
        // fallback below sets only the _appVersion field.
        _validationService = validationService ?? new WindowsBackendValidationService(appVersion: appVersion);
        _failureStore = failureStore ?? new JsonBackendFailureStore();
        _whisperSpeedStore = whisperSpeedStore ?? new JsonWhisperBackendSpeedStore();
        _modelLoadProbeService = modelLoadProbeService ?? new WindowsDirectMlModelLoadProbeService(appVersion: appVersion);
        // The default evidence store writes under the user's local application data folder, in
        // Lorsabex\ProviderEvidence.
        _providerEvidenceStore = providerEvidenceStore
            ?? new JsonProviderEvidenceStore(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lorsabex",
                "ProviderEvidence"));
        // An explicit qualification store wins; otherwise the evidence store is reused when it
        // also implements the qualification interface, else the field stays null.
        _providerFamilyQualificationStore = providerFamilyQualificationStore ?? _providerEvidenceStore as IProviderFamilyQualificationStore;
        _providerSelectionThresholds = ProviderSelectionThresholdResolver.Resolve(
            accelerationPolicy,
            activeModel,
            providerSelectionThresholds ?? new ProviderSelectionThresholds());
        _featureFlags = featureFlags ?? new AccelerationFeatureFlags();
        _accelerationPolicy = accelerationPolicy;
        _accelerationPolicyProvenance = accelerationPolicyProvenance;
        _startupPreference = startupPreference;
        _activeModel = activeModel;
        _activeModelPath = activeModelPath;
        _modelSourceContext = modelSourceContext;
        _appVersion = appVersion ?? ResolveAppVersion();
        _failureCooldown = failureCooldown ?? DefaultFailureCooldown;
        // A threshold of 0 or -3 becomes 1, so the setting can never be zero or negative.
        _failureSkipThreshold = Math.Max(1, failureSkipThreshold);
        var rolloutProvider = rolloutIdentityProvider ?? new LocalAccelerationRolloutIdentityProvider();
        _rolloutIdentity = rolloutProvider.GetRolloutIdentity();
    }

    /// <summary>
    /// Returns the source context given at construction unchanged.
    /// </summary>
    public ModelRuntimeSourceContext? ModelSourceContext => _modelSourceContext;

    /// <summary>
    /// Returns null without touching the hardware when there is no active model. Otherwise it
    /// always runs the whole provider campaign first, and only then, for whisper.cpp models, runs
    /// the Whisper speed benchmark with the adapter and GPU device resolved from a fresh snapshot
    /// with no override.
    /// </summary>
    public async Task<WhisperBackendSpeedResult?> RunWhisperSpeedProofAsync(
        string modelPath,
        CancellationToken ct = default)
    {
        if (_activeModel is null)
        {
            return null;
        }

        // The campaign's result list is discarded; what matters here is the validation and
        // benchmark evidence it persists.
        await RunProviderBenchmarkCampaignAsync(modelPath, ct).ConfigureAwait(false);

        if (!IsWhisperCppModel(_activeModel))
        {
            return null;
        }

        // Built after the campaign, so the Whisper benchmark sees the inventory as it stands once
        // provider probing is done.
        var snapshot = BuildInventorySnapshot();
        var benchmarkService = new WindowsWhisperBackendSpeedBenchmarkService(_whisperSpeedStore, _appVersion);
        return await benchmarkService.RunIfNeededAsync(
            _activeModel,
            modelPath,
            snapshot.Hardware,
            snapshot.Runtime,
            ResolveSelectedWhisperAdapter(snapshot, null),
            ResolveSelectedWhisperGpuDeviceId(snapshot, null),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Untargeted overload: every compatible provider is benchmarked.
    /// </summary>
    public Task<IReadOnlyList<ProviderBenchmarkResult>> RunProviderBenchmarkCampaignAsync(
        string modelPath,
        CancellationToken ct = default)
        => RunProviderBenchmarkCampaignAsync(modelPath, null, ct);

    /// <summary>
    /// Returns one result per kept provider, in registry order. Because &amp;&amp; binds tighter
    /// than ||, the guard rejects a missing model, a blank path, or a path that is neither an
    /// existing file nor an existing directory, and returns an empty list rather than throwing.
    /// </summary>
    public async Task<IReadOnlyList<ProviderBenchmarkResult>> RunProviderBenchmarkCampaignAsync(
        string modelPath,
        string? targetedProviderId,
        CancellationToken ct = default)
    {
        if (_activeModel is null
            || string.IsNullOrWhiteSpace(modelPath)
            || !File.Exists(modelPath) && !Directory.Exists(modelPath))
        {
            return [];
        }

        var snapshot = BuildInventorySnapshot();
        var registry = WindowsProductionProviderRegistryFactory.Create(
            snapshot.Hardware,
            snapshot.Runtime,
            _validationService,
            _modelLoadProbeService);
        // With a target, only the CPU provider and the targeted provider survive, matched
        // case-insensitively, so a CPU baseline is benchmarked next to the target. For example, a
        // target of "DirectML" keeps "cpu" and "directml" if both are compatible. With no target,
        // every compatible provider is kept.
        var descriptors = registry.GetCompatibleProviders(_activeModel, snapshot.Hardware, snapshot.Runtime)
            .Where(descriptor =>
                string.IsNullOrWhiteSpace(targetedProviderId)
                || string.Equals(descriptor.ProviderId, "cpu", StringComparison.OrdinalIgnoreCase)
                || string.Equals(descriptor.ProviderId, targetedProviderId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var results = new List<ProviderBenchmarkResult>(descriptors.Length);

        foreach (var descriptor in descriptors)
        {
            // Cancellation is checked between providers; a provider already in its probe or
            // benchmark relies on that call honouring the token.
            ct.ThrowIfCancellationRequested();

            // Campaign probes allow up to 20 minutes, against 3 minutes for family refinement.
            var request = new ProviderValidationRequest
            {
                Provider = descriptor,
                Model = _activeModel,
                ModelPath = modelPath,
                Hardware = snapshot.Hardware,
                Runtime = snapshot.Runtime,
                Timeout = TimeSpan.FromMinutes(20)
            };

            var probe = registry.GetRequiredProbe(descriptor.ProviderId);

            var validation = await probe.ValidateAsync(request, ct).ConfigureAwait(false);
            var cacheKey = BuildProviderCacheKey(snapshot, descriptor.ProviderId);
            var evidenceScope = new ProviderEvidenceScope
            {
                EngineId = _activeModel.EngineId,
                ModelId = _activeModel.Id,
                ModelArtifactVersion = _activeModel.Version,
                ProviderId = descriptor.ProviderId,
                CacheKey = cacheKey
            };
            // Validation is saved whether or not it passed, so failures are recorded under the
            // same scope key as successes.
            await _providerEvidenceStore.SaveValidationAsync(evidenceScope, validation, ct).ConfigureAwait(false);
            if (!validation.Passed)
            {
                // A failed validation still yields a benchmark record that is stored and returned,
                // so callers see every kept provider, rejected ones included, and the loop skips
                // the real benchmark for it.
                var rejected = BuildRejectedBenchmark(request, cacheKey, validation);
                await _providerEvidenceStore.SaveBenchmarkAsync(rejected, ct).ConfigureAwait(false);
                results.Add(rejected);
                continue;
            }

            var factory = registry.GetRequiredFactory(descriptor.ProviderId);

            var benchmarkService = new WindowsProviderBenchmarkService(factory, _appVersion, 3);
            var benchmark = await benchmarkService.BenchmarkAsync(request, ct).ConfigureAwait(false);
            await _providerEvidenceStore.SaveBenchmarkAsync(benchmark, ct).ConfigureAwait(false);
            results.Add(benchmark);
        }

        return results;
    }

    /// <summary>
    /// Returns only the result list of the detailed campaign, dropping its other fields.
    /// </summary>
    public async Task<IReadOnlyList<ProviderBenchmarkResult>> RunReviewedSpeechBenchmarkCampaignAsync(
        string modelPath,
        string corpusManifestPath,
        CancellationToken ct = default)
        => (await RunReviewedSpeechBenchmarkCampaignDetailedAsync(modelPath, corpusManifestPath, ct).ConfigureAwait(false)).Results;

    /// <summary>
    /// Throws when the active model or its path is missing, or when the corpus hash fails the
    /// SHA-256 check. Other failures come back as reasons on the result. It looks for a non-CPU
    /// provider that earned a family qualification on another model for the same engine and corpus,
    /// then confirms it on the selected model with a short probe and a policy check.
    /// </summary>
    public async Task<ProviderFamilyModelRefinementResult> RunFamilyModelRefinementAsync(
        string modelPath,
        string referenceCorpusSha256,
        CancellationToken ct = default)
    {
        if (_activeModel is null || string.IsNullOrWhiteSpace(modelPath)
            || !File.Exists(modelPath) && !Directory.Exists(modelPath))
        {
            throw new InvalidOperationException("An installed active model is required for family refinement.");
        }

        if (!IsSha256(referenceCorpusSha256))
        {
            throw new ArgumentException("A reviewed corpus SHA-256 is required.", nameof(referenceCorpusSha256));
        }

        var reasons = new List<string>();
        // Baseline result; each return copies it with `with`, and Reasons is replaced with an
        // array snapshot of the shared list.
        var empty = new ProviderFamilyModelRefinementResult
        {
            EngineId = _activeModel.EngineId,
            ModelId = _activeModel.Id,
            ModelArtifactVersion = _activeModel.Version,
            Reasons = reasons
        };
        if (_providerFamilyQualificationStore is null)
        {
            return empty with { Reasons = ["No family qualification store is available."] };
        }

        // The file-level hash is preferred; the model-level hash is used only when the file hash
        // is null.
        var modelHash = _activeModel.File.Sha256 ?? _activeModel.Sha256;
        if (!IsSha256(modelHash))
        {
            return empty with { Reasons = ["The selected model lacks a catalog artifact SHA-256."] };
        }

        var snapshot = BuildInventorySnapshot();
        var registry = WindowsProductionProviderRegistryFactory.Create(
            snapshot.Hardware,
            snapshot.Runtime,
            _validationService,
            _modelLoadProbeService);
        var candidates = new List<(ProviderDescriptor Descriptor, ProviderFamilyQualification Qualification)>();
        foreach (var descriptor in registry.GetCompatibleProviders(_activeModel, snapshot.Hardware, snapshot.Runtime))
        {
            // The CPU provider is never a refinement target, and providers with no capability id
            // are skipped without a reason.
            if (descriptor.ProviderId == "cpu") continue;
            var capabilityId = ToCapabilityId(descriptor.ProviderId);
            if (capabilityId is null) continue;
            // First policy pass without probe context; a blocked provider is reported in the
            // reasons and not probed.
            var policy = EvaluatePolicy(capabilityId, descriptor.ProviderId, snapshot);
            if (policy.BlocksAcceleration)
            {
                reasons.Add($"{descriptor.ProviderId} refinement skipped: {policy.Reason}");
                continue;
            }

            var familyScope = ProviderFamilyEvidenceScope.FromModelKey(
                _activeModel.EngineId,
                descriptor.ProviderId,
                referenceCorpusSha256,
                BuildProviderCacheKey(snapshot, descriptor.ProviderId));
            var qualification = await _providerFamilyQualificationStore.LoadFamilyQualificationAsync(familyScope, ct).ConfigureAwait(false);
            // Qualifications that are missing or do not match the family scope are skipped
            // silently. So are those earned by this same model and artifact hash, because
            // refinement only transfers evidence from a different model.
            if (qualification is null || !qualification.Matches(familyScope)) continue;
            if (string.Equals(qualification.SourceModelId, _activeModel.Id, StringComparison.OrdinalIgnoreCase)
                && string.Equals(qualification.SourceModelArtifactSha256, modelHash, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            candidates.Add((descriptor, qualification));
        }

        if (candidates.Count == 0)
        {
            reasons.Add("No qualified provider from another model is compatible with this execution family and corpus.");
            return empty with { Reasons = reasons.ToArray() };
        }

        // Candidates are tried in ascending relative real-time factor to CPU, ties broken by
        // provider id. For example, a provider at 0.4 is tried before one at 0.7, and the first
        // one that passes every check is returned.
        foreach (var candidate in candidates
            .OrderBy(candidate => candidate.Qualification.RelativeRealTimeFactorToCpu)
            .ThenBy(candidate => candidate.Descriptor.ProviderId, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var request = new ProviderValidationRequest
            {
                Provider = candidate.Descriptor,
                Model = _activeModel,
                ModelPath = modelPath,
                Hardware = snapshot.Hardware,
                Runtime = snapshot.Runtime,
                Timeout = TimeSpan.FromMinutes(3)
            };

            ProviderValidationResult validation;
            try
            {
                // A probe exception, other than cancellation, becomes a reason and the next
                // candidate is tried; cancellation propagates to the caller.
                validation = await registry.GetRequiredProbe(candidate.Descriptor.ProviderId)
                    .ValidateAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                reasons.Add($"{candidate.Descriptor.ProviderId} model refinement failed: {ex.GetType().Name}.");
                continue;
            }

            var evidenceScope = new ProviderEvidenceScope
            {
                EngineId = _activeModel.EngineId,
                ModelId = _activeModel.Id,
                ModelArtifactVersion = _activeModel.Version,
                ProviderId = candidate.Descriptor.ProviderId,
                CacheKey = BuildProviderCacheKey(snapshot, candidate.Descriptor.ProviderId)
            };
            // Saved before the acceptance checks, so rejected refinement attempts are still
            // persisted as evidence.
            await _providerEvidenceStore.SaveValidationAsync(evidenceScope, validation, ct).ConfigureAwait(false);
            var refinementProbe = validation.ModelLoadProbe;
            // Acceptance requires clean validation and a present probe that initialised and ran
            // inference, with no CPU fallback, timeout, cancellation or failure category. The
            // requested and actual providers must both be this candidate, and the probe's engine,
            // model id, version and artifact SHA-256 must match the active model. Any single
            // mismatch rejects the candidate.
            if (!validation.Passed
                || validation.CpuFallbackOccurred
                || validation.FailureCategory != BackendValidationFailureCategory.None
                || validation.ModelFit.State == ModelProviderFitState.Blocked
                || !string.Equals(validation.ActualProviderId, candidate.Descriptor.ProviderId, StringComparison.OrdinalIgnoreCase)
                || refinementProbe is null || !refinementProbe.InitializationSucceeded
                || !refinementProbe.InferenceSucceeded || refinementProbe.CpuFallbackOccurred
                || refinementProbe.TimedOut || refinementProbe.Cancelled
                || refinementProbe.FailureCategory != BackendValidationFailureCategory.None
                || !string.Equals(refinementProbe.EngineId, _activeModel.EngineId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(refinementProbe.ModelId, _activeModel.Id, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(refinementProbe.ModelArtifactVersion, _activeModel.Version, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(refinementProbe.RequestedProviderId, candidate.Descriptor.ProviderId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(refinementProbe.ActualProviderId, candidate.Descriptor.ProviderId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(refinementProbe.CacheKey?.ModelArtifactSha256, modelHash, StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add($"{candidate.Descriptor.ProviderId} did not pass the selected model's bounded load and inference check.");
                continue;
            }

            // A fit warning is kept as a reason but does not reject the candidate.
            if (validation.ModelFit.State == ModelProviderFitState.SupportedWithWarning)
            {
                reasons.Add(validation.ModelFit.Reason);
            }

            // The second policy pass adds probe-derived context. The device id is trusted only
            // when the descriptor can confirm device identity, and is otherwise left null.
            var policyCapability = ToCapabilityId(candidate.Descriptor.ProviderId);
            var policyContext = new ProviderPolicyContext
            {
                RuntimeVersion = ResolvePolicyRuntimeVersion(snapshot.Runtime, candidate.Descriptor.ProviderId),
                DeviceId = candidate.Descriptor.CanConfirmDeviceIdentity ? refinementProbe.DeviceId : null,
                ValidationLevel = ModelInferenceValidationLevel
            };
            var refinementPolicy = EvaluatePolicy(policyCapability, candidate.Descriptor.ProviderId, snapshot, policyContext);
            if (refinementPolicy.BlocksAcceleration)
            {
                reasons.Add($"{candidate.Descriptor.ProviderId} refinement rejected by policy: {refinementPolicy.Reason}");
                continue;
            }

            // The first candidate to pass both checks ends the loop; later candidates are never
            // probed.
            reasons.Add($"{candidate.Descriptor.ProviderId} passed bounded refinement for the selected model.");
            return empty with
            {
                SelectedProviderId = candidate.Descriptor.ProviderId,
                SourceQualification = candidate.Qualification,
                ModelValidation = validation,
                Reasons = reasons.ToArray()
            };
        }

        // Reached only when every candidate failed, with one reason per attempt.
        return empty with { Reasons = reasons.ToArray() };
    }

    /// <summary>
    /// Defaults to 3 measured runs and no provider restriction.
    /// </summary>
    public Task<ReviewedSpeechCampaignResult> RunReviewedSpeechBenchmarkCampaignDetailedAsync(
        string modelPath,
        string corpusManifestPath,
        CancellationToken ct = default)
        => RunReviewedSpeechBenchmarkCampaignDetailedAsync(modelPath, corpusManifestPath, 3, ct);

    public Task<ReviewedSpeechCampaignResult> RunReviewedSpeechBenchmarkCampaignDetailedAsync(
        string modelPath,
        string corpusManifestPath,
        int measuredRuns,
        CancellationToken ct = default)
        => RunReviewedSpeechBenchmarkCampaignCoreAsync(modelPath, corpusManifestPath, measuredRuns, null, ct);

    /// <summary>
    /// Not async, so a blank or CPU provider id throws ArgumentException straight from the call
    /// instead of returning a faulted task.
    /// </summary>
    public Task<ReviewedSpeechCampaignResult> RunFamilyConfirmedSpeechCampaignAsync(
        string modelPath,
        string corpusManifestPath,
        string providerId,
        int measuredRuns = 3,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(providerId) || string.Equals(providerId, "cpu", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("A non-CPU family provider is required.", nameof(providerId));
        }

        // The provider id is passed to the shared core as its provider argument; the
        // reviewed-speech overloads pass null there.
        return RunReviewedSpeechBenchmarkCampaignCoreAsync(modelPath, corpusManifestPath, measuredRuns, providerId, ct);
    }
}
