/*
 * Decides whether whisper.cpp should run on Vulkan or CPU for a model by timing real
 * transcriptions of synthetic audio on both, then stores the verdict keyed by app version and
 * hardware. RunIfNeededAsync rejects cases that don't apply, returns a cached completed result if
 * there is one, and otherwise runs four CPU fixtures of growing length, each gated on the one
 * before. The four Vulkan fixtures run only when every CPU fixture has completed. Each fixture,
 * whether measured or skipped, appends one record to a shared list, and that list drives the
 * campaign state and the first reported failure. A global campaign timeout is linked with the
 * caller's token, and each fixture adds its own timeout on top. The result prefers Vulkan only if
 * it passes the production eligibility checks; otherwise it is switched to CPU before it is saved.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed class WindowsWhisperBackendSpeedBenchmarkService
{
    private readonly IWhisperBackendSpeedStore _store;
    private readonly string _appVersion;
    private readonly IWhisperRuntimeAdapterProbe _runtimeAdapterProbe;
    private readonly IWhisperRuntimeEngineFactory _whisperRuntimeFactory;
    private readonly WhisperBenchmarkTimeouts _timeouts;
    /// <summary>
    /// Sustained Vulkan speedup must be at least this ratio of summed CPU processing time to summed
    /// Vulkan processing time. For example, 11,000 ms on CPU against 10,000 ms on Vulkan gives
    /// exactly 1.1, which passes.
    /// </summary>
    private const double MinimumVulkanSpeedupRatio = 1.1;
    /// <summary>
    /// Vulkan processing time may not exceed the audio duration multiplied by this factor. For a
    /// 15-second fixture the limit is 15,000 ms.
    /// </summary>
    private const double MaximumProductionVulkanRealTimeFactor = 1.0;
    /// <summary>
    /// Inclusive upper bound applied separately to the initialization time of every Vulkan fixture.
    /// </summary>
    private const long MaximumProductionVulkanInitializationMs = 30_000;
    /// <summary>
    /// Samples per second of the synthetic audio, so the 0.5-second probe produces 8,000 samples.
    /// </summary>
    private const int SampleRate = 16000;
    private const double ProbeDurationSeconds = 0.5;
    private const double ShortBenchmarkDurationSeconds = 5.0;
    private const double MediumBenchmarkDurationSeconds = 15.0;
    private const double ContinuousBenchmarkDurationSeconds = 30.0;
    /// <summary>
    /// Eight minutes per fixture, and a campaign budget of 64 minutes, which is eight times the
    /// per-fixture limit and matches the eight fixtures a full campaign can run.
    /// </summary>
    private static readonly WhisperBenchmarkTimeouts ProductionTimeouts = new(
        perFixture: TimeSpan.FromMinutes(8),
        globalCampaign: TimeSpan.FromMinutes(8 * 8));

    /// <summary>
    /// TotalMs covers initialization plus processing, and MeasureAsync clamps each of the three
    /// times to at least 1 ms.
    /// </summary>
    private sealed record BenchmarkMeasurement(
        long TotalMs, long InitializationMs, long ProcessingMs,
        WhisperRuntimeAdapterDiagnostic? RuntimeAdapterDiagnostic);

    /// <summary>
    /// IsCompleted is false with a null Measurement whenever a fixture was skipped, timed out or
    /// failed, so callers can gate the next fixture on IsCompleted alone.
    /// </summary>
    private sealed record FixtureMeasurement(BenchmarkMeasurement? Measurement, bool IsCompleted);

    /// <summary>
    /// Public entry point. It always uses the production timeouts, because it passes null for the
    /// timeouts argument.
    /// </summary>
    public WindowsWhisperBackendSpeedBenchmarkService(
        IWhisperBackendSpeedStore? store = null,
        string? appVersion = null,
        IWhisperRuntimeAdapterProbe? runtimeAdapterProbe = null,
        IWhisperRuntimeEngineFactory? whisperRuntimeFactory = null)
        : this(store, appVersion, runtimeAdapterProbe, whisperRuntimeFactory, null)
    {
    }

    /// <summary>
    /// Replaces every null argument with a default implementation. The timeouts parameter lets
    /// internal callers shorten the per-fixture and campaign limits.
    /// </summary>
    internal WindowsWhisperBackendSpeedBenchmarkService(
        IWhisperBackendSpeedStore? store,
        string? appVersion,
        IWhisperRuntimeAdapterProbe? runtimeAdapterProbe,
        IWhisperRuntimeEngineFactory? whisperRuntimeFactory,
        WhisperBenchmarkTimeouts? timeouts = null)
    {
        _store = store ?? new JsonWhisperBackendSpeedStore();
        // The version string becomes part of the validation cache key, so a different version will
        // not reuse an older stored result.
        _appVersion = appVersion ?? "0.0.0";
        _runtimeAdapterProbe = runtimeAdapterProbe
            ?? new WhisperNetRuntimeAdapterProbe();
        _whisperRuntimeFactory = whisperRuntimeFactory ?? new WhisperCppRuntimeEngineFactory();
        _timeouts = timeouts ?? ProductionTimeouts;
    }

    /// <summary>
    /// Returns null when the benchmark does not apply. Returns the stored result when its campaign
    /// completed, and otherwise measures and saves a new result. Cancellation by the caller
    /// propagates as an exception, while timeouts are recorded as fixture states.
    /// </summary>
    public async Task<WhisperBackendSpeedResult?> RunIfNeededAsync(
        ModelMetadata model,
        string modelPath,
        HardwareInventory hardware,
        RuntimeInventory runtime,
        HardwareAdapter? selectedAdapter = null,
        int? selectedGpuDeviceId = null,
        CancellationToken ct = default)
    {
        // Only whisper-cpp models (compared case-insensitively) with a non-blank id and an
        // existing model file are measured. Nothing runs while battery saver is on and the machine
        // is on battery.
        if (!string.Equals(model.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(model.Id) || string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath) ||
            (hardware.BatterySaverEnabled && !hardware.OnAcPower))
            return null;

        // When every CUDA runtime component is present on an NVIDIA primary GPU, the
        // CPU-versus-Vulkan comparison is skipped and null is returned.
        if (IsCudaStartupCandidate(hardware, runtime))
        {
            DebugLog.LogDiagnostic(
                "whisper_backend_speed_probe_skipped",
                $"[WhisperSpeedProbe] Skipping CPU-vs-Vulkan proof for model '{model.Id}' because CUDA is the preferred startup candidate.",
                LogSeverity.Verbose, LogCategory.System, "WhisperSpeedProbe", "not-applicable");
            return null;
        }

        // The key uses the explicitly selected adapter when there is one, else the primary GPU. A
        // stored result whose campaign failed or timed out is not returned, so those campaigns are
        // re-run on each call.
        var cacheKey = ValidationCacheKey.Build(_appVersion, hardware, runtime, selectedAdapter ?? hardware.PrimaryGpu);
        var cached = await _store.GetCachedResultAsync(model.Id, cacheKey, ct).ConfigureAwait(false);
        if (cached is { CampaignState: WhisperBenchmarkCampaignState.Completed })
            return cached;

        DebugLog.LogDiagnostic(
            "whisper_backend_speed_probe_started",
            $"[WhisperSpeedProbe] Measuring CPU vs Vulkan for model '{model.Id}'.",
            LogSeverity.Verbose, LogCategory.System, "WhisperSpeedProbe", null);

        // Captured before any fixture runs, so it marks when the campaign started rather than when
        // it finished.
        var measuredAt = DateTimeOffset.UtcNow;
        var fixtures = new List<WhisperBackendBenchmarkFixtureResult>();
        // The campaign budget starts counting here, before the first fixture. Linking it with the
        // caller's token means either one cancels every fixture token derived from it.
        using var globalTimeout = new CancellationTokenSource(_timeouts.GlobalCampaign);
        using var campaignTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct, globalTimeout.Token);

        // The CPU fixtures pass no GPU device, adapter or adapter probe, so MeasureAsync skips the
        // adapter binding check for them.
        var cpuProbe = await MeasureFixtureAsync(
            "probe", "cpu", ProbeDurationSeconds, null, null, null, model, modelPath, campaignTimeout.Token, ct, globalTimeout, fixtures).ConfigureAwait(false);

        // Each longer CPU fixture runs only if the previous one completed. Otherwise it is
        // recorded as skipped, which keeps exactly one record per fixture in the list.
        var cpuShort = cpuProbe.IsCompleted
            ? await MeasureFixtureAsync("short", "cpu", ShortBenchmarkDurationSeconds, null, null, null, model, modelPath, campaignTimeout.Token, ct, globalTimeout, fixtures).ConfigureAwait(false)
            : SkipFixture(fixtures, "cpu", "short", ShortBenchmarkDurationSeconds, "CPU probe did not complete.");

        var cpuMedium = cpuShort.IsCompleted
            ? await MeasureFixtureAsync("medium", "cpu", MediumBenchmarkDurationSeconds, null, null, null, model, modelPath, campaignTimeout.Token, ct, globalTimeout, fixtures).ConfigureAwait(false)
            : SkipFixture(fixtures, "cpu", "medium", MediumBenchmarkDurationSeconds, "CPU prerequisite did not complete.");

        var cpuContinuous = cpuMedium.IsCompleted
            ? await MeasureFixtureAsync("continuous", "cpu", ContinuousBenchmarkDurationSeconds, null, null, null, model, modelPath, campaignTimeout.Token, ct, globalTimeout, fixtures).ConfigureAwait(false)
            : SkipFixture(fixtures, "cpu", "continuous", ContinuousBenchmarkDurationSeconds, "CPU prerequisite did not complete.");

        // Vulkan benchmarks
        FixtureMeasurement vulkanProbe = new(null, false);
        // Both branches below overwrite all four values; these initializers only make the
        // variables definitely assigned.
        FixtureMeasurement vulkanShort = new(null, false);
        FixtureMeasurement vulkanMedium = new(null, false);
        FixtureMeasurement vulkanContinuous = new(null, false);

        // Vulkan is measured only after the whole CPU chain has completed, so the speedup always
        // has CPU numbers to compare against.
        if (cpuContinuous.IsCompleted && runtime.SystemVulkanPresent)
        {
            // The adapter passed here is the one the runtime probe checks the loaded backend
            // against, and it is the same adapter that went into the cache key.
            var evidenceAdapter = selectedAdapter ?? hardware.PrimaryGpu;
            vulkanProbe = await MeasureFixtureAsync("probe", "vulkan", ProbeDurationSeconds, selectedGpuDeviceId, evidenceAdapter, _runtimeAdapterProbe, model, modelPath, campaignTimeout.Token, ct, globalTimeout, fixtures).ConfigureAwait(false);

            vulkanShort = vulkanProbe.IsCompleted
                ? await MeasureFixtureAsync("short", "vulkan", ShortBenchmarkDurationSeconds, selectedGpuDeviceId, evidenceAdapter, _runtimeAdapterProbe, model, modelPath, campaignTimeout.Token, ct, globalTimeout, fixtures).ConfigureAwait(false)
                : SkipFixture(fixtures, "vulkan", "short", ShortBenchmarkDurationSeconds, "Vulkan probe did not complete.");

            vulkanMedium = vulkanShort.IsCompleted
                ? await MeasureFixtureAsync("medium", "vulkan", MediumBenchmarkDurationSeconds, selectedGpuDeviceId, evidenceAdapter, _runtimeAdapterProbe, model, modelPath, campaignTimeout.Token, ct, globalTimeout, fixtures).ConfigureAwait(false)
                : SkipFixture(fixtures, "vulkan", "medium", MediumBenchmarkDurationSeconds, "Vulkan prerequisite did not complete.");

            vulkanContinuous = vulkanMedium.IsCompleted
                ? await MeasureFixtureAsync("continuous", "vulkan", ContinuousBenchmarkDurationSeconds, selectedGpuDeviceId, evidenceAdapter, _runtimeAdapterProbe, model, modelPath, campaignTimeout.Token, ct, globalTimeout, fixtures).ConfigureAwait(false)
                : SkipFixture(fixtures, "vulkan", "continuous", ContinuousBenchmarkDurationSeconds, "Vulkan prerequisite did not complete.");
        }
        else
        {
            // When the Vulkan runtime is missing, all four Vulkan fixtures are skipped without any
            // failure. The campaign then ends in Failed state, yet with a null error message and a
            // None failure category.
            var reason = runtime.SystemVulkanPresent ? "CPU campaign did not complete." : "Vulkan runtime is unavailable.";
            vulkanProbe = SkipFixture(fixtures, "vulkan", "probe", ProbeDurationSeconds, reason);
            vulkanShort = SkipFixture(fixtures, "vulkan", "short", ShortBenchmarkDurationSeconds, reason);
            vulkanMedium = SkipFixture(fixtures, "vulkan", "medium", MediumBenchmarkDurationSeconds, reason);
            vulkanContinuous = SkipFixture(fixtures, "vulkan", "continuous", ContinuousBenchmarkDurationSeconds, reason);
        }

        // Aggregate state
        var campaignState = DetermineCampaignState(fixtures);
        // Takes the earliest failed or timed-out fixture in run order; skipped fixtures are
        // ignored. For example, a CPU probe that times out supplies the message even though the
        // seven later fixtures are skipped.
        var firstFailure = fixtures.FirstOrDefault(f => f.State is WhisperBenchmarkFixtureState.Failed or WhisperBenchmarkFixtureState.TimedOut);
        var errorMessage = firstFailure?.FailureDetail;
        var firstFailureCategory = firstFailure?.FailureCategory ?? BackendValidationFailureCategory.None;

        // The ratio is 0.0 unless all six short, medium and continuous measurements exist, and 0.0
        // can never meet the minimum ratio.
        double speedupRatio = CalculateSustainedSpeedup(
            cpuShort.Measurement, cpuMedium.Measurement, cpuContinuous.Measurement,
            vulkanShort.Measurement, vulkanMedium.Measurement, vulkanContinuous.Measurement);

        // Build result
        var result = new WhisperBackendSpeedResult
        {
            ModelId = model.Id,
            MeasuredAt = measuredAt,
            ProbeDurationSeconds = ProbeDurationSeconds,
            CpuTotalMs = cpuProbe.Measurement?.TotalMs ?? 0L,
            CpuInitializationMs = cpuProbe.Measurement?.InitializationMs,
            CpuProcessingMs = cpuProbe.Measurement?.ProcessingMs,
            CpuTotalRealTimeFactor = cpuProbe.Measurement is { } cpu ? ToRealTimeFactor(cpu.TotalMs, ProbeDurationSeconds) : null,
            VulkanTotalMs = vulkanProbe.Measurement?.TotalMs,
            VulkanInitializationMs = vulkanProbe.Measurement?.InitializationMs,
            VulkanProcessingMs = vulkanProbe.Measurement?.ProcessingMs,
            VulkanTotalRealTimeFactor = vulkanProbe.Measurement is { } v ? ToRealTimeFactor(v.TotalMs, ProbeDurationSeconds) : null,
            
            ShortBenchmarkDurationSeconds = ShortBenchmarkDurationSeconds,
            CpuShortBenchmarkMs = cpuShort.Measurement?.TotalMs,
            CpuShortBenchmarkInitializationMs = cpuShort.Measurement?.InitializationMs,
            CpuShortBenchmarkProcessingMs = cpuShort.Measurement?.ProcessingMs,
            CpuShortBenchmarkRealTimeFactor = cpuShort.Measurement is { } cs ? ToRealTimeFactor(cs.TotalMs, ShortBenchmarkDurationSeconds) : null,
            VulkanShortBenchmarkMs = vulkanShort.Measurement?.TotalMs,
            VulkanShortBenchmarkInitializationMs = vulkanShort.Measurement?.InitializationMs,
            VulkanShortBenchmarkProcessingMs = vulkanShort.Measurement?.ProcessingMs,
            VulkanShortBenchmarkRealTimeFactor = vulkanShort.Measurement is { } vs ? ToRealTimeFactor(vs.TotalMs, ShortBenchmarkDurationSeconds) : null,

            MediumBenchmarkDurationSeconds = MediumBenchmarkDurationSeconds,
            CpuMediumBenchmarkMs = cpuMedium.Measurement?.TotalMs,
            CpuMediumBenchmarkInitializationMs = cpuMedium.Measurement?.InitializationMs,
            CpuMediumBenchmarkProcessingMs = cpuMedium.Measurement?.ProcessingMs,
            CpuMediumBenchmarkRealTimeFactor = cpuMedium.Measurement is { } cm ? ToRealTimeFactor(cm.TotalMs, MediumBenchmarkDurationSeconds) : null,
            VulkanMediumBenchmarkMs = vulkanMedium.Measurement?.TotalMs,
            VulkanMediumBenchmarkInitializationMs = vulkanMedium.Measurement?.InitializationMs,
            VulkanMediumBenchmarkProcessingMs = vulkanMedium.Measurement?.ProcessingMs,
            VulkanMediumBenchmarkRealTimeFactor = vulkanMedium.Measurement is { } vm ? ToRealTimeFactor(vm.TotalMs, MediumBenchmarkDurationSeconds) : null,

            ContinuousBenchmarkDurationSeconds = ContinuousBenchmarkDurationSeconds,
            CpuContinuousBenchmarkMs = cpuContinuous.Measurement?.TotalMs,
            CpuContinuousBenchmarkInitializationMs = cpuContinuous.Measurement?.InitializationMs,
            CpuContinuousBenchmarkProcessingMs = cpuContinuous.Measurement?.ProcessingMs,
            CpuContinuousBenchmarkRealTimeFactor = cpuContinuous.Measurement is { } cc ? ToRealTimeFactor(cc.TotalMs, ContinuousBenchmarkDurationSeconds) : null,
            VulkanContinuousBenchmarkMs = vulkanContinuous.Measurement?.TotalMs,
            VulkanContinuousBenchmarkInitializationMs = vulkanContinuous.Measurement?.InitializationMs,
            VulkanContinuousBenchmarkProcessingMs = vulkanContinuous.Measurement?.ProcessingMs,
            VulkanContinuousBenchmarkRealTimeFactor = vulkanContinuous.Measurement is { } vc ? ToRealTimeFactor(vc.TotalMs, ContinuousBenchmarkDurationSeconds) : null,

            PreferredBackendId = "vulkan",
            VulkanSpeedupRatio = speedupRatio,
            VulkanRuntimeAdapterDiagnostic = vulkanProbe.Measurement?.RuntimeAdapterDiagnostic,
            ErrorMessage = errorMessage,
            FailureCategory = firstFailureCategory,
            CampaignState = campaignState,
            FixtureResults = fixtures,
            CacheKey = cacheKey
        };

        // The result is built with Vulkan preferred and is downgraded to CPU here unless every
        // production eligibility check passes.
        if (!IsProductionEligibleVulkanSpeedProof(result))
            result = result with { PreferredBackendId = "cpu" };

        // If the caller cancelled after the last fixture finished, nothing is persisted.
        ct.ThrowIfCancellationRequested();
        // Non-completed campaigns are saved as well. Because the cache lookup above accepts only
        // Completed results, such a saved result does not stop the campaign from running again.
        await _store.SaveAsync(result, ct).ConfigureAwait(false);

        // The log is logged as a warning only when some fixture failed or timed out. A campaign in
        // which fixtures were only skipped logs at verbose level.
        DebugLog.LogDiagnostic(
            "whisper_backend_speed_probe_completed",
            $"[WhisperSpeedProbe] campaign={campaignState}, CPU={cpuProbe.Measurement?.TotalMs.ToString() ?? "failed"} ms, " +
            $"Vulkan={vulkanProbe.Measurement?.TotalMs.ToString() ?? "failed"} ms, preferred={result.PreferredBackendId}, " +
            $"sustainedProcessingSpeedup={speedupRatio:0.##}.",
            errorMessage is null ? LogSeverity.Verbose : LogSeverity.Warning,
            LogCategory.System, "WhisperSpeedProbe", result.PreferredBackendId);

        return result;
    }

    /// <summary>
    /// Runs one fixture, adds exactly one record to results unless the caller cancelled, and turns
    /// timeouts and errors into recorded states instead of exceptions.
    /// </summary>
    private async Task<FixtureMeasurement> MeasureFixtureAsync(
        string fixtureId, string backendId, double durationSeconds, int? gpuDeviceId,
        HardwareAdapter? selectedAdapter, IWhisperRuntimeAdapterProbe? runtimeAdapterProbe,
        ModelMetadata model, string modelPath,
        CancellationToken campaignToken, CancellationToken callerToken,
        CancellationTokenSource globalTimeout,
        ICollection<WhisperBackendBenchmarkFixtureResult> results)
    {
        // Stops before creating an engine if the caller has already cancelled.
        callerToken.ThrowIfCancellationRequested();
        // Linking to the campaign token means a global timeout or caller cancellation also cancels
        // this fixture, on top of its own per-fixture limit.
        using var fixtureTimeout = CancellationTokenSource.CreateLinkedTokenSource(campaignToken);
        fixtureTimeout.CancelAfter(_timeouts.PerFixture);
        // This wall-clock time includes engine creation and disposal as well as the measured work,
        // so ElapsedMs is usually larger than TotalMs.
        var sw = Stopwatch.StartNew();
        try
        {
            var measurement = await MeasureAsync(
                _whisperRuntimeFactory, model, modelPath, backendId,
                durationSeconds, gpuDeviceId, fixtureTimeout.Token,
                selectedAdapter, runtimeAdapterProbe).ConfigureAwait(false);
            sw.Stop();
            results.Add(CompletedFixture(backendId, fixtureId, durationSeconds, sw.ElapsedMilliseconds));
            return new FixtureMeasurement(measurement, true);
        }
        catch (OperationCanceledException) when (callerToken.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation is recorded as a timeout. The state of the global source
            // decides whether it is reported as the campaign budget or the fixture's own limit.
            sw.Stop();
            var message = globalTimeout.IsCancellationRequested ? "Global benchmark campaign timeout elapsed." : "Fixture measurement timed out.";
            results.Add(new WhisperBackendBenchmarkFixtureResult
            {
                BackendId = backendId, FixtureId = fixtureId, DurationSeconds = durationSeconds, IsColdStart = true,
                State = WhisperBenchmarkFixtureState.TimedOut,
                ElapsedMs = sw.ElapsedMilliseconds,
                FailureCategory = BackendValidationFailureCategory.TimedOut,
                FailureDetail = message
            });
            return new FixtureMeasurement(null, false);
        }
        catch (Exception ex)
        {
            // Only the exception type name is stored as detail, but the category is derived from
            // the full exception and its message.
            sw.Stop();
            results.Add(new WhisperBackendBenchmarkFixtureResult
            {
                BackendId = backendId, FixtureId = fixtureId, DurationSeconds = durationSeconds, IsColdStart = true,
                State = WhisperBenchmarkFixtureState.Failed,
                ElapsedMs = sw.ElapsedMilliseconds,
                FailureCategory = ClassifyProbeFailure(ex), FailureDetail = ex.GetType().Name
            });
            return new FixtureMeasurement(null, false);
        }
    }

    private static FixtureMeasurement SkipFixture(
        ICollection<WhisperBackendBenchmarkFixtureResult> results,
        string backendId, string fixtureId, double durationSeconds, string reason)
    {
        // Skipped records carry no elapsed time or failure category; the reason is stored as the
        // failure detail.
        results.Add(new WhisperBackendBenchmarkFixtureResult
        {
            BackendId = backendId, FixtureId = fixtureId, DurationSeconds = durationSeconds, IsColdStart = true,
            State = WhisperBenchmarkFixtureState.Skipped, FailureDetail = reason
        });
        return new FixtureMeasurement(null, false);
    }

    private static WhisperBackendBenchmarkFixtureResult CompletedFixture(
        string backendId, string fixtureId, double durationSeconds, long elapsedMs) => new()
    {
        BackendId = backendId, FixtureId = fixtureId, DurationSeconds = durationSeconds, IsColdStart = true,
        State = WhisperBenchmarkFixtureState.Completed, ElapsedMs = elapsedMs
    };

    /// <summary>
    /// A timeout anywhere outranks every other state, and anything short of all Completed is
    /// Failed. For example, seven completed fixtures and one skipped fixture give Failed.
    /// </summary>
    private static WhisperBenchmarkCampaignState DetermineCampaignState(IEnumerable<WhisperBackendBenchmarkFixtureResult> fixtures)
    {
        if (fixtures.Any(fixture => fixture.State == WhisperBenchmarkFixtureState.TimedOut))
            return WhisperBenchmarkCampaignState.TimedOut;
        if (fixtures.All(fixture => fixture.State == WhisperBenchmarkFixtureState.Completed))
            return WhisperBenchmarkCampaignState.Completed;
        return WhisperBenchmarkCampaignState.Failed;
    }

    /// <summary>
    /// Creates a fresh engine for each measurement, so every fixture includes cold-start
    /// initialization. Total time spans initialization and processing, while processing time starts
    /// only after initialization.
    /// </summary>
    private static async Task<BenchmarkMeasurement> MeasureAsync(
        IWhisperRuntimeEngineFactory runtimeFactory,
        ModelMetadata model,
        string modelPath,
        string backendId,
        double durationSeconds,
        int? gpuDeviceId,
        CancellationToken ct,
        HardwareAdapter? selectedAdapter = null,
        IWhisperRuntimeAdapterProbe? runtimeAdapterProbe = null)
    {
        // Only the exact id "vulkan" (ignoring case) requests the GPU; any other id runs without
        // the preference.
        var preferGpu = string.Equals(backendId, "vulkan", StringComparison.OrdinalIgnoreCase);
        // The engine is disposed when the method exits, including when the adapter check below
        // throws.
        using var engine = runtimeFactory.Create(preferGpu, backendId, gpuDeviceId);
        var sw = Stopwatch.StartNew();
        await engine.InitializeAsync(modelPath, ct).ConfigureAwait(false);
        // Clamped to at least 1 ms so the eligibility checks, which require positive values, do
        // not reject a measurement that rounded down to zero.
        var initializationMs = Math.Max(1L, sw.ElapsedMilliseconds);
        // Processing time covers starting the session, pushing all the audio at once and waiting
        // for finalization.
        var processingSw = Stopwatch.StartNew();
        engine.StartSession(new AsrSessionConfig
        {
            EngineId = "whisper-cpp",
            ModelName = model.DisplayName,
            Language = "auto",
            BackendId = backendId
        });
        engine.PushAudio(BuildProbeAudio(durationSeconds));
        await engine.StopAndFinalizeAsync(ct).ConfigureAwait(false);
        processingSw.Stop();
        sw.Stop();

        // A null reported backend is treated as CPU, which makes a Vulkan request fail the check
        // below.
        var actualBackend = engine.ActualBackendId ?? "cpu";
        WhisperRuntimeAdapterDiagnostic? diagnostic = null;
        if (preferGpu)
        {
            // The probe compares the requested backend, device and adapter with the backend that
            // actually loaded. A new default probe is used when none is supplied.
            diagnostic = (runtimeAdapterProbe ?? new WhisperNetRuntimeAdapterProbe()).Probe(new WhisperRuntimeAdapterProbeRequest
            {
                RequestedBackendId = backendId,
                RequestedGpuDeviceId = gpuDeviceId,
                RequestedAdapter = selectedAdapter,
                LoadedBackendId = actualBackend
            });
            // A Vulkan fixture throws unless Vulkan actually loaded and the adapter binding is
            // confirmed. The fallback message contains "loaded '", which ClassifyProbeFailure maps
            // to BackendMismatch.
            if (!string.Equals(actualBackend, "vulkan", StringComparison.OrdinalIgnoreCase) ||
                diagnostic.BindingOutcome != WhisperRuntimeAdapterBindingOutcome.Confirmed)
                throw new InvalidOperationException(
                    diagnostic.Detail ?? $"Vulkan probe loaded '{actualBackend}' without confirming the requested adapter.");
        }

        // Clamped to at least 1 ms for the same reason as initialization, so that a zero-length
        // reading still counts as a positive measurement.
        return new BenchmarkMeasurement(Math.Max(1L, sw.ElapsedMilliseconds), initializationMs,
            Math.Max(1L, processingSw.ElapsedMilliseconds), diagnostic);
    }

    internal static bool IsProductionEligibleVulkanSpeedProof(WhisperBackendSpeedResult result)
    {
        // A favorable short-chunk result is only an optimization hypothesis.
        // Production Vulkan execution requires a completed campaign plus bounded
        // sustained real-time throughput and measured startup cost.
        if (result.CampaignState != WhisperBenchmarkCampaignState.Completed ||
            result.FailureCategory != BackendValidationFailureCategory.None ||
            !(result.VulkanSpeedupRatio >= MinimumVulkanSpeedupRatio))
            return false;

        // The adapter confirmation comes from the probe fixture only. Initialization is bounded
        // for all four Vulkan fixtures, real-time processing is checked only for short, medium and
        // continuous, and the no-slower-than-CPU check uses only the short fixture.
        return result.VulkanRuntimeAdapterDiagnostic is
                   { BindingOutcome: WhisperRuntimeAdapterBindingOutcome.Confirmed } &&
               IsBoundedInitialization(result.VulkanInitializationMs) &&
               IsBoundedInitialization(result.VulkanShortBenchmarkInitializationMs) &&
               IsBoundedInitialization(result.VulkanMediumBenchmarkInitializationMs) &&
               IsBoundedInitialization(result.VulkanContinuousBenchmarkInitializationMs) &&
               IsRealTimeProcessing(result.VulkanShortBenchmarkProcessingMs, result.ShortBenchmarkDurationSeconds) &&
               IsRealTimeProcessing(result.VulkanMediumBenchmarkProcessingMs, result.MediumBenchmarkDurationSeconds) &&
               IsRealTimeProcessing(result.VulkanContinuousBenchmarkProcessingMs, result.ContinuousBenchmarkDurationSeconds) &&
               IsNoSlowerThanCpu(result.VulkanShortBenchmarkProcessingMs, result.CpuShortBenchmarkProcessingMs);
    }

    /// <summary>
    /// A null, zero or negative value fails. Exactly 30,000 ms passes, and 30,001 ms fails.
    /// </summary>
    private static bool IsBoundedInitialization(long? initializationMs) =>
        initializationMs is > 0 and <= MaximumProductionVulkanInitializationMs;

    /// <summary>
    /// Both values must be present and positive. For the 5-second fixture the limit is 5 × 1.0 ×
    /// 1000 = 5,000 ms, so 5,000 ms passes and 5,001 ms fails.
    /// </summary>
    private static bool IsRealTimeProcessing(long? processingMs, double? durationSeconds) =>
        processingMs is > 0 &&
        durationSeconds is > 0 &&
        processingMs.Value <= durationSeconds.Value * MaximumProductionVulkanRealTimeFactor * 1000d;

    /// <summary>
    /// Equal times pass, and a missing or non-positive time on either side fails.
    /// </summary>
    private static bool IsNoSlowerThanCpu(long? vulkanProcessingMs, long? cpuProcessingMs) =>
        vulkanProcessingMs is > 0 && cpuProcessingMs is > 0 && vulkanProcessingMs.Value <= cpuProcessingMs.Value;

    /// <summary>
    /// Sums processing times only, leaving out initialization and the probe fixture. For example,
    /// CPU 4,000 + 12,000 + 24,000 = 40,000 and Vulkan 3,000 + 10,000 + 20,000 = 33,000 give about
    /// 1.21.
    /// </summary>
    private static double CalculateSustainedSpeedup(
        BenchmarkMeasurement? cpuShort, BenchmarkMeasurement? cpuMedium, BenchmarkMeasurement? cpuContinuous,
        BenchmarkMeasurement? vulkanShort, BenchmarkMeasurement? vulkanMedium, BenchmarkMeasurement? vulkanContinuous)
    {
        if (cpuShort is null || cpuMedium is null || cpuContinuous is null ||
            vulkanShort is null || vulkanMedium is null || vulkanContinuous is null) return 0.0;

        var totalCpuProcessingMs = cpuShort.ProcessingMs + cpuMedium.ProcessingMs + cpuContinuous.ProcessingMs;
        var totalVulkanProcessingMs = vulkanShort.ProcessingMs + vulkanMedium.ProcessingMs + vulkanContinuous.ProcessingMs;
        
        if (totalCpuProcessingMs <= 0 || totalVulkanProcessingMs <= 0) return 0.0;
        
        return (double)totalCpuProcessingMs / totalVulkanProcessingMs;
    }

    /// <summary>
    /// Builds a CPU-preferring failed result from a bare exception, leaving every Vulkan and
    /// per-fixture field unset. The category is taken from the message alone, so the
    /// ObjectDisposedException rule does not apply here.
    /// </summary>
    internal static WhisperBackendSpeedResult BuildFailedResult(
        string modelId, DateTimeOffset measuredAt, ValidationCacheKey cacheKey, Exception exception) => new()
        {
            ModelId = modelId,
            MeasuredAt = measuredAt,
            ProbeDurationSeconds = ProbeDurationSeconds,
            CpuTotalMs = 0L,
            PreferredBackendId = "cpu",
            VulkanSpeedupRatio = 0.0,
            ShortBenchmarkDurationSeconds = ShortBenchmarkDurationSeconds,
            MediumBenchmarkDurationSeconds = MediumBenchmarkDurationSeconds,
            ContinuousBenchmarkDurationSeconds = ContinuousBenchmarkDurationSeconds,
            ErrorMessage = exception.Message,
            FailureCategory = ClassifyProbeFailure(exception.Message),
            CampaignState = WhisperBenchmarkCampaignState.Failed,
            CacheKey = cacheKey
        };

    /// <summary>
    /// A disposed-object error maps to ValidationDisabled regardless of its message text.
    /// </summary>
    private static BackendValidationFailureCategory ClassifyProbeFailure(Exception exception) =>
        exception is ObjectDisposedException
            ? BackendValidationFailureCategory.ValidationDisabled
            : ClassifyProbeFailure(exception.Message);

    /// <summary>
    /// The keyword tests run in order on the lower-cased message and the first match wins. For
    /// example, "Vulkan probe loaded 'cpu' without..." is BackendMismatch, even though it also
    /// contains "vulkan" and "load". A message matching nothing is ValidationDisabled.
    /// </summary>
    private static BackendValidationFailureCategory ClassifyProbeFailure(string message)
    {
        var normalized = message.ToLowerInvariant();
        return normalized.Contains("loaded '") || normalized.Contains("instead of") ? BackendValidationFailureCategory.BackendMismatch
            : normalized.Contains("not found") || normalized.Contains("missing") ? BackendValidationFailureCategory.RuntimeComponentMissing
            : normalized.Contains("load") || normalized.Contains("vulkan") || normalized.Contains("dll") ? BackendValidationFailureCategory.ProviderLoadFailed
            : normalized.Contains("encode") || normalized.Contains("inference") || normalized.Contains("transcribe") || normalized.Contains("whisper") ? BackendValidationFailureCategory.InferenceSmokeTestFailed
            : BackendValidationFailureCategory.ValidationDisabled;
    }

    /// <summary>
    /// Applies the same battery rule as RunIfNeededAsync. It requires all four CUDA runtime
    /// components and an NVIDIA primary GPU (case-insensitive), so a missing primary GPU yields
    /// false.
    /// </summary>
    public static bool IsCudaStartupCandidate(HardwareInventory hardware, RuntimeInventory runtime)
        => !(hardware.BatterySaverEnabled && !hardware.OnAcPower)
           && runtime.NvCudaPresent
           && runtime.CudartPresent
           && runtime.CublasPresent
           && runtime.CublasLtPresent
           && string.Equals(hardware.PrimaryGpu?.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Real-time factor from total time including initialization. For example, 2,500 ms for 5
    /// seconds of audio gives 0.5, and values above 1 mean slower than real time.
    /// </summary>
    private static double ToRealTimeFactor(long totalMs, double durationSeconds)
        => totalMs / (durationSeconds * 1000.0);

    /// <summary>
    /// Produces a 220 Hz sine tone under a half-sine envelope, which rises from silence to a peak
    /// in the middle and returns to silence, with magnitude never above the scale constant.
    /// </summary>
    private static short[] BuildProbeAudio(double durationSeconds)
    {
        // Rounded to whole samples: 0.5 seconds gives 8,000 samples and 30 seconds gives 480,000.
        var sampleCount = (int)Math.Round(SampleRate * durationSeconds);
        var audio = new short[sampleCount];
        for (var i = 0; i < sampleCount; i++)
        {
            // The Math.Max guard keeps a one-sample buffer from dividing by zero; that single
            // sample then gets envelope sin(0) = 0.
            var envelope = Math.Sin(Math.PI * i / Math.Max(1, sampleCount - 1));
            var tone = Math.Sin(2 * Math.PI * 220 * i / SampleRate);
            audio[i] = (short)(3932.04 * envelope * tone);
        }
        return audio;
    }
}
