/*
 * Benchmarks a speech-recognition provider by running its engine over fixed audio, timing every
 * run and turning the transcripts into pass or fail gates. BenchmarkAsync uses generated tone
 * fixtures and expects empty, identical output. BenchmarkReviewedSpeechAsync uses a
 * caller-supplied corpus and checks word error rate, agreement with a CPU baseline, and stability.
 * Both build the same cache key and run each fixture through MeasureAsync, once as a warmup and
 * then the measured number of times, under a linked timeout. Both require the reported provider to
 * stay the same across runs. Every outcome, including timeouts and failures, is wrapped through
 * BuildResult.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed class WindowsProviderBenchmarkService : IProviderBenchmarkService
{
    /// <summary>
    /// Samples per second for all audio here; fixture lengths and AudioDurationSeconds both depend
    /// on it, e.g. the 2-second fixture is 32,000 samples.
    /// </summary>
    private const int SampleRate = 16_000;
    /// <summary>
    /// Measured runs must fall between 3 and 20; the constructor rejects anything outside that
    /// range, so the default is also the minimum.
    /// </summary>
    public const int DefaultMeasuredRuns = 3;
    public const int MaximumMeasuredRuns = 20;
    /// <summary>
    /// Reported as the fixture set id for tone fixtures; the hash computed in BenchmarkAsync is
    /// what ties this id to the actual samples.
    /// </summary>
    private const string FixtureSetId = "lorsabex-deterministic-tone-v1";
    // Non-speech smoke inputs validate provider execution, not lexical accuracy.
    private static readonly (string Class, double Seconds)[] Fixtures = [("short", 2), ("medium", 12), ("long", 60)];
    private readonly ITranscriptionProviderFactory _factory;
    private readonly string _appVersion;
    /// <summary>
    /// Timed runs per fixture after the single warmup, so each fixture runs this count plus one
    /// times.
    /// </summary>
    private readonly int _measuredRuns;

    public WindowsProviderBenchmarkService(
        ITranscriptionProviderFactory factory,
        string appVersion,
        int measuredRuns = DefaultMeasuredRuns)
    {
        // The range check comes before the null check, so an out-of-range count is reported even
        // when factory is also null.
        if (measuredRuns is < DefaultMeasuredRuns or > MaximumMeasuredRuns)
        {
            throw new ArgumentOutOfRangeException(nameof(measuredRuns));
        }
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        // Blank versions become a fixed string so the cache key always has a version component.
        _appVersion = string.IsNullOrWhiteSpace(appVersion) ? "0.0.0.0" : appVersion;
        _measuredRuns = measuredRuns;
    }

    public async Task<ProviderBenchmarkResult> BenchmarkAsync(
        ProviderValidationRequest request,
        CancellationToken ct = default)
    {
        // The key records app version, hardware, runtime and adapter, then pins provider, runtime
        // version, device, model id, model version and hash, so a change in any of them yields a
        // different key; the file hash takes priority over the model-level hash.
        var cacheKey = ValidationCacheKey.Build(_appVersion, request.Hardware, request.Runtime, ResolveAdapter(request)) with
        {
            ProviderId = request.Provider.ProviderId,
            ProviderRuntimeVersion = ResolveRuntimeVersion(request),
            ProviderDeviceId = ResolveAdapter(request)?.DeviceId,
            ModelId = request.Model.Id,
            ModelArtifactVersion = request.Model.Version,
            ModelArtifactSha256 = request.Model.File.Sha256 ?? request.Model.Sha256,
            BenchmarkEvidenceVersion = 5
        };
        var samples = new List<ProviderBenchmarkSample>();
        var transcripts = new List<string>();
        // Fixtures are regenerated from constants on each call, so the hash below comes out the
        // same every time.
        var fixtures = Fixtures.Select(fixture => BuildNonSpeechFixture(fixture.Seconds)).ToArray();
        // Each sample becomes two bytes, with all fixtures concatenated in order, and the SHA-256
        // digest is written as lowercase hex.
        var fixtureSetHash = Convert.ToHexString(SHA256.HashData(
            fixtures.SelectMany(fixture => fixture.SelectMany(BitConverter.GetBytes)).ToArray())).ToLowerInvariant();
        string? actualProvider = null;
        string? deviceId = null;
        // The linked source fires on either the caller's token or request.Timeout. The catch
        // filters below check only the caller's token to tell a timeout from a caller
        // cancellation, which is rethrown.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(request.Timeout);
        try
        {
            for (var fixtureIndex = 0; fixtureIndex < Fixtures.Length; fixtureIndex++)
            {
                var fixture = Fixtures[fixtureIndex];
                var audio = fixtures[fixtureIndex];
                // Run 0 is the warmup; it is flagged but still kept in samples and transcripts. It
                // and the first measured run both carry RunNumber 1. With 3 measured runs each
                // fixture yields 4 samples, 12 in all.
                for (var run = 0; run <= _measuredRuns; run++)
                {
                    var measured = await MeasureAsync(
                        request, fixture.Class, Math.Max(1, run), run == 0, audio,
                        timeout.Token).ConfigureAwait(false);
                    samples.Add(measured.Sample);
                    transcripts.Add(measured.Transcript);
                    // Throws if a later run reports a different provider, which the general catch
                    // turns into a failure result.
                    actualProvider = ConfirmConsistent(actualProvider, measured.ActualProviderId);
                    deviceId ??= measured.DeviceId;
                }
            }

            var normalized = transcripts.Select(TranscriptQualityMetrics.Normalize).ToArray();
            // Stability means every transcript, across all three fixtures and including warmups,
            // normalizes to the same string.
            var stable = normalized.Distinct(StringComparer.Ordinal).Count() == 1;
            // This is the fraction of empty normalized transcripts. With 3 measured runs there are
            // 12 transcripts, so 11 empty gives about 0.917 and misses the 0.95 bar. With 20 runs,
            // 60 of 63 gives about 0.952 and passes.
            var emptyRate = (double)normalized.Count(transcript => transcript.Length == 0) / normalized.Length;
            var correct = string.Equals(request.Provider.ProviderId, actualProvider, StringComparison.OrdinalIgnoreCase);
            // The empty rate goes in the parity slot and so becomes NonSpeechSilenceScore. The
            // fallback flag is set only when another provider was requested and the engine
            // reported exactly cpu. A failure with the right provider counts as a correctness
            // failure; otherwise it is a backend mismatch.
            return BuildResult(
                request, cacheKey, samples, actualProvider, deviceId,
                FixtureSetId, fixtureSetHash, emptyRate,
                stable ? 1 : 0,
                correct && emptyRate >= 0.95,
                stable,
                !correct && actualProvider == "cpu",
                correct && stable && emptyRate >= 0.95
                    ? BackendValidationFailureCategory.None
                    : correct ? BackendValidationFailureCategory.CorrectnessCheckFailed : BackendValidationFailureCategory.BackendMismatch,
                correct && stable && emptyRate >= 0.95
                    ? null : "Provider identity, non-speech correctness, or transcript stability gate failed.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout keeps whatever samples finished before the deadline and leaves both scores
            // null.
            return BuildResult(
                request, cacheKey, samples, actualProvider, deviceId,
                FixtureSetId, fixtureSetHash, null, null, false, false, false,
                BackendValidationFailureCategory.TimedOut, "Provider benchmark timed out.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is excluded so a caller cancellation propagates. All
            // other errors, including a changed provider identity, are mapped by Classify.
            return BuildResult(
                request, cacheKey, samples, actualProvider, deviceId,
                FixtureSetId, fixtureSetHash, null, null, false, false, false,
                Classify(ex), "Provider benchmark failed; inspect local diagnostics.");
        }
    }

    public async Task<ReviewedSpeechBenchmarkObservation> BenchmarkReviewedSpeechAsync(
        ProviderValidationRequest request,
        ReviewedSpeechCorpus corpus,
        IReadOnlyDictionary<string, string>? cpuBaseline,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(corpus);
        // Non-CPU providers need a CPU transcript for every sample class in the corpus; a CPU run
        // is itself the baseline and skips this check.
        var isCpu = string.Equals(request.Provider.ProviderId, "cpu", StringComparison.OrdinalIgnoreCase);
        if (!isCpu && (cpuBaseline is null || corpus.Fixtures.Any(fixture => !cpuBaseline.ContainsKey(fixture.SampleClass))))
        {
            throw new ArgumentException("A complete CPU transcript baseline is required.", nameof(cpuBaseline));
        }
        var cacheKey = ValidationCacheKey.Build(_appVersion, request.Hardware, request.Runtime, ResolveAdapter(request)) with
        {
            ProviderId = request.Provider.ProviderId,
            ProviderRuntimeVersion = ResolveRuntimeVersion(request),
            ProviderDeviceId = ResolveAdapter(request)?.DeviceId,
            ModelId = request.Model.Id,
            ModelArtifactVersion = request.Model.Version,
            ModelArtifactSha256 = request.Model.File.Sha256 ?? request.Model.Sha256,
            BenchmarkEvidenceVersion = 5
        };
        var samples = new List<ProviderBenchmarkSample>();
        // Keys ignore case. A duplicate sample class makes Add throw inside the try, which returns
        // a failure result instead of escaping.
        var transcripts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string? actualProvider = null;
        string? deviceId = null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(request.Timeout);
        try
        {
            foreach (var fixture in corpus.Fixtures)
            {
                var classTranscripts = new List<string>(_measuredRuns + 1);
                transcripts.Add(fixture.SampleClass, classTranscripts);
                for (var run = 0; run <= _measuredRuns; run++)
                {
                    var measured = await MeasureAsync(
                        request, fixture.SampleClass, Math.Max(1, run), run == 0, fixture.Audio,
                        timeout.Token).ConfigureAwait(false);
                    samples.Add(measured.Sample);
                    // Transcripts are normalized before storage, so stability, parity and the
                    // returned per-class transcripts all compare normalized text.
                    classTranscripts.Add(TranscriptQualityMetrics.Normalize(measured.Transcript));
                    actualProvider = ConfirmConsistent(actualProvider, measured.ActualProviderId);
                    deviceId ??= measured.DeviceId;
                }
            }
            // Takes the worst word error rate against the reference over every run, warmup
            // included. An empty corpus makes Max throw, which lands in the general catch.
            var maximumWer = corpus.Fixtures.SelectMany(fixture =>
                    transcripts[fixture.SampleClass].Select(transcript =>
                        TranscriptQualityMetrics.CalculateWordErrorRate(fixture.ReferenceTranscript, transcript)))
                .ToArray().Max();
            // This is the share of fixtures whose runs all agree. With 3 fixtures and 2 fully
            // stable, the score is 2 / 3 ≈ 0.667, which fails the stability gate because that gate
            // needs exactly 1.
            var stabilityScore = transcripts.Values.Count(values =>
                values.Distinct(StringComparer.Ordinal).Count() == 1) / (double)corpus.Fixtures.Count;
            // This is the fraction of all runs whose transcript equals the CPU baseline for that
            // class. With 3 fixtures and 3 measured runs the denominator is 12, so 11 matches
            // gives about 0.917 and misses 0.95. CPU runs score 1 outright.
            var parityScore = isCpu ? 1 :
                corpus.Fixtures.Sum(fixture =>
                        transcripts[fixture.SampleClass].Count(transcript =>
                            string.Equals(transcript, cpuBaseline![fixture.SampleClass], StringComparison.Ordinal))) /
                (double)(corpus.Fixtures.Count * (_measuredRuns + 1));
            // Correctness needs a worst WER of at most 0.15, parity of at least 0.95, and the
            // engine reporting the requested provider.
            var correctnessPassed = maximumWer <= 0.15 &&
                                    parityScore >= 0.95 &&
                                    string.Equals(request.Provider.ProviderId, actualProvider, StringComparison.OrdinalIgnoreCase);
            var stabilityPassed = stabilityScore == 1;
            // The result is copied with speech-specific evidence fields. The second argument maps
            // each class to its normalized warmup transcript, the same shape cpuBaseline takes.
            return new ReviewedSpeechBenchmarkObservation(
                BuildResult(request, cacheKey, samples, actualProvider, deviceId, corpus.Id, corpus.FixtureSetSha256,
                    null, stabilityScore, correctnessPassed, stabilityPassed,
                    !string.Equals(request.Provider.ProviderId, actualProvider, StringComparison.OrdinalIgnoreCase) && actualProvider == "cpu",
                    correctnessPassed && stabilityPassed ? BackendValidationFailureCategory.None :
                    string.Equals(request.Provider.ProviderId, actualProvider, StringComparison.OrdinalIgnoreCase)
                        ? BackendValidationFailureCategory.CorrectnessCheckFailed : BackendValidationFailureCategory.BackendMismatch,
                    correctnessPassed && stabilityPassed ? null : "Speech reference, CPU parity, transcript stability, or provider identity gate failed.") with
                {
                    CorrectnessEvidenceKind = "reviewed-speech-corpus",
                    ReferenceCorpusId = corpus.Id,
                    ReferenceCorpusSha256 = corpus.Sha256,
                    ReferenceWordErrorRate = maximumWer,
                    TranscriptParityScore = parityScore,
                    NonSpeechSilenceScore = null
                },
                corpus.Fixtures.ToDictionary(
                    fixture => fixture.SampleClass,
                    fixture => transcripts[fixture.SampleClass][0],
                    StringComparer.OrdinalIgnoreCase));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Failure observations keep the corpus identity but carry an empty transcript map.
            return new ReviewedSpeechBenchmarkObservation(
                BuildResult(request, cacheKey, samples, actualProvider, deviceId, corpus.Id, corpus.FixtureSetSha256,
                    null, null, false, false, false, BackendValidationFailureCategory.TimedOut,
                    "Reviewed speech benchmark timed out.") with
                {
                    CorrectnessEvidenceKind = "reviewed-speech-corpus",
                    ReferenceCorpusId = corpus.Id,
                    ReferenceCorpusSha256 = corpus.Sha256
                },
                new Dictionary<string, string>());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ReviewedSpeechBenchmarkObservation(
                BuildResult(request, cacheKey, samples, actualProvider, deviceId, corpus.Id, corpus.FixtureSetSha256,
                    null, null, false, false, false, Classify(ex),
                    "Reviewed speech benchmark failed; inspect local diagnostics.") with
                {
                    CorrectnessEvidenceKind = "reviewed-speech-corpus",
                    ReferenceCorpusId = corpus.Id,
                    ReferenceCorpusSha256 = corpus.Sha256
                },
                new Dictionary<string, string>());
        }
    }

    /// <summary>
    /// Creates a fresh engine for one run, so every run, warmup included, pays for initialization.
    /// It times initialization, first result, partial cadence, finalization and the total, and
    /// reads memory before and after.
    /// </summary>
    private async Task<MeasuredSample> MeasureAsync(
        ProviderValidationRequest request,
        string sampleClass,
        int runNumber,
        bool warmup,
        short[] audio,
        CancellationToken ct)
    {
        // The engine gets its own copy, so nothing it does to the buffer can reach the shared
        // fixture used by later runs.
        var audioCopy = audio.ToArray();
        using var engine = _factory.Create(request.Model, request.Provider.ProviderId);
        var process = Process.GetCurrentProcess();
        var initialProcessBytes = process.WorkingSet64;
        var initialAvailableRam = new WindowsHardwareInventoryService().GetInventory().AvailableRamBytes;
        var total = Stopwatch.StartNew();

        await engine.InitializeAsync(request.ModelPath, ct).ConfigureAwait(false);
        var initializationMs = total.ElapsedMilliseconds;

        long? firstResultMs = null;
        var partialTimestamps = new List<long>();
        Stopwatch? processing = null;
        // Partials that arrive before processing is assigned are ignored; the lambda reads the
        // variable when the event fires, not when it subscribes.
        EventHandler<AsrPartialResultEventArgs> partialHandler = (_, _) =>
        {
            var elapsed = processing?.ElapsedMilliseconds;
            if (elapsed is null)
            {
                return;
            }
            firstResultMs ??= elapsed;
            partialTimestamps.Add(elapsed.Value);
        };
        // If no partial arrives, the final result sets the first-result time instead.
        EventHandler<AsrFinalResultEventArgs> finalHandler = (_, _) =>
            firstResultMs ??= processing?.ElapsedMilliseconds;
        engine.PartialResultAvailable += partialHandler;
        engine.FinalResultAvailable += finalHandler;
        engine.StartSession(new AsrSessionConfig
        {
            EngineId = request.Model.EngineId,
            ModelName = request.Model.DisplayName,
            Language = "auto",
            BackendId = request.Provider.ProviderId
        });
        // Processing time starts just before audio is pushed, so it excludes initialization and
        // session start.
        processing = Stopwatch.StartNew();
        engine.PushAudio(audioCopy);
        var finalizationWindow = Stopwatch.StartNew();
        var result = await engine.StopAndFinalizeAsync(ct).ConfigureAwait(false);
        finalizationWindow.Stop();
        processing.Stop();
        total.Stop();

        // An engine that doesn't report its backend, or reports a blank one, fails the run, and
        // Classify maps this message to a backend mismatch.
        var actualProvider = (engine as IBackendAwareAsrEngine)?.ActualBackendId;
        if (string.IsNullOrWhiteSpace(actualProvider))
        {
            throw new InvalidOperationException("Provider identity could not be confirmed after benchmark inference.");
        }
        var runtimeDetails = (engine as IBackendRuntimeDetailsAware)?.RuntimeDetails;
        // Refresh is needed because Process caches its counters. PeakWorkingSet64 is the
        // process-wide peak since start, and the Max keeps the initial reading if that is higher.
        process.Refresh();
        var finalAvailableRam = new WindowsHardwareInventoryService().GetInventory().AvailableRamBytes;
        var peakProcessBytes = Math.Max(initialProcessBytes, process.PeakWorkingSet64);
        // For the 12-second fixture, 192,000 / 16,000 = 12.0.
        var audioDuration = audio.Length / (double)SampleRate;
        // RealTimeFactor is total milliseconds, initialization included, over audio milliseconds:
        // 3,000 ms on the 12-second fixture gives 0.25. The memory delta is available RAM before
        // minus after, so it is positive when less is free afterwards and null when either reading
        // is missing.
        var sample = new ProviderBenchmarkSample
        {
            SampleClass = sampleClass,
            IsWarmup = warmup,
            RunNumber = runNumber,
            AudioDurationSeconds = audioDuration,
            InitializationMs = Math.Max(0, initializationMs),
            FirstResultMs = firstResultMs,
            FirstPartialMs = partialTimestamps.Count == 0 ? null : partialTimestamps[0],
            PartialResultCount = partialTimestamps.Count,
            PartialCadenceMs = CalculateMeanCadence(partialTimestamps),
            FinalizationMs = Math.Max(0, finalizationWindow.ElapsedMilliseconds),
            StopToPasteMs = Math.Max(0, finalizationWindow.ElapsedMilliseconds),
            ProcessingMs = Math.Max(0, processing.ElapsedMilliseconds),
            TotalMs = Math.Max(1, total.ElapsedMilliseconds),
            RealTimeFactor = Math.Max(1, total.ElapsedMilliseconds) / (audioDuration * 1000.0),
            PeakProcessWorkingSetBytes = peakProcessBytes,
            AvailableMemoryDeltaBytes = initialAvailableRam is null || finalAvailableRam is null
                ? null
                : initialAvailableRam.Value - finalAvailableRam.Value
        };
        return new MeasuredSample(sample, result.Text ?? string.Empty, actualProvider, runtimeDetails?.Device);
    }

    /// <summary>
    /// Returns the mean gap between consecutive partials. The differences sum to last minus first,
    /// so [100, 300, 600] gives 500 / 2 = 250. Fewer than two partials gives null.
    /// </summary>
    private static long? CalculateMeanCadence(IReadOnlyList<long> timestamps)
    {
        if (timestamps.Count < 2)
        {
            return null;
        }
        long sum = 0;
        for (var index = 1; index < timestamps.Count; index++)
        {
            sum += timestamps[index] - timestamps[index - 1];
        }

        return Math.Max(0, (long)Math.Round(sum / (double)(timestamps.Count - 1)));
    }

    /// <summary>
    /// One builder for every outcome. The timestamp is taken when the result is built, the evidence
    /// kind defaults to non-speech-smoke, and the runtime version comes from the cache key.
    /// </summary>
    private static ProviderBenchmarkResult BuildResult(
        ProviderValidationRequest request,
        ValidationCacheKey key,
        IReadOnlyList<ProviderBenchmarkSample> samples,
        string? actual,
        string? deviceId,
        string fixtureSetId,
        string fixtureSetSha256,
        double? parity,
        double? stability,
        bool correctness,
        bool stable,
        bool fallback,
        BackendValidationFailureCategory category,
        string? reason) => new()
        {
            EngineId = request.Model.EngineId,
            ModelId = request.Model.Id,
            ModelArtifactVersion = request.Model.Version,
            RequestedProviderId = request.Provider.ProviderId,
            ActualProviderId = actual,
            DeviceId = deviceId,
            RuntimeVersion = key.ProviderRuntimeVersion,
            FixtureSetId = fixtureSetId,
            FixtureSetSha256 = fixtureSetSha256,
            MeasuredAt = DateTimeOffset.UtcNow,
            Samples = samples,
            CorrectnessEvidenceKind = "non-speech-smoke",
            NonSpeechSilenceScore = parity,
            TranscriptStabilityScore = stability,
            CpuFallbackOccurred = fallback,
            PassedCorrectnessGate = correctness,
            PassedStabilityGate = stable,
            OnAcPower = request.Hardware.OnAcPower,
            BatterySaverEnabled = request.Hardware.BatterySaverEnabled,
            ThermalProxy = "power-state-only",
            FailureCategory = category,
            FailureReason = reason,
            CacheKey = key
        };

    /// <summary>
    /// Accepts any identity on the first call, then requires each later one to match it ignoring
    /// case. current is non-null here because MeasureAsync throws on a blank identity.
    /// </summary>
    private static string ConfirmConsistent(string? previous, string? current)
    {
        if (previous is not null &&
            !string.Equals(previous, current, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Provider identity changed from '{previous}' to '{current}' between benchmark runs.");
        }

        return current!;
    }

    /// <summary>
    /// CPU has no adapter, cuda picks the first GPU matching the vendor name or vendor id, and any
    /// other provider uses the primary GPU. The switch compares ProviderId exactly as written.
    /// </summary>
    private static HardwareAdapter? ResolveAdapter(ProviderValidationRequest request)
        => request.Provider.ProviderId switch
        {
            "cpu" => null,
            "cuda" => request.Hardware.GpuAdapters.FirstOrDefault(adapter =>
                string.Equals(adapter.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(adapter.VendorId, "10DE", StringComparison.OrdinalIgnoreCase)),
            _ => request.Hardware.PrimaryGpu
        };

    /// <summary>
    /// Each provider prefers its own runtime version and falls back; every other provider gets the
    /// ONNX Runtime version.
    /// </summary>
    private static string? ResolveRuntimeVersion(ProviderValidationRequest request)
        => request.Provider.ProviderId switch
        {
            "cuda" => request.Runtime.CudartVersion ?? request.Runtime.NvCudaVersion,
            "directml" => request.Runtime.DirectMlVersion ?? request.Runtime.OnnxRuntimeVersion,
            _ => request.Runtime.OnnxRuntimeVersion
        };

    /// <summary>
    /// Builds a 220-cycle sine peaking at 1,500 under a half-sine envelope that rises from zero to
    /// one and back, so each fixture starts and ends silent. The Max guards against dividing by
    /// zero for a one-sample buffer.
    /// </summary>
    private static short[] BuildNonSpeechFixture(double durationSeconds)
    {
        var audio = new short[(int)(SampleRate * durationSeconds)];
        for (var index = 0; index < audio.Length; index++)
        {
            var window = Math.Sin(Math.PI * index / Math.Max(1, audio.Length - 1));
            audio[index] = (short)(Math.Sin(2 * Math.PI * 220 * index / SampleRate) * window * 1_500);
        }
        return audio;
    }

    /// <summary>
    /// Matches lowercase message text. Identity wording maps to backend mismatch, missing or
    /// not-found wording to a missing runtime component, and everything else to a load failure.
    /// </summary>
    private static BackendValidationFailureCategory Classify(Exception ex)
    {
        var message = ex.Message.ToLowerInvariant();
        return message.Contains("instead") || message.Contains("provider identity") || message.Contains("identity changed")
            ? BackendValidationFailureCategory.BackendMismatch
            : message.Contains("missing") || message.Contains("not found")
                ? BackendValidationFailureCategory.RuntimeComponentMissing
                : BackendValidationFailureCategory.ProviderLoadFailed;
    }

    /// <summary>
    /// Holds the per-run output: the timing sample, the raw transcript, the provider the engine
    /// reported, and the device from its runtime details.
    /// </summary>
    private sealed record MeasuredSample(
        ProviderBenchmarkSample Sample,
        string Transcript,
        string ActualProviderId,
        string? DeviceId);
}
