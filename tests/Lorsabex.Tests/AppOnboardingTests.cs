using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Platform;

namespace Lorsabex.Tests;

public class AppOnboardingTests
{
    private static readonly short[] Silence = new short[1600];
    private static readonly short[] Tone = Enumerable.Range(0, 1600).Select(i => (short)(8000 * Math.Sin(i * 0.2))).ToArray();
    private static readonly short[] Clipped = Enumerable.Repeat((short)32767, 1600).ToArray();

    [Fact]
    public async Task MicrophoneTestHearsSpeechAfterQuietStart()
    {
        var result = await Test([Silence, Silence, Silence, Tone, Tone, Tone, Tone]);

        Assert.True(result.SignalDetected);
        Assert.Equal(MicrophoneSignalQuality.Ready, result.Quality);
    }

    [Fact]
    public async Task MicrophoneTestReportsSilenceAsNoSignal()
    {
        var result = await Test([Silence, Silence, Silence, Silence]);

        Assert.False(result.SignalDetected);
        Assert.Equal(AudioCaptureErrorKind.NoSignal, result.ErrorKind);
        Assert.Equal(MicrophoneSignalQuality.NoSignal, result.Quality);
    }

    [Fact]
    public async Task MicrophoneTestFlagsClipping()
    {
        var result = await Test([Silence, Tone, Tone, Clipped, Tone]);

        Assert.True(result.SignalDetected);
        Assert.Equal(MicrophoneSignalQuality.Clipping, result.Quality);
    }

    [Fact]
    public async Task OnboardingPreviewTranscribesSpeechWithTheChosenModel()
    {
        var modelPath = Path.GetTempFileName();
        try
        {
            var model = new ModelMetadata { Id = "test", EngineId = "whisper-cpp", DisplayName = "Test", LanguageBehavior = ModelLanguageBehavior.AutoDetectOrExplicit, SupportedLanguageSet = "whisper" };
            var service = new OnboardingTranscriptionPreviewService(() => new TestCapture([Tone, Tone]), TimeSpan.Zero, _ => new ScriptedEngine("um  hello world"));

            var result = await service.CreatePreviewAsync(new OnboardingTranscriptionPreviewRequest(model, modelPath, null, "en"));

            Assert.True(result.Success, result.Message);
            Assert.Equal("um hello world", result.RawText);
            Assert.Equal("Hello world", result.CleanText);
        }
        finally
        {
            File.Delete(modelPath);
        }
    }

    [Fact]
    public void FixedLanguageModelKeepsItsLanguage()
    {
        var model = new ModelMetadata { DisplayName = "English", LanguageBehavior = ModelLanguageBehavior.FixedLanguage, FixedLanguageCode = "en" };

        var resolution = ModelLanguageResolver.Resolve(model, new TranscriptionLanguagePreference("de"));

        Assert.Equal("en", resolution.EffectiveLanguageCode);
        Assert.False(resolution.IsSelectionEnabled);
        Assert.Equal("de", resolution.PreferredLanguageCode);
    }

    [Fact]
    public void MultilingualModelTakesThePreferredLanguage()
    {
        var model = new ModelMetadata { DisplayName = "Global", LanguageBehavior = ModelLanguageBehavior.AutoDetectOrExplicit, SupportedLanguageSet = "whisper" };

        var resolution = ModelLanguageResolver.Resolve(model, new TranscriptionLanguagePreference("DE"));

        Assert.Equal("de", resolution.EffectiveLanguageCode);
        Assert.True(resolution.ShouldPassExplicitLanguage);
        Assert.Equal("German", resolution.DisplayText);
    }

    private static Task<MicrophoneTestResult> Test(short[][] frames) =>
        new MicrophoneTestService(() => new TestCapture(frames), TimeSpan.Zero).TestAsync();

    private sealed class TestCapture(short[][] frames) : IAudioCaptureService
    {
        public bool IsCapturing { get; private set; }
        public event EventHandler<PcmFrameEventArgs>? OnPcmFrame;
        public event EventHandler<AudioCaptureErrorEventArgs>? OnError { add { } remove { } }
        public void Start(AudioCaptureStartOptions? options = null)
        {
            IsCapturing = true;
            foreach (var frame in frames) OnPcmFrame?.Invoke(this, new PcmFrameEventArgs { PcmData = frame });
        }
        public void Stop() => IsCapturing = false;
        public void Dispose() { }
    }
}
