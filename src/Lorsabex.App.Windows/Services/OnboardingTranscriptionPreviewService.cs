/*
 * Records a short microphone sample, runs it through a local speech-recognition engine and returns
 * both the raw and a lightly cleaned transcript for onboarding. CreatePreviewAsync first checks
 * the model and its path, then builds an engine and a capture service from injectable factories.
 * Capture frame events report a loudness level to the caller and feed PCM into the engine. The
 * engine is initialized and given a session before capture starts, and is finalized only after
 * capture stops. Model, capture and transcription problems come back as a failed result carrying a
 * user-facing message, while cancellation is rethrown after the session is cancelled.
 */
using System.IO;
using System.Text.RegularExpressions;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Platform;
using Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows.Services;

internal sealed partial class OnboardingTranscriptionPreviewService : IOnboardingTranscriptionPreviewService
{
    /// <summary>
    /// Used when the constructor receives no duration: the preview listens for four seconds.
    /// </summary>
    private static readonly TimeSpan DefaultCaptureDuration = TimeSpan.FromSeconds(4);

    private readonly Func<IAudioCaptureService> _captureFactory;
    private readonly TimeSpan _captureDuration;
    private readonly Func<ModelMetadata, IAsrEngine> _engineFactory;

    public OnboardingTranscriptionPreviewService(
        Func<IAudioCaptureService>? captureFactory = null,
        TimeSpan? captureDuration = null,
        Func<ModelMetadata, IAsrEngine>? engineFactory = null)
    {
        // A null argument falls back to the built-in Windows capture service and engine selection,
        // so a caller can inject only the pieces it wants to replace.
        _captureFactory = captureFactory ?? (() => new WasapiCaptureService(false, null, null));
        _captureDuration = captureDuration ?? DefaultCaptureDuration;
        _engineFactory = engineFactory ?? CreateEngine;
    }

