/*
 * Runs a prompt-by-prompt voice calibration session. It borrows the dictation engine through a
 * lease, starts a microphone capture and feeds each PCM frame to an endpoint detector until the
 * detector finalizes or rejects a sample. A finalized sample is transcribed once per configured
 * boundary profile and reported as an accepted sample; a rejected or empty sample is reported and
 * the same prompt is retried after a cooldown. A single lock guards the shared state, and an
 * operation version counter lets background continuations notice that the session was cancelled,
 * failed or restarted, so they stop without touching newer state. Events are raised after the lock
 * is released.
 */
using Lorsabex.Core.Asr;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Platform;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Coordinates short, transient microphone capture for voice calibration of the
/// personal dictionary. Captured audio remains in memory only and is cleared
/// immediately after local transcription.
/// </summary>
internal sealed class DictionaryCalibrationCoordinator
    : IDictionaryCalibrationCoordinator, IDisposable
{
    /// <summary>
    /// Invoked on each use rather than cached, so the dictation session, or null when none is
    /// ready, is read at the time of the call.
    /// </summary>
    private readonly Func<DictationSession?> _sessionProvider;
    /// <summary>
    /// A new capture service is created for each calibration session and disposed in
    /// ReleaseResources.
    /// </summary>
    private readonly Func<IAudioCaptureService> _captureFactory;
    /// <summary>
    /// Read once per session start; a null result is passed through unchanged in the capture start
    /// options.
    /// </summary>
    private readonly Func<string?> _preferredDeviceId;
    private readonly CalibrationCaptureConfiguration _captureConfiguration;
    private readonly CalibrationBoundaryAugmentationConfiguration _boundaryConfiguration;
    /// <summary>
    /// Reserved in BeginCalibrationAsync and held until ReleaseResources; while non-null, this
    /// coordinator owns the engine and dictation cannot use it.
    /// </summary>
    private DictionaryCalibrationEngineLease? _lease;
    private IAudioCaptureService? _capture;
    /// <summary>
    /// Linked to the caller's token, so cancelling either one stops ASR finalization and the
    /// inter-sample cooldown.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Replaced by a fresh detector after each accepted or rejected sample, so no endpoint state
    /// carries over from one attempt to the next.
    /// </summary>
    private CalibrationEndpointDetector? _detector;
    /// <summary>
    /// Holds a copy of the caller's prompts and is indexed by _currentPrompt.
    /// </summary>
    private IReadOnlyList<CalibrationCapturePrompt> _prompts = [];
    /// <summary>
    /// Advances only when a sample is accepted, so a rejected sample retries the same prompt; it
    /// equals _prompts.Count once every prompt has been accepted.
    /// </summary>
    private int _currentPrompt;
    private int _completedSamples;
    /// <summary>
    /// Reset when each session begins and snapshotted when the session completes.
    /// </summary>
    private CalibrationBoundarySessionDiagnosticsAccumulator _sessionDiagnostics = new();
    /// <summary>
    /// Incremented on begin, cancel and microphone error. Async work records the value when it
    /// starts and checks it through IsCurrent, so work left over from a superseded session exits
    /// without publishing.
    /// </summary>
    private int _operationVersion;
    /// <summary>
    /// Set when the detector finalizes or rejects a sample and cleared when the next detector
    /// starts listening; while set, incoming frames are dropped and Pause does nothing.
    /// </summary>
    private bool _processing;
    private readonly object _sync = new();
    /// <summary>
    /// Set from the lease when a session begins; while null, the Active* properties fall back to
    /// the live session config.
    /// </summary>
    private string? _activeEngineId;
    private string? _activeModelId;
    private string? _activeModelName;
    private string? _activeLanguage;

    public DictionaryCalibrationCoordinator(
        Func<DictationSession?> sessionProvider,
        Func<IAudioCaptureService> captureFactory,
        Func<string?> preferredDeviceId,
        CalibrationCaptureConfiguration? captureConfiguration = null,
        CalibrationBoundaryAugmentationConfiguration? boundaryConfiguration = null)
    {
        _sessionProvider = sessionProvider;
        _captureFactory = captureFactory;
        _preferredDeviceId = preferredDeviceId;
        _captureConfiguration = captureConfiguration ?? new();
        _boundaryConfiguration = boundaryConfiguration ?? new();
        // Validated at construction, before any session uses the profiles.
        _boundaryConfiguration.Validate();
    }

    public bool IsRecording { get; private set; }

    /// <summary>
    /// Evaluated on every read and null when no session exists.
    /// </summary>
    private AsrSessionConfig? CurrentSessionConfig => _sessionProvider()?.GetSessionConfigSnapshot();

    public string? ActiveEngineId => _activeEngineId ?? CurrentSessionConfig?.EngineId;
    public string? ActiveModelId => _activeModelId ?? CurrentSessionConfig?.ModelId;
    public string? ActiveModelName => _activeModelName ?? CurrentSessionConfig?.ModelName;
    /// <summary>
    /// Falls back from the dictionary language code to the session language; unlike
    /// BeginCalibrationAsync, no "auto" default is applied here, so the result can be null.
    /// </summary>
    public string? ActiveLanguage =>
        _activeLanguage ?? CurrentSessionConfig?.DictionaryLanguageCode ??
        CurrentSessionConfig?.Language;

    public event EventHandler<float>? AudioLevelChanged;
    public event EventHandler<CalibrationCaptureStatus>? StateChanged;
    public event EventHandler<CalibrationAudioSample>? SampleCompleted;
    public event EventHandler<CalibrationBoundarySampleDiagnostics>?
        BoundarySampleDiagnosticsCompleted;
    public event EventHandler<CalibrationBoundarySessionDiagnostics>?
        BoundarySessionDiagnosticsCompleted;
    public event EventHandler<string>? ErrorOccurred;

    /// <summary>
    /// Runs synchronously and returns a completed task. It throws InvalidOperationException when a
    /// session is already recording, no session exists, the engine cannot be reserved, the model
    /// has no id, or the microphone fails to start. Each of these failures raised after the lease
    /// is taken releases the lease before rethrowing.
    /// </summary>
    public Task BeginCalibrationAsync(
        IReadOnlyList<CalibrationCapturePrompt> prompts,
        CancellationToken cancellationToken = default)
    {
        // Checked before taking the lock, so an empty prompt list leaves every field untouched.
        if (prompts.Count == 0)
            throw new ArgumentException("At least one calibration prompt is required.", nameof(prompts));
        lock (_sync)
        {
            if (IsRecording)
                throw new InvalidOperationException("A calibration session is already active.");
            var session = _sessionProvider() ??
                throw new InvalidOperationException("The speech model is not ready yet.");
            _lease = session.TryReserveEngineForCalibration() ??
                throw new InvalidOperationException(
                    "Finish the current dictation before teaching Lorsabex by voice.");
            if (string.IsNullOrWhiteSpace(_lease.SessionConfig.ModelId))
            {
                // No engine reset is needed here because no audio has been pushed yet.
                ReleaseResources(resetEngine: false);
                throw new InvalidOperationException(
                    "The active speech model does not expose a stable model identifier.");
            }
            _activeEngineId = _lease.SessionConfig.EngineId;
            _activeModelId = _lease.SessionConfig.ModelId;
            _activeModelName = _lease.SessionConfig.ModelName;
            // Example: a DictionaryLanguageCode of "en" wins; if it is blank and Language is "de",
            // "de" is used; if both are blank, the value is "auto".
            _activeLanguage = string.IsNullOrWhiteSpace(
                _lease.SessionConfig.DictionaryLanguageCode)
                ? string.IsNullOrWhiteSpace(_lease.SessionConfig.Language)
                    ? "auto"
                    : _lease.SessionConfig.Language
                : _lease.SessionConfig.DictionaryLanguageCode;
            _prompts = prompts.ToArray();
            _currentPrompt = 0;
            _completedSamples = 0;
            // Invalidates any continuation still running from an earlier session.
            _operationVersion++;
            _processing = false;
            _sessionDiagnostics = new();
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _detector = new CalibrationEndpointDetector(_captureConfiguration);
            _detector.StartListening();
            _capture = _captureFactory();
            // Handlers are attached before Start so events raised during start reach them; frames
            // arriving before IsRecording is set are ignored by Capture_OnPcmFrame.
            _capture.OnPcmFrame += Capture_OnPcmFrame;
            _capture.OnError += Capture_OnError;
            try
            {
                _capture.Start(new AudioCaptureStartOptions(
                    RequireExclusiveMode: false,
                    DeviceId: _preferredDeviceId()));
                // Start can return without throwing yet leave the device idle; that case is
                // handled as a start failure.
                if (!_capture.IsCapturing)
                    throw new InvalidOperationException(
                        "The microphone did not enter an active capture state.");
                IsRecording = true;
            }
            catch
            {
                // Releases the capture, token source and lease and resets the engine; IsRecording
                // is still false, so the coordinator can start again.
                ReleaseResources(resetEngine: true);
                throw;
            }
        }
        PublishState(CalibrationCaptureState.ListeningForSpeech, message: "Waiting for speech…");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the detector is paused; the microphone keeps delivering frames, which
    /// Capture_OnPcmFrame discards while the detector is paused. Pause has no effect during sample
    /// processing, so it cannot interrupt a transcription or cooldown.
    /// </summary>
    public void Pause()
    {
        lock (_sync)
        {
            if (!IsRecording || _processing || _detector == null) return;
            _detector.Pause();
        }
        PublishState(CalibrationCaptureState.Paused, message: "Calibration paused.");
    }

    public void Resume()
    {
        lock (_sync)
        {
            // Anything other than a paused detector makes this a no-op with no published event.
            if (!IsRecording || _detector?.State != CalibrationCaptureState.Paused) return;
            _detector.ResumeListening();
        }
        PublishState(CalibrationCaptureState.ListeningForSpeech, message: "Waiting for speech…");
    }

    /// <summary>
    /// The version is bumped first so running continuations see themselves as stale before
    /// resources disappear; failures from stopping the capture or cancelling the engine are
    /// swallowed so that ReleaseResources still runs.
    /// </summary>
    public void CancelCalibration()
    {
        lock (_sync)
        {
            // Returns without publishing Cancelled when nothing is active, which also makes
            // Dispose after completion a no-op.
            if (!IsRecording && _lease == null) return;
            _operationVersion++;
            _cancellation?.Cancel();
            _detector?.Cancel();
            try { _capture?.Stop(); } catch { }
            try { _lease?.Engine.CancelSession(); } catch { }
            // Cleared before the release so IsCurrent returns false for every recorded version.
            IsRecording = false;
            ReleaseResources(resetEngine: true);
        }
        PublishState(CalibrationCaptureState.Cancelled, message: "Calibration cancelled.");
    }

    /// <summary>
    /// Handles each frame from the capture service. The detector runs under the lock, and the
    /// version is read in the same lock section, which ties any work started here to this session;
    /// level and state events follow outside the lock.
    /// </summary>
    private void Capture_OnPcmFrame(object? sender, PcmFrameEventArgs args)
    {
        CalibrationEndpointResult result;
        int version;
        lock (_sync)
        {
            if (!IsRecording || _processing || _detector == null ||
                _detector.State == CalibrationCaptureState.Paused) return;
            version = _operationVersion;
            result = _detector.Process(args.PcmData.Span);
            // Setting the flag in the same lock section as Process makes later frames drop out
            // before the async work begins, so only one sample is handled at a time.
            if (result.State is CalibrationCaptureState.SampleFinalizing or CalibrationCaptureState.SampleRejected)
                _processing = true;
        }
        // The level is scaled by four and clamped: a raw level of 0.1 is reported as 0.4, and
        // anything at or above 0.25 is reported as 1.
        AudioLevelChanged?.Invoke(this, Math.Clamp(result.InputLevel * 4f, 0f, 1f));
        PublishState(result.State, result.InputLevel, result.RejectionReason);
        // The returned tasks are not awaited, so the capture thread is not held up while the
        // sample is transcribed or the cooldown runs.
        if (result.State == CalibrationCaptureState.SampleFinalizing && result.Audio != null)
            _ = ProcessSampleAsync(
                result.Audio,
                result.SpeechDuration ?? TimeSpan.Zero,
                version);
        else if (result.State == CalibrationCaptureState.SampleRejected)
            _ = RejectAndResumeAsync(
                result.RejectionReason,
                result.SpeechDuration ?? TimeSpan.Zero,
                version);
    }

    /// <summary>
    /// Transcribes one finalized sample once per boundary profile, each on its own augmented copy
    /// of the audio, and collects the non-blank normalized transcripts. The sample is accepted when
    /// at least one transcript exists; otherwise it is rejected and the prompt is retried. The
    /// caller's audio buffer is cleared on each exit path, including the stale-version return.
    /// </summary>
    private async Task ProcessSampleAsync(
        short[] audio,
        TimeSpan speechDuration,
        int version)
    {
        CalibrationCapturePrompt prompt;
        DictionaryCalibrationEngineLease lease;
        CancellationToken cancellationToken;
        lock (_sync)
        {
            // A stale version means the session was cancelled or restarted between the frame and
            // this call.
            if (!IsCurrent(version) || _lease == null)
            {
                Array.Clear(audio);
                return;
            }
            prompt = _prompts[_currentPrompt];
            lease = _lease;
            // Taken inside the lock because ReleaseResources disposes and nulls the token source.
            cancellationToken = _cancellation!.Token;
        }
        PublishState(
            CalibrationCaptureState.Transcribing,
            message: "Processing sample locally…");
        var transcripts = new List<CalibrationBoundaryTranscript>();
        var profileDiagnostics = new List<CalibrationBoundaryProfileDiagnostics>();
        var failures = 0;
        var cancellations = 0;
        var successes = 0;
        var attempted = 0;
        var totalAsrDuration = TimeSpan.Zero;
        var processingStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        var diagnosticsRecorded = false;
        try
        {
            foreach (var profile in _boundaryConfiguration.Profiles)
            {
                // Checked between profiles so that a cancel stops the loop before another engine
                // session starts.
                cancellationToken.ThrowIfCancellationRequested();
                ++attempted;
                using var augmented = CalibrationBoundaryAugmenter.Create(
                    audio,
                    profile,
                    _captureConfiguration.SampleRate);
                var profileStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                var succeeded = false;
                var cancelled = false;
                var nonBlank = false;
                try
                {
                    // Each profile runs a full start, push and finalize cycle; the finally block
                    // resets the engine so the next profile starts clean.
                    lease.Engine.StartSession(lease.SessionConfig);
                    lease.Engine.PushAudio(augmented.Pcm);
                    var stopResult = await lease.Engine
                        .StopAndFinalizeAsync(cancellationToken)
                        .ConfigureAwait(false);
                    var normalized = TranscriptTransformationPipeline.Normalize(stopResult.Text);
                    succeeded = true;
                    ++successes;
                    if (normalized.Length > 0)
                    {
                        nonBlank = true;
                        transcripts.Add(new CalibrationBoundaryTranscript(profile.Id, normalized));
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    cancelled = true;
                    ++cancellations;
                    throw;
                }
                catch (Exception ex)
                {
                    ++failures;
                    // Cancels the engine session opened by the failed profile before the Reset in
                    // the finally block.
                    try { lease.Engine.CancelSession(); } catch { }
                    DebugLog.LogDiagnostic(
                        "dictionary_calibration_boundary_asr_failed",
                        $"Calibration boundary ASR failed for profile {profile.Id}: " +
                        ex.GetType().Name + ".",
                        LogSeverity.Warning,
                        LogCategory.Engine,
                        nameof(DictionaryCalibrationCoordinator),
                        "profile-failure");
                }
                finally
                {
                    var profileDuration = System.Diagnostics.Stopwatch.GetElapsedTime(profileStarted);
                    totalAsrDuration += profileDuration;
                    // One entry per attempted profile. Failure is derived as neither succeeded nor
                    // cancelled, and a successful blank transcript counts as a success but not as
                    // non-blank.
                    profileDiagnostics.Add(new CalibrationBoundaryProfileDiagnostics(
                        profile.Id,
                        AttemptedCount: 1,
                        SuccessfulCount: succeeded ? 1 : 0,
                        FailedCount: succeeded || cancelled ? 0 : 1,
                        CancelledCount: cancelled ? 1 : 0,
                        NonBlankTranscriptCount: nonBlank ? 1 : 0,
                        profileDuration));
                    try { lease.Engine.Reset(); } catch { }
                }

                // Example: with profiles A, B and C, if A and B both give non-blank transcripts
                // with the same runtime match key, C is skipped. If either one was blank,
                // transcripts.Count is below attempted and the loop goes on.
                if (_boundaryConfiguration.StopAfterStableProfilePair &&
                    attempted >= 2 &&
                    transcripts.Count == attempted &&
                    transcripts.Select(item =>
                            PersonalDictionaryValidator.CreateRuntimeMatchKey(item.Transcript))
                        .Distinct(StringComparer.Ordinal)
                        .Count() == 1)
                {
                    break;
                }
            }

            // One non-blank transcript is enough for acceptance, even when other profiles failed.
            var accepted = transcripts.Count > 0;
            RecordSampleDiagnostics(
                prompt.Phase,
                transcripts,
                profileDiagnostics,
                attempted,
                successes,
                failures,
                cancellations,
                totalAsrDuration,
                System.Diagnostics.Stopwatch.GetElapsedTime(processingStarted),
                accepted,
                accepted ? "accepted" : "rejected");
            // Prevents the finally block from recording a second, "cancelled" entry for this
            // sample.
            diagnosticsRecorded = true;

            if (transcripts.Count == 0)
            {
                // Example with three profiles: three exceptions give AsrFailure, while two
                // exceptions and one blank success give EmptyTranscript.
                var reason = failures == _boundaryConfiguration.Profiles.Count
                    ? CalibrationSampleRejectionReason.AsrFailure
                    : CalibrationSampleRejectionReason.EmptyTranscript;
                await RejectAndResumeAsync(reason, speechDuration, version).ConfigureAwait(false);
                return;
            }
            // The "tight" profile (compared case-insensitively) is preferred as the baseline; when
            // it produced no transcript, the first non-blank transcript is used instead.
            var baseline = transcripts.FirstOrDefault(item =>
                string.Equals(item.ProfileId, "tight", StringComparison.OrdinalIgnoreCase)) ??
                transcripts[0];

            var sample = new CalibrationAudioSample(
                prompt.SampleIndex,
                prompt.Phase,
                prompt.ExpectedText,
                speechDuration,
                CalibrationCaptureState.SampleAccepted,
                CalibrationSampleRejectionReason.None,
                baseline.Transcript,
                transcripts);

            // If the session was cancelled during transcription, the accepted sample is dropped
            // without counting it or raising events.
            lock (_sync)
            {
                if (!IsCurrent(version)) return;
                _completedSamples++;
                _currentPrompt++;
            }
            SampleCompleted?.Invoke(this, sample);
            PublishState(
                CalibrationCaptureState.SampleAccepted,
                message: "Sample accepted.");
            // Accepting the last prompt completes the session instead of starting another
            // cooldown.
            if (_currentPrompt >= _prompts.Count)
                CompleteCalibration(version);
            else
                await CooldownAndListenAsync(version).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!IsCurrent(version) || cancellationToken.IsCancellationRequested)
        {
            // The session was cancelled while this bounded sample was processing.
            CancelIfCurrent(version);
        }
        finally
        {
            // Reached when the profile loop ended in an exception after at least one attempt; the
            // partial results are recorded as not accepted, with the result "cancelled".
            if (!diagnosticsRecorded && attempted > 0)
            {
                RecordSampleDiagnostics(
                    prompt.Phase,
                    transcripts,
                    profileDiagnostics,
                    attempted,
                    successes,
                    failures,
                    cancellations,
                    totalAsrDuration,
                    System.Diagnostics.Stopwatch.GetElapsedTime(processingStarted),
                    false,
                    "cancelled");
            }
            Array.Clear(audio);
        }
    }

    /// <summary>
    /// Analyzes one sample's profile results, adds them to the session accumulator with the
    /// per-profile entries, raises the sample event and logs only counts and durations rounded to
    /// 0.1 ms.
    /// </summary>
    private void RecordSampleDiagnostics(
        DictionaryCalibrationSampleKind phase,
        IReadOnlyList<CalibrationBoundaryTranscript> transcripts,
        IReadOnlyList<CalibrationBoundaryProfileDiagnostics> profiles,
        int attempted,
        int successes,
        int failures,
        int cancellations,
        TimeSpan totalAsrDuration,
        TimeSpan totalProcessingDuration,
        bool accepted,
        string result)
    {
        // "tight" matches the baseline chosen in ProcessSampleAsync, so the baseline figures refer
        // to the same profile.
        var diagnostics = CalibrationBoundaryDiagnostics.AnalyzeSample(
            _boundaryConfiguration.Profiles.Count,
            attempted,
            successes,
            failures,
            cancellations,
            transcripts,
            totalAsrDuration,
            totalProcessingDuration,
            "tight");
        _sessionDiagnostics.AddSample(diagnostics, profiles, accepted);
        BoundarySampleDiagnosticsCompleted?.Invoke(this, diagnostics);
        DebugLog.LogDiagnostic(
            "dictionary_calibration_boundary_sample_evaluated",
            "Voice calibration boundary evaluation completed without retaining audio or transcript content.",
            LogSeverity.Info,
            LogCategory.Engine,
            nameof(DictionaryCalibrationCoordinator),
            result,
            properties: new System.Collections.Generic.Dictionary<string, object?>
            {
                ["phase"] = phase.ToString().ToLowerInvariant(),
                ["configuredProfileCount"] = diagnostics.ConfiguredProfileCount,
                ["attemptedProfileCount"] = diagnostics.AttemptedProfileCount,
                ["successfulProfileCount"] = diagnostics.SuccessfulProfileCount,
                ["failedProfileCount"] = diagnostics.FailedProfileCount,
                ["cancelledProfileCount"] = diagnostics.CancelledProfileCount,
                ["nonBlankTranscriptCount"] = diagnostics.NonBlankTranscriptCount,
                ["distinctTranscriptCount"] = diagnostics.DistinctTranscriptCount,
                ["baselineProducedTranscript"] = diagnostics.BaselineProducedTranscript,
                ["additionalDistinctTranscriptCount"] = diagnostics.AdditionalDistinctTranscriptCount,
                ["discoveryLiftFactor"] = diagnostics.DiscoveryLiftFactor,
                ["asrDurationMs"] = Math.Round(diagnostics.TotalAsrDuration.TotalMilliseconds, 1),
                ["processingDurationMs"] = Math.Round(diagnostics.TotalProcessingDuration.TotalMilliseconds, 1)
            });
    }

    /// <summary>
    /// Reports the current prompt as rejected without advancing _currentPrompt or
    /// _completedSamples, so the same prompt is asked again after the cooldown. Detector rejections
    /// reach it from the frame handler, and empty or failed transcriptions reach it from
    /// ProcessSampleAsync.
    /// </summary>
    private async Task RejectAndResumeAsync(
        CalibrationSampleRejectionReason reason,
        TimeSpan duration,
        int version)
    {
        CalibrationCapturePrompt prompt;
        lock (_sync)
        {
            // A stale version publishes nothing and skips the cooldown.
            if (!IsCurrent(version)) return;
            prompt = _prompts[_currentPrompt];
        }
        SampleCompleted?.Invoke(this, new CalibrationAudioSample(
            prompt.SampleIndex,
            prompt.Phase,
            prompt.ExpectedText,
            duration,
            CalibrationCaptureState.SampleRejected,
            reason));
        PublishState(
            CalibrationCaptureState.SampleRejected,
            rejectionReason: reason,
            message: RejectionMessage(reason));
        await CooldownAndListenAsync(version).ConfigureAwait(false);
    }

    /// <summary>
    /// Frames keep being dropped during the delay because _processing stays set; clearing it after
    /// the new detector starts reopens frame intake.
    /// </summary>
    private async Task CooldownAndListenAsync(int version)
    {
        try
        {
            // Uses the session token, so a cancel ends the delay early with
            // OperationCanceledException.
            await Task.Delay(_captureConfiguration.InterSampleCooldown, _cancellation!.Token)
                .ConfigureAwait(false);
            lock (_sync)
            {
                // A session that has ended gets no new detector.
                if (!IsCurrent(version)) return;
                _detector = new CalibrationEndpointDetector(_captureConfiguration);
                _detector.StartListening();
                _processing = false;
            }
            PublishState(CalibrationCaptureState.ListeningForSpeech, message: "Waiting for speech…");
        }
        catch (OperationCanceledException)
        {
            // The calibration was cancelled during the inter-sample cooldown.
            CancelIfCurrent(version);
        }
    }

    /// <summary>
    /// The version is not bumped here; clearing IsRecording is enough to make IsCurrent false.
    /// Session diagnostics are snapshotted before the release and published before the
    /// CalibrationComplete state.
    /// </summary>
    private void CompleteCalibration(int version)
    {
        CalibrationBoundarySessionDiagnostics sessionDiagnostics;
        lock (_sync)
        {
            if (!IsCurrent(version)) return;
            sessionDiagnostics = _sessionDiagnostics.Snapshot();
            IsRecording = false;
            try { _capture?.Stop(); } catch { }
            ReleaseResources(resetEngine: true);
        }
        PublishSessionDiagnostics(sessionDiagnostics);
        PublishState(
            CalibrationCaptureState.CalibrationComplete,
            message: "All calibration samples were captured.");
    }

    private void PublishSessionDiagnostics(CalibrationBoundarySessionDiagnostics diagnostics)
    {
        BoundarySessionDiagnosticsCompleted?.Invoke(this, diagnostics);
        // Materialized into an array so the logged per-profile values are fixed at this point.
        var profileSummary = diagnostics.Profiles.Select(profile =>
                new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["profileId"] = profile.ProfileId,
                    ["attemptedCount"] = profile.AttemptedCount,
                    ["successfulCount"] = profile.SuccessfulCount,
                    ["failedCount"] = profile.FailedCount,
                    ["cancelledCount"] = profile.CancelledCount,
                    ["nonBlankTranscriptCount"] = profile.NonBlankTranscriptCount,
                    ["asrDurationMs"] = Math.Round(profile.TotalAsrDuration.TotalMilliseconds, 1)
                })
            .ToArray();
        DebugLog.LogDiagnostic(
            "dictionary_calibration_boundary_session_evaluated",
            "Voice calibration effectiveness and processing-cost summary completed without retaining audio or transcript content.",
            LogSeverity.Info,
            LogCategory.Engine,
            nameof(DictionaryCalibrationCoordinator),
            "completed",
            properties: new System.Collections.Generic.Dictionary<string, object?>
            {
                ["humanSamplesProcessed"] = diagnostics.HumanSamplesProcessed,
                ["acceptedHumanSamples"] = diagnostics.AcceptedHumanSamples,
                ["profileAttemptCount"] = diagnostics.ProfileAttemptCount,
                ["profileSuccessCount"] = diagnostics.ProfileSuccessCount,
                ["profileFailureCount"] = diagnostics.ProfileFailureCount,
                ["profileCancellationCount"] = diagnostics.ProfileCancellationCount,
                ["nonBlankTranscriptCount"] = diagnostics.NonBlankTranscriptCount,
                ["distinctTranscriptCount"] = diagnostics.DistinctTranscriptCount,
                ["samplesWithAdditionalDiscovery"] = diagnostics.SamplesWithAdditionalDiscovery,
                ["additionalDistinctTranscriptCount"] = diagnostics.AdditionalDistinctTranscriptCount,
                ["totalAsrDurationMs"] = Math.Round(diagnostics.TotalAsrDuration.TotalMilliseconds, 1),
                ["averageAsrDurationMs"] = Math.Round(diagnostics.AverageAsrDurationMilliseconds, 1),
                ["totalProcessingDurationMs"] = Math.Round(diagnostics.TotalProcessingDuration.TotalMilliseconds, 1),
                ["averageProcessingDurationMs"] = Math.Round(diagnostics.AverageProcessingDurationMilliseconds, 1),
                ["profiles"] = profileSummary
            });
    }

    /// <summary>
    /// Any capture error while recording ends the session: the version is invalidated, pending work
    /// is cancelled and resources are released. The current prompt is then reported as rejected
    /// with MicrophoneFailure, followed by the Error state and ErrorOccurred carrying the capture's
    /// message.
    /// </summary>
    private void Capture_OnError(object? sender, AudioCaptureErrorEventArgs args)
    {
        CalibrationCapturePrompt? prompt = null;
        lock (_sync)
        {
            if (!IsRecording) return;
            // Null once every prompt has been accepted, in which case no rejected sample is
            // reported.
            prompt = _currentPrompt < _prompts.Count ? _prompts[_currentPrompt] : null;
            _operationVersion++;
            _cancellation?.Cancel();
            try { _lease?.Engine.CancelSession(); } catch { }
            IsRecording = false;
            ReleaseResources(resetEngine: true);
        }
        if (prompt != null)
            SampleCompleted?.Invoke(this, new CalibrationAudioSample(
                prompt.SampleIndex,
                prompt.Phase,
                prompt.ExpectedText,
                TimeSpan.Zero,
                CalibrationCaptureState.SampleRejected,
                CalibrationSampleRejectionReason.MicrophoneFailure));
        PublishState(
            CalibrationCaptureState.Error,
            rejectionReason: CalibrationSampleRejectionReason.MicrophoneFailure,
            message: args.Message);
        ErrorOccurred?.Invoke(this, args.Message);
    }

    /// <summary>
    /// Both parts are needed: CompleteCalibration leaves the version unchanged, so the version
    /// alone would still match after completion, and IsRecording alone would accept work from an
    /// earlier session after a restart.
    /// </summary>
    private bool IsCurrent(int version) => IsRecording && version == _operationVersion;

    /// <summary>
    /// The check and the cancel are separate lock sections; if the session ends in between,
    /// CancelCalibration finds nothing active and returns without publishing.
    /// </summary>
    private void CancelIfCurrent(int version)
    {
        lock (_sync)
        {
            if (!IsCurrent(version)) return;
        }
        CancelCalibration();
    }

    /// <summary>
    /// Builds the status snapshot under the lock and raises the event outside it.
    /// </summary>
    private void PublishState(
        CalibrationCaptureState state,
        float inputLevel = 0f,
        CalibrationSampleRejectionReason rejectionReason = CalibrationSampleRejectionReason.None,
        string? message = null)
    {
        CalibrationCaptureStatus status;
        lock (_sync)
        {
            var phase = _currentPrompt < _prompts.Count
                ? _prompts[_currentPrompt].Phase
                : (DictionaryCalibrationSampleKind?)null;
            // Example: with three prompts all accepted, _currentPrompt is 3, so the phase is null
            // and the sample index is 3, the prompt count.
            var sampleIndex = _currentPrompt < _prompts.Count
                ? _prompts[_currentPrompt].SampleIndex
                : _prompts.Count;
            status = new CalibrationCaptureStatus(
                state,
                sampleIndex,
                _completedSamples,
                _prompts.Count,
                phase,
                inputLevel,
                rejectionReason,
                message);
        }
        StateChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Any reason not listed, including None, gets the generic message.
    /// </summary>
    private static string RejectionMessage(CalibrationSampleRejectionReason reason) => reason switch
    {
        CalibrationSampleRejectionReason.NoSpeechDetected =>
            "No speech was detected. Continue speaking or retry this prompt.",
        CalibrationSampleRejectionReason.SpeechTooShort =>
            "That sample was too short. Please say the prompt again.",
        CalibrationSampleRejectionReason.MaximumDurationExceeded =>
            "The sample was too long. Please say the prompt again.",
        CalibrationSampleRejectionReason.EmptyTranscript =>
            "No usable transcript was produced. Please try again.",
        CalibrationSampleRejectionReason.AsrFailure =>
            "Local transcription failed. Please try this prompt again.",
        _ => "The sample could not be used. Please try again."
    };

    /// <summary>
    /// Called only inside the lock in this class. Handlers are detached before disposal so no late
    /// frame or error reaches the coordinator, and the engine is reset before the lease is
    /// disposed. IsRecording and the active model fields are not changed here.
    /// </summary>
    private void ReleaseResources(bool resetEngine)
    {
        if (_capture != null)
        {
            _capture.OnPcmFrame -= Capture_OnPcmFrame;
            _capture.OnError -= Capture_OnError;
            _capture.Dispose();
            _capture = null;
        }
        if (resetEngine && _lease != null)
        {
            // A reset failure is swallowed so the lease is still released.
            try { _lease.Engine.Reset(); } catch { }
        }
        _cancellation?.Dispose();
        _cancellation = null;
        _lease?.Dispose();
        _lease = null;
        _detector = null;
        _processing = false;
    }

    /// <summary>
    /// Cancels an active session; when idle, it does nothing.
    /// </summary>
    public void Dispose() => CancelCalibration();
}
