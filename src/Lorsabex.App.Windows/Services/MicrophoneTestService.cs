/*
 * Checks whether a microphone delivers usable audio by starting a capture source from the injected
 * factory and turning each PCM frame into an RMS level from 0 to 1. TestAsync listens for a fixed
 * window, collects every level and a clipping flag, then grades the recording through
 * ClassifySignal. MonitorAsync keeps listening until the capture reports an error or the caller
 * cancels. Along the way it reports live levels plus a one-time signal or no-signal verdict. Both
 * methods stop the capture and detach their handlers in finally blocks, and log each verdict
 * through LogResult.
 */
using System.Diagnostics;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Platform;
using Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows.Services;

internal sealed class MicrophoneTestService : IMicrophoneTestService
{
    /// <summary>
    /// Minimum RMS level for a frame to count as sound; on the 16384 scale used by
    /// CalculateRmsLevel it equals an RMS of about 65.5 in raw sample units.
    /// </summary>
    internal const float SignalThreshold = 0.004f;
    /// <summary>
    /// OnFrame needs this many loud frames in a row, while ClassifySignal only counts this many
    /// loud frames anywhere in the recording.
    /// </summary>
    private const int RequiredSignalFrames = 3;
    private static readonly TimeSpan DefaultTestDuration = TimeSpan.FromSeconds(5);
    private readonly Func<IAudioCaptureService> _captureFactory;
    private readonly TimeSpan _testDuration;

    public MicrophoneTestService(
        Func<IAudioCaptureService>? captureFactory = null,
        TimeSpan? testDuration = null)
    {
        // Each call asks the factory for a capture and disposes it through a using declaration, so
        // the factory should hand out a new instance every time.
        _captureFactory = captureFactory ?? (() => new WasapiCaptureService());
        _testDuration = testDuration ?? DefaultTestDuration;
    }

    public async Task<MicrophoneTestResult> TestAsync(
        string? deviceId = null,
        IProgress<float>? levelProgress = null,
        CancellationToken cancellationToken = default)
    {
        // Timing starts before the capture is created, so the logged duration includes device
        // start-up as well as the listening window.
        var stopwatch = Stopwatch.StartNew();
        using var capture = _captureFactory();

        var signalDetected = 0;
        var consecutiveSignalFrames = 0;
        var levels = new List<float>();
        var clippingDetected = 0;
        // Frames arrive on the capture's thread while this method later snapshots the list, so
        // both sides lock on this object; the flag counters use Interlocked instead.
        var levelsLock = new object();

        void OnFrame(object? sender, PcmFrameEventArgs args)
        {
            var level = CalculateRmsLevel(args.PcmData.Span);
            levelProgress?.Report(level);

            lock (levelsLock)
            {
                levels.Add(level);
            }

            if (ContainsClipping(args.PcmData.Span))
            {
                Interlocked.Exchange(ref clippingDetected, 1);
            }

            if (level >= SignalThreshold)
            {
                // The streak counter resets on any quiet frame, so levels 0.01, 0.01, 0.001, 0.01
                // never reach three in a row.
                if (Interlocked.Increment(ref consecutiveSignalFrames) >= RequiredSignalFrames)
                {
                    Interlocked.Exchange(ref signalDetected, 1);
                }
            }
            else
            {
                Interlocked.Exchange(ref consecutiveSignalFrames, 0);
            }
        }

        capture.OnPcmFrame += OnFrame;

        try
        {
            // Start runs on the thread pool so a blocking device open does not hold the caller;
            // the token only prevents Start from being scheduled if it is already cancelled.
            await Task.Run(
                () => capture.Start(new AudioCaptureStartOptions(DeviceId: deviceId)),
                cancellationToken)
                .ConfigureAwait(false);
            // Cancelling during this wait throws OperationCanceledException, which is not caught
            // here; the finally block still stops the capture.
            await Task.Delay(_testDuration, cancellationToken).ConfigureAwait(false);

            float[] capturedLevels;
            lock (levelsLock)
            {
                // Copying under the lock gives ClassifySignal a fixed list even if frames keep
                // arriving until StopAsync runs.
                capturedLevels = levels.ToArray();
            }

            var clippingDetectedValue = Volatile.Read(ref clippingDetected) == 1;
            var result = ClassifySignal(capturedLevels, clippingDetectedValue);
            LogResult(result, stopwatch.Elapsed);
            return result;
        }
        catch (AudioCaptureStartException exception)
        {
            // A start failure becomes a returned result instead of an exception, keeping the error
            // kind and code for the caller.
            var result = new MicrophoneTestResult(
                SignalDetected: false,
                ErrorKind: exception.Kind,
                ErrorCode: exception.ErrorCode,
                Message: exception.Message,
                Quality: MicrophoneSignalQuality.Unknown);
            LogResult(result, stopwatch.Elapsed);
            return result;
        }
        finally
        {
            // The capture is stopped before the handler is removed; the using declaration disposes
            // it only after this finally block.
            await capture.StopAsync().ConfigureAwait(false);
            capture.OnPcmFrame -= OnFrame;
        }
    }

