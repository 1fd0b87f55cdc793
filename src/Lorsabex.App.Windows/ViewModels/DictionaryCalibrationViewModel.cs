/*
 * Runs a voice-calibration wizard in four steps (setup, capture, review, complete). The wizard
 * records six samples of a phrase: three of the phrase said alone and three of it inside
 * sentences. It then turns the transcripts into candidate spoken variants and saves the chosen
 * ones to a personal dictionary rule. BeginCaptureSequence checks the input and fills in the
 * sentence prompts, and StartRecordingAsync hands the coordinator a prompt for each sample not yet
 * recorded. Coordinator events are moved onto the UI dispatcher to update samples and state. After
 * calibration completes, BuildReview fills Candidates and SaveAsync writes the rule. The engine,
 * model and language in use at the first start are kept and must still match at later starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Subscribes to four coordinator events in its constructor, so Dispose must be called to detach
/// them and cancel any calibration still running.
/// </summary>
internal sealed class DictionaryCalibrationViewModel : ViewModelBase, IDisposable
{
    private readonly PersonalDictionaryRepository _repository;
    private readonly IDictionaryCalibrationCoordinator _coordinator;
    /// <summary>
    /// When set, saving appends variants to this rule instead of creating a new one, and its Id and
    /// LanguageCode steer conflict detection.
    /// </summary>
    private readonly PersonalDictionaryRule? _existingRule;
    private DictionaryCalibrationStep _step;
    private string _intendedPhrase;
    private string _practiceSentence;
    private string _statusMessage = "Confirm the phrase and practice sentence before recording.";
    private int _currentSampleIndex;
    private bool _isRecording;
    private bool _isBusy;
    /// <summary>
    /// Set after the first successful BeginCalibrationAsync and cleared if a start fails; it only
    /// switches PrimaryActionText.
    /// </summary>
    private bool _hasStartedSequence;
    private float _audioLevel;
    private CalibrationCaptureState _recordingState;
    private readonly DispatcherTimer _recordingTimer;
    /// <summary>
    /// Set only on a fresh start, not when resuming from Paused.
    /// </summary>
    private DateTimeOffset _recordingStartedAt;
    /// <summary>
    /// Engine, model and language recorded at the first successful start; they scope the saved
    /// variants and the rule language, and later starts are rejected if they differ.
    /// </summary>
    private string? _calibrationEngineId;
    private string? _calibrationModelId;
    private string? _calibrationLanguage;

    public ObservableCollection<DictionaryCalibrationSampleViewModel> Samples { get; }
    public ObservableCollection<DictionaryCalibrationCandidateViewModel> Candidates { get; } = new();

    public DictionaryCalibrationViewModel(
        PersonalDictionaryRepository repository,
        IDictionaryCalibrationCoordinator coordinator,
        PersonalDictionaryRule? existingRule = null)
    {
        _repository = repository;
        _coordinator = coordinator;
        _existingRule = existingRule;
        _intendedPhrase = existingRule?.ReplacementTemplate ?? string.Empty;
        _practiceSentence = string.IsNullOrWhiteSpace(_intendedPhrase) ? string.Empty : "I use " + _intendedPhrase + " every day.";
        // Indexes 0–2 are isolated-phrase samples and 3–5 are sentence samples, numbered 1–6;
        // several properties and BeginCaptureSequence hard-code 3 as this split.
        Samples = new(Enumerable.Range(0, 6).Select(index => new DictionaryCalibrationSampleViewModel(index < 3 ? DictionaryCalibrationSampleKind.Isolated : DictionaryCalibrationSampleKind.Context, index + 1)));
        _coordinator.AudioLevelChanged += Coordinator_OnAudioLevelChanged;
        _coordinator.ErrorOccurred += Coordinator_OnErrorOccurred;
        _coordinator.StateChanged += Coordinator_OnStateChanged;
        _coordinator.SampleCompleted += Coordinator_OnSampleCompleted;
        // The timer only refreshes RecordingTimeText four times a second; it holds no capture
        // logic.
        _recordingTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        _recordingTimer.Tick += (_, _) => OnPropertyChanged(nameof(RecordingTimeText));
    }
    /// <summary>
    /// A step change re-raises the four step flags and every progress-derived property, because
    /// those are computed rather than stored.
    /// </summary>
    public DictionaryCalibrationStep Step { get => _step; private set { if (SetProperty(ref _step, value)) RaiseStepProperties(); } }
    public string IntendedPhrase { get => _intendedPhrase; set => SetProperty(ref _intendedPhrase, value); }
    public string PracticeSentence { get => _practiceSentence; set => SetProperty(ref _practiceSentence, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    /// <summary>
    /// These setters raise RaiseProgressProperties on change, since the computed texts and Can*
    /// flags read these values.
    /// </summary>
    public int CurrentSampleIndex { get => _currentSampleIndex; private set { if (SetProperty(ref _currentSampleIndex, value)) RaiseProgressProperties(); } }
    public bool IsRecording { get => _isRecording; private set { if (SetProperty(ref _isRecording, value)) RaiseProgressProperties(); } }
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) RaiseProgressProperties(); } }
    public float AudioLevel { get => _audioLevel; private set => SetProperty(ref _audioLevel, value); }
    public CalibrationCaptureState RecordingState { get => _recordingState; private set { if (SetProperty(ref _recordingState, value)) RaiseProgressProperties(); } }
    public bool IsSetupStep => Step == DictionaryCalibrationStep.Setup;
    public bool IsCaptureStep => Step == DictionaryCalibrationStep.Capture;
    public bool IsReviewStep => Step == DictionaryCalibrationStep.Review;
    public bool IsCompleteStep => Step == DictionaryCalibrationStep.Complete;
    public int RequiredSamples => Samples.Count;
    /// <summary>
    /// A sample counts as done only when its transcript is non-blank; RetrySample blanks it again.
    /// </summary>
    public int CompletedSamples => Samples.Count(sample => !string.IsNullOrWhiteSpace(sample.Transcript));
    /// <summary>
    /// With 2 samples done and CurrentSampleIndex 2, this shows "Sample 3 of 6"; Math.Min stops an
    /// index of 6 from showing "Sample 7 of 6".
    /// </summary>
    public string ProgressText => CompletedSamples < RequiredSamples
        ? $"Sample {Math.Min(CurrentSampleIndex + 1, RequiredSamples)} of {RequiredSamples}"
        : $"{RequiredSamples} of {RequiredSamples} samples captured";

    public string PhaseText => CurrentSampleIndex < 3
        ? $"Phrase samples · {Samples.Take(3).Count(sample => !string.IsNullOrWhiteSpace(sample.Transcript))}/3"
        : $"Sentence samples · {Samples.Skip(3).Count(sample => !string.IsNullOrWhiteSpace(sample.Transcript))}/3";

    /// <summary>
    /// For sentence samples the prompt is that sample's ExpectedText, falling back to
    /// PracticeSentence when there is no sample at the index or no expected text yet.
    /// </summary>
    public string CaptureInstruction => CurrentSampleIndex < 3
        ? $"Say “{IntendedPhrase}” by itself."
        : "Read: “" + (Samples.ElementAtOrDefault(CurrentSampleIndex)?.ExpectedText ?? PracticeSentence) + "”";

    /// <summary>
    /// Starting is allowed from Idle, from Paused (which resumes) and from Error (which retries),
    /// and only while some sample index remains.
    /// </summary>
    public bool CanStartRecording => IsCaptureStep && !IsBusy && CurrentSampleIndex < Samples.Count && RecordingState is CalibrationCaptureState.Idle or CalibrationCaptureState.Paused or CalibrationCaptureState.Error;
    public bool CanPause => IsCaptureStep && IsRecording && RecordingState is CalibrationCaptureState.ListeningForSpeech or CalibrationCaptureState.SpeechActive or CalibrationCaptureState.PossibleEndOfSpeech;
    public string PrimaryActionText => _hasStartedSequence ? "Continue calibration" : "Start recording";
    /// <summary>
    /// Shows elapsed time since _recordingStartedAt as minutes and seconds; the colon is escaped
    /// because it is literal inside the format string.
    /// </summary>
    public string RecordingTimeText => IsRecording
        ? $"Listening {DateTimeOffset.UtcNow - _recordingStartedAt:mm\\:ss}"
        : StateLabel;

    public string StateLabel => RecordingState switch
    {
        CalibrationCaptureState.Idle => "Ready to learn how you say “" + IntendedPhrase + "”",
        CalibrationCaptureState.ListeningForSpeech => "Listening…",
        CalibrationCaptureState.SpeechActive => "Speech detected",
        CalibrationCaptureState.PossibleEndOfSpeech or CalibrationCaptureState.SampleFinalizing => "Finishing sample…",
        CalibrationCaptureState.Transcribing => "Processing sample…",
        CalibrationCaptureState.SampleAccepted => "Sample captured",
        CalibrationCaptureState.SampleRejected => "Sample needs another try",
        CalibrationCaptureState.Paused => "Calibration paused",
        CalibrationCaptureState.CalibrationComplete => "Voice calibration complete",
        CalibrationCaptureState.Error => "Calibration error",
        _ => "Ready"
    };

    public bool CanSave => IsReviewStep && Candidates.Any(candidate => candidate.IsSelected && !candidate.HasConflict);

    public string ActiveConfigurationText
    {
        get
        {
            // Prefers the display name, then the id, then a generic label.
            var model = _coordinator.ActiveModelName ?? _coordinator.ActiveModelId ?? "Active local model";
            // A null active language is shown as "auto".
            return $"Using {model} · {WhisperLanguageCatalog.GetDisplayName(_coordinator.ActiveLanguage ?? "auto")} language";
        }
    }

    public string ModelScopeText
    {
        get
        {
            return !string.IsNullOrWhiteSpace(_coordinator.ActiveModelId)
                ? "Model scope: " + _coordinator.ActiveModelId + " · Language: " + WhisperLanguageCatalog.GetDisplayName(_coordinator.ActiveLanguage ?? "auto")
                : "Voice-learned variants will be limited to the active local model.";
        }
    }

    /// <summary>
    /// Must run before recording because it is what fills ExpectedText for the sentence samples;
    /// validation failures are thrown as InvalidOperationException for the caller to show.
    /// </summary>
    public void BeginCaptureSequence()
    {
        IntendedPhrase = IntendedPhrase.Trim();
        PracticeSentence = PracticeSentence.Trim();
        if (string.IsNullOrWhiteSpace(IntendedPhrase))
            throw new InvalidOperationException("Enter the phrase Lorsabex should type.");
        if (!PersonalDictionaryCalibrationAnalyzer.IsValidPracticeSentence(PracticeSentence, IntendedPhrase))
            throw new InvalidOperationException("The practice sentence must contain the intended phrase exactly once, with words before and after it.");
        var contextSentences = BuildContextSentences();
        // Sample indexes 3, 4 and 5 take context sentences 0, 1 and 2.
        for (var index = 3; index < Samples.Count; index++)
            Samples[index].ExpectedText = contextSentences[index - 3];
        Step = DictionaryCalibrationStep.Capture;
        RecordingState = CalibrationCaptureState.Idle;
        StatusMessage = "Ready to learn how you say “" + IntendedPhrase + "”.";
    }

    public async System.Threading.Tasks.Task StartRecordingAsync()
    {
        if (!CanStartRecording)
            return;
        // Resuming only tells the coordinator to continue; no prompts are rebuilt and the
        // configuration check is skipped.
        if (RecordingState == CalibrationCaptureState.Paused)
        {
            _coordinator.Resume();
            IsRecording = true;
            return;
        }
        IsBusy = true;
        try
        {
            // Only samples with a blank transcript are prompted, and each prompt keeps its
            // original index so completions land in the right slot; isolated prompts use the
            // phrase, sentence prompts their ExpectedText.
            var prompts = Samples
                .Select((sample, index) => new { sample, index })
                .Where(item => string.IsNullOrWhiteSpace(item.sample.Transcript))
                .Select(item => new CalibrationCapturePrompt(item.index, item.sample.Kind, item.sample.Kind == DictionaryCalibrationSampleKind.Isolated ? IntendedPhrase : item.sample.ExpectedText))
                .ToArray();
            await _coordinator.BeginCalibrationAsync(prompts);
            _hasStartedSequence = true;
            // Runs after the coordinator has started, so a configuration mismatch thrown here is
            // handled by the catch below like a start failure.
            CaptureActiveConfiguration();
            _recordingStartedAt = DateTimeOffset.UtcNow;
            IsRecording = true;
            _recordingTimer.Start();
            StatusMessage = "Waiting for speech — each sample is evaluated locally under several temporary audio boundaries.";
        }
        catch
        {
            _hasStartedSequence = false;
            IsRecording = false;
            RecordingState = CalibrationCaptureState.Error;
            StatusMessage = "The microphone could not start. Check that it is connected and available, then choose Start recording to try again.";
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag is always cleared and the
            // buttons re-evaluated.
            IsBusy = false;
            RaiseProgressProperties();
        }
    }

    private void CaptureActiveConfiguration()
    {
        // The first call takes the snapshot; later calls compare the three values
        // case-insensitively and throw on any difference.
        if (_calibrationEngineId is null)
        {
            _calibrationEngineId = _coordinator.ActiveEngineId;
            _calibrationModelId = _coordinator.ActiveModelId;
            _calibrationLanguage = _coordinator.ActiveLanguage;
            OnPropertyChanged(nameof(ActiveConfigurationText));
            OnPropertyChanged(nameof(ModelScopeText));
        }
        else if (!string.Equals(_calibrationEngineId, _coordinator.ActiveEngineId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_calibrationModelId, _coordinator.ActiveModelId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_calibrationLanguage, _coordinator.ActiveLanguage, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The active speech model or language changed. Close this wizard and start calibration again.");
        }
    }
    /// <summary>
    /// Ignored for an out-of-range index or while recording or busy. It wipes everything captured
    /// for that sample and returns to Capture in Idle, even from Review, so the next
    /// StartRecordingAsync prompts it again.
    /// </summary>
    public void RetrySample(int index)
    {
        if (index < 0 || index >= Samples.Count || IsRecording || IsBusy)
            return;
        Samples[index].Transcript = string.Empty;
        Samples[index].BoundaryTranscripts = Array.Empty<CalibrationBoundaryTranscript>();
        Samples[index].SelectedPhrase = string.Empty;
        Samples[index].Status = "Not recorded";
        CurrentSampleIndex = index;
        Step = DictionaryCalibrationStep.Capture;
        RecordingState = CalibrationCaptureState.Idle;
    }

    /// <summary>
    /// Rebuilds without keeping prior choices, so each candidate's default selection applies again.
    /// </summary>
    public void Reanalyze()
    {
        BuildReview(preserveSelection: false);
        StatusMessage = "Review updated. Repeated variants are selected automatically.";
    }

    public async System.Threading.Tasks.Task SaveAsync()
    {
        // Rebuilds first so candidates reflect the current samples and repository, while keeping
        // the user's ticks keyed by runtime match key.
        BuildReview(preserveSelection: true);
        // Covered candidates already map to this rule, so only new, selected, non-conflicting
        // forms become variants.
        var selected = Candidates.Where(candidate => candidate.IsSelected && !candidate.HasConflict && !candidate.IsCovered).ToArray();
        if (selected.Length == 0)
            throw new InvalidOperationException("Select at least one new, non-conflicting variant.");
        var now = DateTimeOffset.UtcNow;
        // Each variant gets a fresh Guid, its independent capture count, the engine and model ids
        // from the snapshot, and the same timestamp for both time fields.
        var newVariants = selected.Select(candidate => new PersonalDictionaryVariant(
            Guid.NewGuid(),
            candidate.SpokenForm,
            PersonalDictionaryVariantOrigin.VoiceCalibration,
            candidate.IndependentCaptureCount,
            _calibrationEngineId,
            _calibrationModelId,
            now,
            now)).ToArray();
        // A new rule takes the phrase and language scope; an existing rule is copied with its
        // variants extended and its other fields unchanged.
        var rule = _existingRule is null
            ? new PersonalDictionaryRule(Guid.NewGuid(), IntendedPhrase, GetRuleLanguageScope(), true, newVariants, now, now)
            : _existingRule with { Variants = _existingRule.Variants.Concat(newVariants).ToArray() };
        await _repository.SaveRuleAsync(rule);
        Step = DictionaryCalibrationStep.Complete;
        StatusMessage = $"Saved {newVariants.Length:N0} model-specific spoken variants. All original and augmented audio was discarded.";
    }

    /// <summary>
    /// Both calls only signal the coordinator; the resulting state arrives back through
    /// StateChanged.
    /// </summary>
    public void CancelRecording()
        => _coordinator.CancelCalibration();

    public void PauseSequence()
        => _coordinator.Pause();
    private void BuildReview(bool preserveSelection = false)
    {
        // Maps each current candidate's match key to its tick so a rebuild can restore it.
        var previouslySelected = preserveSelection
            ? Candidates.ToDictionary(candidate => PersonalDictionaryValidator.CreateRuntimeMatchKey(candidate.SpokenForm), candidate => candidate.IsSelected, StringComparer.Ordinal)
            : new Dictionary<string, bool>(StringComparer.Ordinal);
        var analysis = PersonalDictionaryCalibrationAnalyzer.Analyze(IntendedPhrase, PracticeSentence, Samples
            .Select((sample, index) => new DictionaryCalibrationSample(sample.Kind, sample.Transcript, sample.SelectedPhrase, sample.BoundaryTranscripts, index, sample.ExpectedText))
            .ToArray());
        // Flags samples the analyzer could not resolve; this loop only sets the flag and never
        // clears it.
        foreach (var index in analysis.AmbiguousSampleIndexes)
            Samples[index].NeedsPhraseSelection = true;
        Candidates.Clear();
        foreach (var candidate in analysis.Candidates)
        {
            var normalized = PersonalDictionaryValidator.CreateRuntimeMatchKey(candidate.SpokenForm);
            // Conflicts are checked in the existing rule's language, or in the scope a new rule
            // would get.
            var targetLanguage = _existingRule is null ? GetRuleLanguageScope() : _existingRule.LanguageCode;
            // A conflict is any repository entry whose spoken form gives the same match key in the
            // same language.
            var conflict = _repository.GetSnapshot().FirstOrDefault(entry => string.Equals(PersonalDictionaryValidator.CreateRuntimeMatchKey(entry.SpokenForm), normalized, StringComparison.Ordinal)
                && string.Equals(entry.LanguageCode, targetLanguage, StringComparison.OrdinalIgnoreCase));
            var alreadyMapsToTarget = conflict is not null && conflict.RuleId == _existingRule?.Id;
            var editingConflict = conflict is not null && !alreadyMapsToTarget;
            // An entry already mapping to this rule is always selected. Otherwise a previous tick
            // wins, and failing that the analyzer default applies unless the entry maps elsewhere.
            // So a default-selected form that another rule owns starts unticked.
            var shouldSelect = alreadyMapsToTarget
                || (previouslySelected.TryGetValue(normalized, out var wasSelected) ? wasSelected : candidate.IsSelectedByDefault && !editingConflict);
            Candidates.Add(new(candidate, shouldSelect, alreadyMapsToTarget, editingConflict));
        }
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(ModelScopeText));
    }

    /// <summary>
    /// A blank or "auto" language gives a rule with no language scope; anything else is normalized
    /// first.
    /// </summary>
    private string? GetRuleLanguageScope()
        => !string.IsNullOrWhiteSpace(_calibrationLanguage) && !string.Equals(_calibrationLanguage, "auto", StringComparison.OrdinalIgnoreCase)
            ? TranscriptionLanguagePreference.Normalize(_calibrationLanguage)
            : null;

    /// <summary>
    /// Builds three sentences around the phrase; any that fails validation is replaced by
    /// PracticeSentence, so all three sentence samples may read the same text.
    /// </summary>
    private IReadOnlyList<string> BuildContextSentences()
        => new[]
        {
            PracticeSentence,
            "Please enter " + IntendedPhrase + " into the current document.",
            "During dictation, " + IntendedPhrase + " should appear correctly."
        }
        .Select(sentence => PersonalDictionaryCalibrationAnalyzer.IsValidPracticeSentence(sentence, IntendedPhrase) ? sentence : PracticeSentence)
        .ToArray();
    /// <summary>
    /// Coordinator events may arrive off the UI thread, so each handler marshals through the
    /// dispatcher; with no current Application the update is dropped.
    /// </summary>
    private void Coordinator_OnAudioLevelChanged(object? sender, float level)
        => Application.Current?.Dispatcher.Invoke(() => AudioLevel = level);

    /// <summary>
    /// Stops the timer and the recording flag but leaves RecordingState as it was, so the user can
    /// retry.
    /// </summary>
    private void Coordinator_OnErrorOccurred(object? sender, string message)
        => Application.Current?.Dispatcher.Invoke(() =>
        {
            _recordingTimer.Stop();
            IsRecording = false;
            StatusMessage = "Recording stopped: " + message + " Retry this sample.";
        });

    /// <summary>
    /// An async void event handler, so exceptions inside it are not returned to the coordinator.
    /// </summary>
    private async void Coordinator_OnStateChanged(object? sender, CalibrationCaptureStatus args)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        await dispatcher.InvokeAsync(() =>
        {
            RecordingState = args.State;
            if (!string.IsNullOrWhiteSpace(args.Message))
                StatusMessage = args.Message;
            // Clamped to Samples.Count, which CanStartRecording treats as no sample left.
            CurrentSampleIndex = Math.Min(args.CurrentSampleIndex, Samples.Count);
            // IsRecording is true only in the three listening states; Paused, Transcribing and the
            // rest clear it.
            IsRecording = args.State is CalibrationCaptureState.ListeningForSpeech or CalibrationCaptureState.SpeechActive or CalibrationCaptureState.PossibleEndOfSpeech;
            if (args.State == CalibrationCaptureState.CalibrationComplete)
            {
                _recordingTimer.Stop();
                AudioLevel = 0;
            }
            OnPropertyChanged(nameof(RecordingTimeText));
        });
        if (args.State == CalibrationCaptureState.CalibrationComplete)
        {
            // Waits 700 ms so the completion label is visible before the wizard moves to review.
            await System.Threading.Tasks.Task.Delay(700);
            await dispatcher.InvokeAsync(() =>
            {
                // Skips the move to review if the state or step changed during the delay, for
                // example after a retry.
                if (RecordingState != CalibrationCaptureState.CalibrationComplete || Step != DictionaryCalibrationStep.Capture)
                    return;
                BuildReview();
                Step = DictionaryCalibrationStep.Review;
                StatusMessage = "Review unique exact variants. Boundary tests support discovery but only independent recordings determine confidence.";
            });
        }
    }

    /// <summary>
    /// A rejected sample keeps any earlier transcript; only its status text changes.
    /// </summary>
    private void Coordinator_OnSampleCompleted(object? sender, CalibrationAudioSample sample)
        => Application.Current?.Dispatcher.Invoke(() =>
        {
            // Completions for indexes outside the six samples are ignored.
            if (sample.SampleIndex < 0 || sample.SampleIndex >= Samples.Count)
                return;
            var item = Samples[sample.SampleIndex];
            if (sample.CaptureStatus == CalibrationCaptureState.SampleAccepted)
            {
                item.Transcript = sample.Transcript ?? string.Empty;
                item.BoundaryTranscripts = sample.BoundaryTranscripts ?? Array.Empty<CalibrationBoundaryTranscript>();
                item.Status = $"Captured: {item.Transcript} · {item.BoundaryTranscripts.Count} boundary tests";
            }
            else
            {
                item.Status = $"Not usable: {sample.RejectionReason} — listening again";
            }
            RaiseProgressProperties();
        });

    /// <summary>
    /// Step flags are computed from Step, so they are raised by hand here.
    /// </summary>
    private void RaiseStepProperties()
    {
        OnPropertyChanged(nameof(IsSetupStep));
        OnPropertyChanged(nameof(IsCaptureStep));
        OnPropertyChanged(nameof(IsReviewStep));
        OnPropertyChanged(nameof(IsCompleteStep));
        RaiseProgressProperties();
    }

    /// <summary>
    /// Every computed text and Can* flag reads step, index, state or sample transcripts, so all are
    /// raised together after any of these changes.
    /// </summary>
    private void RaiseProgressProperties()
    {
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(PhaseText));
        OnPropertyChanged(nameof(CaptureInstruction));
        OnPropertyChanged(nameof(CompletedSamples));
        OnPropertyChanged(nameof(RequiredSamples));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanStartRecording));
        OnPropertyChanged(nameof(CanSave));
    }

    /// <summary>
    /// Stops the timer, detaches all four handlers and cancels the coordinator's calibration.
    /// </summary>
    public void Dispose()
    {
        _recordingTimer.Stop();
        _coordinator.AudioLevelChanged -= Coordinator_OnAudioLevelChanged;
        _coordinator.ErrorOccurred -= Coordinator_OnErrorOccurred;
        _coordinator.StateChanged -= Coordinator_OnStateChanged;
        _coordinator.SampleCompleted -= Coordinator_OnSampleCompleted;
        _coordinator.CancelCalibration();
    }
}