    public async Task<OnboardingTranscriptionPreviewResult> CreatePreviewAsync(
        OnboardingTranscriptionPreviewRequest request,
        IProgress<float>? levelProgress = null,
        CancellationToken cancellationToken = default)
    {
        if (request.Model is null)
        {
            return Failed("Choose and install a local transcription model before running the preview.");
        }

        // The model path may name either a single file or a directory; either one counts as
        // installed.
        if (string.IsNullOrWhiteSpace(request.ModelPath) ||
            (!File.Exists(request.ModelPath) && !Directory.Exists(request.ModelPath)))
        {
            return Failed("The selected local model is not available. Download the model, then run the preview again.");
        }

        // Both objects are disposed when the method returns, after the finally block below has
        // stopped capture and detached the handlers.
        using var engine = _engineFactory(request.Model);
        using var capture = _captureFactory();
        AudioCaptureErrorEventArgs? captureError = null;

        // Runs on whatever thread the capture service raises frames on; it reports the frame's RMS
        // level and then forwards the same PCM to the engine.
        void OnPcmFrame(object? sender, PcmFrameEventArgs args)
        {
            levelProgress?.Report(CalculateRmsLevel(args.PcmData.Span));
            engine.PushAudio(args.PcmData);
        }

        // Records the error rather than aborting, so the outcome is decided after the fixed
        // capture window ends; only the last error raised is kept.
        void OnError(object? sender, AudioCaptureErrorEventArgs args)
        {
            captureError = args;
        }

        capture.OnPcmFrame += OnPcmFrame;
        capture.OnError += OnError;

        try
        {
            // The engine must be initialized with the model path before StartSession, which needs
            // its EngineId.
            await engine.InitializeAsync(request.ModelPath, cancellationToken).ConfigureAwait(false);
            engine.StartSession(new AsrSessionConfig
            {
                EngineId = engine.EngineId,
                ModelName = request.Model.DisplayName,
                Language = ResolveSessionLanguage(request.Model, engine.EngineId, request.PreferredLanguageCode),
                BackendId = "cpu"
            });

            // Start runs on the thread pool so a blocking device start does not hold the caller;
            // the token can only stop the task before it begins.
            await Task.Run(
                () => capture.Start(new AudioCaptureStartOptions(false, request.DeviceId)),
                cancellationToken).ConfigureAwait(false);

            await Task.Delay(_captureDuration, cancellationToken).ConfigureAwait(false);
            await capture.StopAsync(cancellationToken).ConfigureAwait(false);

            // A capture error takes precedence over any partial transcript: the session is
            // cancelled instead of finalized.
            if (captureError is not null)
            {
                engine.CancelSession();
                return Failed(captureError.Message, captureError.Kind);
            }

            var transcript = await engine.StopAndFinalizeAsync(cancellationToken).ConfigureAwait(false);
            var rawText = NormalizePreviewText(transcript.Text);
            // Normalized text that is empty or only whitespace counts as no speech.
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return Failed("No speech was transcribed. Speak a short sentence clearly, then try again.");
            }

            return new OnboardingTranscriptionPreviewResult(
                true,
                rawText,
                CleanPreviewText(rawText),
                "Preview complete. Your spoken input was transcribed locally and is ready to insert into supported fields.");
        }
        catch (OperationCanceledException)
        {
            // The session is cancelled before rethrowing, so the caller still observes the
            // cancellation.
            engine.CancelSession();
            throw;
        }
        catch (AudioCaptureStartException exception)
        {
            engine.CancelSession();
            return Failed(exception.Message, exception.Kind);
        }
        catch (Exception exception)
        {
            engine.CancelSession();
            Core.Diagnostics.DebugLog.LogDiagnostic(
                "onboarding_transcription_preview_failed",
                $"[OnboardingTranscriptionPreviewService] Preview failed: {exception.GetType().Name}: {exception.Message}",
                Lorsabex.Core.Diagnostics.LogSeverity.Error,
                Lorsabex.Core.Diagnostics.LogCategory.Engine,
                "OnboardingTranscriptionPreviewService");
            return Failed("The local preview could not be completed. Try again before finishing setup.");
        }
        finally
        {
            try
            {
                // Called without the token so cleanup still runs when cancellation caused the
                // exit; it runs on every path, including after the stop above, and the inner
                // finally detaches the handlers even if this throws.
                await capture.StopAsync().ConfigureAwait(false);
            }
            finally
            {
                capture.OnPcmFrame -= OnPcmFrame;
                capture.OnError -= OnError;
            }
        }
    }

    internal static IAsrEngine CreateEngine(ModelMetadata model)
    {
        // Engine ids are matched case-insensitively, and any id other than the two named ones gets
        // the whisper.cpp engine.
        return model.EngineId.ToLowerInvariant() switch
        {
            "gemma-transformers" => new GemmaTransformersEngine("cpu", true, null, null),
            "sherpa-onnx" => new SherpaOnnxEngine(new AsrEngineRuntimeOptions { BackendId = "cpu" }),
            _ => new WhisperCppEngine(false, "cpu", null)
        };
    }

    private static string ResolveSessionLanguage(
        ModelMetadata model,
        string engineId,
        string preferredLanguageCode)
    {
        // A missing or whitespace preference is passed to the resolver as "auto".
        var preference = string.IsNullOrWhiteSpace(preferredLanguageCode)
            ? "auto"
            : preferredLanguageCode;
        var languageResolution = Lorsabex.Core.Asr.Languages.ModelLanguageResolver.Resolve(
            model,
            new Lorsabex.Core.Asr.Languages.TranscriptionLanguagePreference(preference));
        // Only the whisper-cpp engine receives the resolved language code; every other engine gets
        // "auto".
        if (!string.Equals(engineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase))
        {
            return "auto";
        }

        return languageResolution.EffectiveLanguageCode;
    }

    private static OnboardingTranscriptionPreviewResult Failed(
        string message,
        AudioCaptureErrorKind? errorKind = null)
    {
        return new OnboardingTranscriptionPreviewResult(false, string.Empty, string.Empty, message, errorKind);
    }

    /// <summary>
    /// Each 16-bit sample is divided by 32768 to fall within [-1, 1) before squaring; a frame whose
    /// samples all equal 16384 yields sqrt(0.25) = 0.5, and the result is clamped to at most 1.
    /// </summary>
    private static float CalculateRmsLevel(ReadOnlySpan<short> samples)
    {
        if (samples.Length == 0)
        {
            return 0f;
        }

        double sumOfSquares = 0d;
        foreach (var sample in samples)
        {
            double normalized = sample / 32768d;
            sumOfSquares += normalized * normalized;
        }

        return (float)Math.Min(1d, Math.Sqrt(sumOfSquares / samples.Length));
    }

    private static string NormalizePreviewText(string text)
    {
        // Trims the ends and collapses every run of whitespace to one space, so "  hi \n there "
        // becomes "hi there".
        return WhitespaceRegex().Replace(text.Trim(), " ");
    }

    private static string CleanPreviewText(string text)
    {
        // Removes one leading filler word followed by commas or spaces: "Um, hello there" becomes
        // "hello there" and then "Hello there"; "umbrella" is untouched because a comma or space
        // must follow.
        var withoutFiller = LeadingFillerRegex().Replace(NormalizePreviewText(text), string.Empty);
        if (!string.IsNullOrWhiteSpace(withoutFiller))
        {
            return CapitalizeFirst(withoutFiller.Trim());
        }

        // Reached when the text was nothing but a filler, such as "uh,", which is then returned
        // normalized but unchanged.
        return NormalizePreviewText(text);
    }

    private static string CapitalizeFirst(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // Only the first character is upper-cased, using invariant culture; the rest keeps its
        // case.
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"^(?:um|uh|erm|ah|hmm)[,\s]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingFillerRegex();
}