    /// <summary>
    /// Unlike TestAsync it does not end after the window: it returns only when the capture raises
    /// OnError or the token is cancelled, and it delivers verdicts through resultProgress.
    /// </summary>
    public async Task MonitorAsync(
        IProgress<float> levelProgress,
        IProgress<MicrophoneTestResult> resultProgress,
        CancellationToken cancellationToken = default,
        string? deviceId = null)
    {
        var stopwatch = Stopwatch.StartNew();
        using var capture = _captureFactory();

        var signalDetected = 0;
        var consecutiveSignalFrames = 0;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
        // capture thread that calls TrySetResult in OnError.
        var captureEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnFrame(object? sender, PcmFrameEventArgs args)
        {
            var level = CalculateRmsLevel(args.PcmData.Span);
            levelProgress.Report(level);

            if (level < SignalThreshold)
            {
                Interlocked.Exchange(ref consecutiveSignalFrames, 0);
                return;
            }

            // Exchange returns 0 only for the first streak that reaches three, so the positive
            // result is reported and logged once per session.
            if (Interlocked.Increment(ref consecutiveSignalFrames) >= RequiredSignalFrames &&
                Interlocked.Exchange(ref signalDetected, 1) == 0)
            {
                var result = new MicrophoneTestResult(
                    true, null, null, null, MicrophoneSignalQuality.Unknown);
                resultProgress.Report(result);
                LogResult(result, stopwatch.Elapsed);
            }
        }

        void OnError(object? sender, AudioCaptureErrorEventArgs args)
        {
            var result = new MicrophoneTestResult(
                false, args.Kind, args.ErrorCode, args.Message, MicrophoneSignalQuality.Unknown);
            resultProgress.Report(result);
            LogResult(result, stopwatch.Elapsed);
            captureEnded.TrySetResult();
        }

        capture.OnPcmFrame += OnFrame;

        try
        {
            await Task.Run(
                () => capture.Start(new AudioCaptureStartOptions(DeviceId: deviceId)),
                cancellationToken)
                .ConfigureAwait(false);

            // OnError is attached after Start returns; errors thrown while starting are handled by
            // the catch below.
            capture.OnError += OnError;

            // The window races against captureEnded so an early capture error ends the wait before
            // the full duration.
            var initialSignalWindow = Task.Delay(_testDuration, cancellationToken);
            var firstCompleted =
                await Task.WhenAny(initialSignalWindow, captureEnded.Task).ConfigureAwait(false);
            if (firstCompleted == initialSignalWindow)
            {
                // A cancelled delay also completes WhenAny, so this check turns it into
                // OperationCanceledException rather than a no-signal verdict.
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The no-signal verdict does not end monitoring; a later loud streak can still report
            // a positive result.
            if (Volatile.Read(ref signalDetected) == 0 && !captureEnded.Task.IsCompleted)
            {
                var noSignal = new MicrophoneTestResult(
                    false,
                    AudioCaptureErrorKind.NoSignal,
                    "AUDIO-MIC-SIGNAL-001",
                    "No input signal was detected. Check mute, input device, and input volume.",
                    MicrophoneSignalQuality.Unknown);
                resultProgress.Report(noSignal);
                LogResult(noSignal, stopwatch.Elapsed);
            }

            // Waits until OnError completes the source; cancellation throws
            // OperationCanceledException out of the method after the finally blocks run.
            await captureEnded.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (AudioCaptureStartException exception)
        {
            var result = new MicrophoneTestResult(
                false, exception.Kind, exception.ErrorCode, exception.Message,
                MicrophoneSignalQuality.Unknown);
            resultProgress.Report(result);
            LogResult(result, stopwatch.Elapsed);
        }
        finally
        {
            try
            {
                await capture.StopAsync().ConfigureAwait(false);
            }
            finally
            {
                // This inner finally detaches both handlers even if StopAsync throws.
                capture.OnError -= OnError;
                capture.OnPcmFrame -= OnFrame;
            }
        }
    }

    /// <summary>
    /// A result with SignalDetected true logs as success at Info level even when its quality is
    /// Clipping, VeryQuiet or HighBackgroundNoise; failure_kind is null when there is no error
    /// kind.
    /// </summary>
    private static void LogResult(MicrophoneTestResult result, TimeSpan duration) =>
        DebugLog.LogDiagnostic(
            "microphone_recovery_test_completed",
            result.SignalDetected
                ? "[MicrophoneRecovery] Microphone test detected an input signal."
                : "[MicrophoneRecovery] Microphone test completed without a usable signal.",
            result.SignalDetected ? LogSeverity.Info : LogSeverity.Warning,
            LogCategory.Audio,
            "MicrophoneTestService",
            result: result.SignalDetected ? "success" : "failure",
            errorCode: result.ErrorCode,
            properties: new Dictionary<string, object?>
            {
                ["duration_ms"] = Math.Round(duration.TotalMilliseconds, 1),
                ["failure_kind"] = result.ErrorKind?.ToString()
            });

    /// <summary>
    /// Returns RMS divided by 16384 and capped at 1, so a constant 8192 gives 0.5 and any RMS of
    /// 16384 or more gives 1; an empty span returns 0 before any division.
    /// </summary>
    internal static float CalculateRmsLevel(ReadOnlySpan<short> samples)
    {
        if (samples.Length == 0)
        {
            return 0;
        }

        var sumOfSquares = 0d;
        foreach (var sample in samples)
        {
            // Squares are summed as double because one squared short can reach 1073741824, and a
            // sum of several would overflow an int.
            var value = (double)sample;
            sumOfSquares += value * value;
        }

        return (float)Math.Min(1.0, Math.Sqrt(sumOfSquares / samples.Length) / 16384.0);
    }

    internal static MicrophoneTestResult ClassifySignal(
        IReadOnlyList<float> levels, bool clippingDetected)
    {
        // Non-finite levels are dropped and the rest clamped to 0..1 before sorting, so the index
        // picks below only see valid values.
        var sorted = levels
            .Where(float.IsFinite)
            .Select(level => Math.Clamp(level, 0f, 1f))
            .Order()
            .ToArray();

        // Counts loud levels anywhere in the recording, not a consecutive run.
        if (sorted.Length == 0 || sorted.Count(level => level >= SignalThreshold) < RequiredSignalFrames)
        {
            return new MicrophoneTestResult(
                false,
                AudioCaptureErrorKind.NoSignal,
                "AUDIO-MIC-SIGNAL-001",
                "The microphone is detected, but no sound is reaching the app. Check its hardware mute switch and Windows input volume.",
                MicrophoneSignalQuality.NoSignal);
        }

        var peak = sorted[^1];
        // Roughly the 20th percentile: with 10 levels the index is floor(9 * 0.2) = 1, the second
        // quietest, so a high value means even the quiet moments were loud.
        var quietFloor = sorted[(int)Math.Floor((sorted.Length - 1) * 0.20)];
        // Clipping outranks every other quality, then background noise, then quietness; only a
        // recording passing all three checks is Ready.
        if (clippingDetected)
        {
            return new MicrophoneTestResult(true, null, null,
                "Your microphone is clipping. Lower its input volume in Windows and test again.",
                MicrophoneSignalQuality.Clipping);
        }

        if (quietFloor >= 0.04f)
        {
            return new MicrophoneTestResult(true, null, null,
                "Background noise is high. Move closer to the microphone or reduce nearby noise, then test again.",
                MicrophoneSignalQuality.HighBackgroundNoise);
        }

        // A peak under 0.03 means even the loudest frame stayed quiet, although at least three
        // frames passed the signal threshold.
        if (peak < 0.03f)
        {
            return new MicrophoneTestResult(true, null, null,
                "Your input is very quiet. Move closer or increase the microphone input volume in Windows.",
                MicrophoneSignalQuality.VeryQuiet);
        }

        return new MicrophoneTestResult(true, null, null,
            "Your microphone sounds ready for dictation.", MicrophoneSignalQuality.Ready);
    }

    private static bool ContainsClipping(ReadOnlySpan<short> samples)
    {
        foreach (var sample in samples)
        {
            // A single sample at or beyond ±32439 marks the whole frame as clipping.
            if (sample >= 32439 || sample <= -32439)
            {
                return true;
            }
        }

        return false;
    }
}
