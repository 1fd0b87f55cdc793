using System.Buffers.Binary;
using System.Globalization;
using Lorsabex.Core;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Destinations;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Hardware;
using Lorsabex.Core.Output;
using Lorsabex.Core.Platform;

namespace Lorsabex.Tests;

public class CoreDictationTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 9, 30, 0, TimeSpan.Zero);

    private static PersonalDictionaryEntry Entry(string spoken, string replacement, bool enabled = true) =>
        new(Guid.NewGuid(), spoken, replacement, "en", enabled, Now, Now);

    private static PersonalDictionaryMatcher Matcher(params PersonalDictionaryEntry[] entries)
    {
        var matcher = new PersonalDictionaryMatcher(new ReplacementTemplateParser());
        matcher.Compile(entries);
        return matcher;
    }

    private static short[] Tone(int samples, short amplitude) =>
        Enumerable.Range(0, samples).Select(i => (short)(amplitude * Math.Sin(i * 0.2))).ToArray();

    private static (DictationSession Session, DictationFakes Fakes, List<DictationState> States) NewSession(short[] audio, string transcript, Exception? startFailure = null, Exception? engineStartFailure = null)
    {
        var fakes = new DictationFakes { PrivateMode = true };
        var session = new DictationSession(new ScriptedEngine(transcript, engineStartFailure), fakes, fakes, fakes, fakes, new FrameCapture(audio, startFailure), fakes, fakes, fakes,
            new AsrSessionConfig { EngineId = "whisper-cpp", ModelName = "base", ModelId = "base", Language = "en", DictionaryLanguageCode = "en" },
            transformationPipeline: new TranscriptTransformationPipeline(Matcher(Entry("jon doe", "John Doe"))));
        var states = new List<DictationState>();
        session.StateChanged += (_, state) => states.Add(state);
        return (session, fakes, states);
    }

    [Fact]
    public async Task DictationDeliversTheDictionaryRewrittenTranscript()
    {
        var (session, fakes, states) = NewSession(Tone(16000, 8000), "send it to jon doe");

        session.Start();
        await session.StopAsync();

        Assert.Equal(["send it to John Doe"], fakes.Inserted);
        Assert.Equal(["send it to John Doe"], fakes.Finals);
        Assert.Equal(DictationState.Inserted, states[^1]);
    }

    [Fact]
    public async Task SilentMicrophoneRaisesNoSignalErrorAndDeliversNothing()
    {
        var (session, fakes, states) = NewSession(new short[40000], "phantom words");
        DictationErrorEventArgs? error = null;
        session.ErrorOccurred += (_, e) => error = e;

        session.Start();
        await session.StopAsync();

        Assert.Empty(fakes.Inserted);
        Assert.Equal(AudioCaptureErrorKind.NoSignal, error?.AudioCaptureErrorKind);
        Assert.Equal(DictationState.Error, states[^1]);
    }

    [Fact]
    public void MicrophoneStartFailureIsReportedAndLeavesTheSessionInactive()
    {
        var (session, _, states) = NewSession([], "", new AudioCaptureStartException(AudioCaptureErrorKind.PermissionDenied, "denied"));
        DictationErrorEventArgs? error = null;
        session.ErrorOccurred += (_, e) => error = e;

        Assert.Throws<AudioCaptureStartException>(session.Start);

        Assert.False(session.IsActive);
        Assert.Equal(AudioCaptureErrorKind.PermissionDenied, error?.AudioCaptureErrorKind);
        Assert.Equal(DictationState.Error, states[^1]);
    }

    [Fact]
    public void EngineStartFailureEndsTheSessionSoDictationCanStartAgain()
    {
        var (session, fakes, states) = NewSession(Tone(1600, 8000), "", engineStartFailure: new InvalidOperationException("model not loaded"));

        Assert.Throws<InvalidOperationException>(session.Start);

        Assert.False(session.IsActive);
        Assert.Equal("failed", fakes.LastSession?.Outcome);
        Assert.Equal(DictationState.Error, states[^1]);
    }

    [Fact]
    public async Task WhisperEngineReportsAMissingModelAsALoadFailure()
    {
        using var engine = new WhisperCppEngine(preferGpu: false);
        AsrErrorEventArgs? error = null;
        engine.ErrorOccurred += (_, e) => error = e;

        await Assert.ThrowsAsync<FileNotFoundException>(() => engine.InitializeAsync(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin")));

        Assert.Equal(AsrEngineState.Error, engine.State);
        Assert.Equal((AsrErrorCode.ModelLoadFailed, true), (error?.Code, error?.IsFatal));
        Assert.Equal("", (await engine.StopAndFinalizeAsync()).Text);
    }

    private sealed class GemmaRunner(string architecture) : IGemmaTranscriptionRunner
    {
        public Task<GemmaRunnerRuntimeInfo> StartAsync(string modelPath, CancellationToken ct) =>
            Task.FromResult(new GemmaRunnerRuntimeInfo("cuda", architecture, "none", "1.0"));
        public Task<GemmaTranscriptionResponse> TranscribeAsync(GemmaTranscriptionRequest request, CancellationToken ct) =>
            Task.FromResult(new GemmaTranscriptionResponse($" {request.Pcm.Length} samples ", TimeSpan.Zero));
        public void Dispose() { }
    }

    [Fact]
    public async Task GemmaEngineTranscribesThroughItsRunnerAndRefusesAMismatchedRuntime()
    {
        var requirements = new GemmaRuntimeRequirements { RuntimePackageVersion = "1.0" };
        using var engine = new GemmaTransformersEngine("cuda", false, requirements, new GemmaRunner(requirements.ExpectedArchitecture));
        await engine.InitializeAsync("model");
        engine.StartSession(new AsrSessionConfig());
        engine.PushAudio(new short[320]);
        Assert.Equal("320 samples", (await engine.StopAndFinalizeAsync()).Text);

        using var mismatched = new GemmaTransformersEngine("cuda", false, requirements, new GemmaRunner("OtherModel"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => mismatched.InitializeAsync("model"));
        using var missing = new GemmaTransformersEngine("cpu", true);
        AsrErrorEventArgs? error = null;
        missing.ErrorOccurred += (_, e) => error = e;
        await Assert.ThrowsAsync<InvalidOperationException>(() => missing.InitializeAsync("model"));
        Assert.Equal((AsrErrorCode.EngineNotAvailable, AsrEngineState.Error), (error?.Code, missing.State));
    }

    [Fact]
    public void DictionaryReplacesLongestSpokenFormsAndExpandsTemplates()
    {
        var matcher = Matcher(Entry("lorsa", "Lorsa"), Entry("lorsa bex", "Lorsabex"), Entry("sign off", "Thanks,{newline}Ana {{ok}}"),
            Entry("today", "{date}"), Entry("disabled", "nope", enabled: false));

        var result = matcher.Apply("Lorsa bex, today disabled. sign off", "en", Now, CultureInfo.InvariantCulture);

        Assert.Equal($"Lorsabex, 12/10/2026 disabled. Thanks,{Environment.NewLine}Ana {{ok}}", result.Text);
        Assert.Equal(3, result.AppliedRuleCount);
        Assert.Equal("Lorsa bex", result.AppliedRanges![0].SourceText);
    }

    [Fact]
    public void InvalidTemplatesAndOtherLanguagesAreNotApplied()
    {
        var parser = new ReplacementTemplateParser();
        Assert.False(parser.Parse("{unknown}").IsValid);
        Assert.False(parser.Parse("a } b").IsValid);
        Assert.False(parser.Parse("{date").IsValid);

        var matcher = Matcher(Entry("foo", "{unknown}"), Entry("bar", "Bar"));
        Assert.Equal("foo bar", matcher.Apply("foo bar", "de", Now, CultureInfo.InvariantCulture).Text);
        Assert.Equal("foo Bar", matcher.Apply("foo bar", "en", Now, CultureInfo.InvariantCulture).Text);
    }

    private static CalibrationEndpointResult Feed(CalibrationEndpointDetector detector, params (int Frames, short Amplitude)[] parts)
    {
        CalibrationEndpointResult last = new(detector.State);
        foreach (var (frames, amplitude) in parts)
            for (var i = 0; i < frames && last.State is not (CalibrationCaptureState.SampleFinalizing or CalibrationCaptureState.SampleRejected); i++)
                last = detector.Process(Tone(1600, amplitude));
        return last;
    }

    [Fact]
    public void CalibrationDetectorCompletesAnUtteranceAfterTrailingSilence()
    {
        var detector = new CalibrationEndpointDetector();
        detector.StartListening();

        var result = Feed(detector, (3, 30), (10, 8000), (10, 30));

        Assert.Equal(CalibrationCaptureState.SampleFinalizing, result.State);
        Assert.Equal(CalibrationSampleRejectionReason.None, result.RejectionReason);
        Assert.True(result.Audio!.Length >= 16000);
    }

    [Fact]
    public void CalibrationDetectorRejectsBlipsAndNotListeningInput()
    {
        var detector = new CalibrationEndpointDetector();
        Assert.Throws<InvalidOperationException>(() => detector.Process(Tone(1600, 8000)));
        detector.StartListening();

        var result = Feed(detector, (2, 8000), (10, 30));

        Assert.Equal(CalibrationCaptureState.SampleRejected, result.State);
        Assert.Equal(CalibrationSampleRejectionReason.SpeechTooShort, result.RejectionReason);
        Assert.Null(result.Audio);
    }

    private static ModelMetadata Model(string id, string tier, string engine = "whisper-cpp") =>
        new() { Id = id, DisplayName = id, EngineId = engine, SpeedTier = tier };

    [Fact]
    public void RecommendationScalesTheModelTierWithHardware()
    {
        var models = new[] { Model("tiny", "fast"), Model("base", "balanced"), Model("small", "accurate"), Model("medium", "studio") };
        var service = new ModelRecommendationService();
        const long GiB = 1L << 30;

        Assert.Equal("medium", service.GetRecommendedModel(models, new HardwareInfo { HasCuda = true, GpuVramBytes = 8 * GiB, TotalRamBytes = 32 * GiB })?.Id);
        Assert.Equal("small", service.GetRecommendedModel(models, new HardwareInfo { CpuCores = 8, TotalRamBytes = 16 * GiB, GpuVramBytes = 4 * GiB })?.Id);
        Assert.Equal("tiny", service.GetRecommendedModel(models, new HardwareInfo { CpuCores = 4, TotalRamBytes = 8 * GiB })?.Id);
        Assert.Null(service.GetRecommendedModel([], new HardwareInfo()));
    }

    [Fact]
    public void SelectionAsksBeforeDownloadingTheBestFitAndKeepsAnInstalledFallback()
    {
        const long GiB = 1L << 30;
        var models = new[]
        {
            Model("tiny", "fast") with { LanguageBehavior = ModelLanguageBehavior.AutoDetectOrExplicit },
            Model("small", "accurate") with { LanguageBehavior = ModelLanguageBehavior.AutoDetectOrExplicit },
            Model("english", "studio") with { LanguageBehavior = ModelLanguageBehavior.FixedLanguage, FixedLanguageCode = "en" }
        };
        ModelSelectionDecision Select(ModelDownloadPolicy policy, Func<ModelMetadata, bool> installed) => new ModelSelectionService().Select(new ModelSelectionRequest
        {
            Models = models, PreferredLanguageCode = "de", IsModelInstalled = installed,
            Hardware = new HardwareInfo { HasCuda = true, GpuVramBytes = 8 * GiB, TotalRamBytes = 32 * GiB, CpuCores = 12 },
            Settings = new AutoModelSelectionSettings { Priority = AutoModelPriority.BestQuality, DownloadPolicy = policy }
        });

        var ask = Select(ModelDownloadPolicy.AskBeforeDownloading, m => m.Id == "tiny");
        var never = Select(ModelDownloadPolicy.NeverAutoDownload, _ => false);

        Assert.Equal(("small", "tiny", ModelSelectionAction.AskToDownloadModel), (ask.RecommendedModel?.Id, ask.SelectedModel?.Id, ask.RequiredAction));
        Assert.DoesNotContain(ask.RankedCandidates, c => c.ModelId == "english");
        Assert.Equal(ModelSelectionAction.ManualSelectionRequired, never.RequiredAction);
        Assert.Null(never.SelectedModel);
    }

    [Fact]
    public void PathDecisionPrefersCudaAndStaysOnCpuOnBatterySaver()
    {
        var decider = new WindowsTranscriptionPathDecider();
        var whisper = Model("base", "balanced");

        var cuda = decider.Decide(whisper, new HardwareInfo { HasCuda = true });
        var battery = decider.Decide(whisper, new HardwareInfo { HasCuda = true, BatterySaverEnabled = true, OnAcPower = false });
        var sherpa = decider.Decide(Model("parakeet", "fast", "sherpa-onnx"), new HardwareInfo { HasDirectMl = true });

        Assert.Equal(("whisper-cpp", "cuda", true), (cuda.EngineId, cuda.BackendId, cuda.PreferGpu));
        Assert.Equal(["vulkan", "cpu"], cuda.FallbackBackendIds);
        Assert.Equal("cpu", battery.BackendId);
        Assert.Equal(("sherpa-onnx", "cpu"), (sherpa.EngineId, sherpa.BackendId));
    }

    private static DestinationObservationId Observation => new() { SessionId = "s1", Generation = 1 };

    [Fact]
    public async Task ProtocolChannelFramesRequestAndReplyRoundTrip()
    {
        var request = new DestinationHostInspectionRequest
        {
            RequestId = Guid.NewGuid().ToString(), Observation = Observation, TargetWindowHandle = 42, ExpectedProcessId = 7,
            DeadlineMilliseconds = 100, Flags = DestinationHostInspectionFlags.All
        };
        var reply = new DestinationHostInspectionReply
        {
            RequestId = request.RequestId, Status = DestinationHostReplyStatus.Completed, Reason = DestinationDetectionReason.None,
            Context = DestinationContext.Unknown(Observation, Now) with { Application = DestinationApplication.Slack }
        };
        using var stream = new MemoryStream();

        await DestinationHostProtocolChannel.WriteRequestAsync(stream, request, default);
        await DestinationHostProtocolChannel.WriteReplyAsync(stream, reply, default);
        stream.Position = 0;
        var readRequest = await DestinationHostProtocolChannel.ReadRequestAsync(stream, default);
        var readReply = await DestinationHostProtocolChannel.ReadReplyAsync(stream, default);

        Assert.Equal(request, readRequest);
        Assert.True(DestinationHostProtocol.IsValidRequest(readRequest));
        Assert.Equal(DestinationApplication.Slack, readReply!.Context!.Application);
        Assert.Equal(Observation, readReply.Context.Observation);
        Assert.Null(await DestinationHostProtocolChannel.ReadReplyAsync(stream, default));
    }

    [Fact]
    public async Task ProtocolChannelRefusesMalformedFrames()
    {
        static MemoryStream Frame(int length, byte[] payload)
        {
            var bytes = new byte[4 + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, length);
            payload.CopyTo(bytes, 4);
            return new MemoryStream(bytes);
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => DestinationHostProtocolChannel.ReadRequestAsync(Frame(0, []), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => DestinationHostProtocolChannel.ReadRequestAsync(Frame(70000, []), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => DestinationHostProtocolChannel.ReadRequestAsync(new MemoryStream([1, 0]), default));
        var unknownMember = "{\"RequestId\":\"x\",\"Extra\":1}"u8.ToArray();
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() =>
            DestinationHostProtocolChannel.ReadRequestAsync(Frame(unknownMember.Length, unknownMember), default));
    }
}
