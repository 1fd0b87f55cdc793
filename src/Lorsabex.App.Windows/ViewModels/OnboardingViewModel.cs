/*
 * Drives a first-run setup wizard through Loading, Welcome, VoiceInput, ModelSetup, Practice and
 * Complete. It saves the current step and every completion or skip flag into AppSettings through
 * the host context's SaveSettings. The CurrentStep setter is the hub: it saves the step, refreshes
 * step-dependent bindings, starts the live microphone monitor on VoiceInput, resets practice state
 * on Practice and stops monitoring elsewhere. The microphone check and the transcription preview
 * each run as async work owned by a CancellationTokenSource field, and a run clears its running
 * flag only while that field still holds its own source. Model download, cancel and import are
 * forwarded to the host's commands, and host property changes are re-raised so bindings stay
 * current. ActivateAsync finishes the loading sequence, lists devices and moves a resumed session
 * to its most relevant incomplete step, so the device list stays empty until it runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Platform;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>Orchestrates first-run setup states; model side effects remain delegated to the existing model ViewModel.</summary>
public sealed class OnboardingViewModel : ViewModelBase, IViewActivationAware
{
    /// <summary>
    /// Source of settings, model state, the activation hotkey and the model commands; every
    /// persisted change in this class goes through its SaveSettings.
    /// </summary>
    private readonly IOnboardingHostContext _hostContext;
    /// <summary>
    /// The settings object the host returned at construction; writes to it reach storage only when
    /// SaveSettings is called afterwards.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly IOnboardingMicrophoneDeviceProvider _microphoneDeviceProvider;
    private readonly IMicrophoneTestService _microphoneTestService;
    private readonly IOnboardingTranscriptionPreviewService _transcriptionPreviewService;
    private readonly IWindowsSettingsLauncher _settingsLauncher;
    /// <summary>
    /// Backing field; assign through CurrentStep so the step is saved and its side effects run. The
    /// constructor writes it directly to avoid those effects.
    /// </summary>
    private OnboardingStep _currentStep;
    private OnboardingDeviceOption? _selectedMicrophone;
    /// <summary>
    /// These five completion flags start from saved settings and are written back to settings
    /// whenever they are set or reset.
    /// </summary>
    private bool _microphonePermissionChecked;
    private bool _textInsertionExplained;
    private bool _microphoneInputDetected;
    private bool _shortcutTestCompleted;
    private bool _transcriptionPreviewCompleted;
    /// <summary>
    /// Set when the loading sequence begins, so repeated activations don't play it twice.
    /// </summary>
    private bool _loadingTransitionStarted;
    private bool _microphoneTestRunning;
    private bool _microphoneInputCheckFailed;
    private bool _transcriptionPreviewRunning;
    /// <summary>
    /// Normalized 0–1 input meter shared by the microphone test and the transcription preview.
    /// </summary>
    private float _microphoneInputLevel;
    /// <summary>
    /// Last failure kind from the microphone test, null while none is known; it chooses between
    /// privacy and device recovery actions.
    /// </summary>
    private AudioCaptureErrorKind? _microphoneTestErrorKind;
    private OnboardingTranscriptionPreviewState _transcriptionPreviewState;
    /// <summary>
    /// Token source of the running microphone test; a new run cancels and replaces it, and the run
    /// that still owns it clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _microphoneTestCancellation;
    /// <summary>
    /// Token source of the running transcription preview, handled with the same ownership rule as
    /// the microphone test source.
    /// </summary>
    private CancellationTokenSource? _transcriptionPreviewCancellation;
    /// <summary>
    /// Failure kind of the last preview; it selects which preview recovery actions appear in the
    /// Failed state.
    /// </summary>
    private AudioCaptureErrorKind? _transcriptionPreviewErrorKind;
    /// <summary>
    /// Default texts shown until the matching step replaces them with live status.
    /// </summary>
    private string _loadingStatus = "Preparing your private AI workspace...";
    private string _permissionStatus = "Microphone access will be verified automatically.";
    private string _microphoneStatus = "Finding your preferred or default microphone...";
    private string _microphoneTestStatus = "Live input will start automatically.";
    private string _shortcutTestStatus = "Press the shortcut or use the practice button.";
    private string _transcriptionPreviewStatus = "Ready to create a local preview.";
    /// <summary>
    /// Sample before and after texts shown until a successful preview replaces them with real
    /// results.
    /// </summary>
    private string _transcriptionPreviewBeforeText = "Um, send the update after the meeting.";
    private string _transcriptionPreviewAfterText = "Send the update after the meeting.";

    /// <summary>
    /// Production constructor: wraps MainViewModel in a host context and creates the Windows device
    /// provider, microphone tester, preview service and settings launcher.
    /// </summary>
    public OnboardingViewModel(MainViewModel mainViewModel) : this(new MainViewModelOnboardingHostContext(mainViewModel), new WindowsOnboardingMicrophoneDeviceProvider(), new MicrophoneTestService(), new OnboardingTranscriptionPreviewService(), new WindowsSettingsLauncher()) {}

    /// <summary>
    /// Overload that takes a caller-supplied microphone tester and optional preview service and
    /// launcher, keeping the MainViewModel host and the Windows device provider.
    /// </summary>
    internal OnboardingViewModel(MainViewModel mainViewModel, IMicrophoneTestService microphoneTestService, IOnboardingTranscriptionPreviewService? transcriptionPreviewService = null, IWindowsSettingsLauncher? settingsLauncher = null) : this(new MainViewModelOnboardingHostContext(mainViewModel), new WindowsOnboardingMicrophoneDeviceProvider(), microphoneTestService, transcriptionPreviewService, settingsLauncher) {}

    /// <summary>
    /// Primary constructor. The host, device provider and microphone tester are required; the
    /// preview service and settings launcher fall back to default implementations when null.
    /// </summary>
    internal OnboardingViewModel(IOnboardingHostContext hostContext, IOnboardingMicrophoneDeviceProvider microphoneDeviceProvider, IMicrophoneTestService microphoneTestService, IOnboardingTranscriptionPreviewService? transcriptionPreviewService = null, IWindowsSettingsLauncher? settingsLauncher = null)
    {
        _hostContext = hostContext ?? throw new ArgumentNullException(nameof(hostContext));
        _settings = _hostContext.Settings;
        _microphoneDeviceProvider = microphoneDeviceProvider ?? throw new ArgumentNullException(nameof(microphoneDeviceProvider));
        _microphoneTestService = microphoneTestService ?? throw new ArgumentNullException(nameof(microphoneTestService));
        _transcriptionPreviewService = transcriptionPreviewService ?? new OnboardingTranscriptionPreviewService();
        _settingsLauncher = settingsLauncher ?? new WindowsSettingsLauncher();
        // Restores the saved step. For example, a saved "microphoneTest" parses to VoiceInput, and
        // the check below rewrites the setting to "voiceInput" and saves, so later loads see the
        // canonical name.
        _currentStep = ParseStep(_settings.OnboardingCurrentStep);
        var storedStep = ToStoredStep(_currentStep);
        if (!string.Equals(_settings.OnboardingCurrentStep, storedStep, StringComparison.Ordinal))
        {
            _settings.OnboardingCurrentStep = storedStep;
            _hostContext.SaveSettings();
        }
        // Flags are copied into the fields directly; no binding exists yet, so no change
        // notification is needed.
        _microphonePermissionChecked = _settings.OnboardingMicrophonePermissionChecked;
        _textInsertionExplained = _settings.OnboardingTextInsertionExplained;
        _microphoneInputDetected = _settings.OnboardingMicrophoneInputDetected;
        _shortcutTestCompleted = _settings.OnboardingShortcutTestCompleted;
        _transcriptionPreviewCompleted = _settings.OnboardingTranscriptionPreviewCompleted;

        // The five visible steps in display order, which sets the "Step n of 5" numbering. Loading
        // is not listed, so progress handles it separately.
        Steps = new[] { new OnboardingStepItem(OnboardingStep.Welcome, "Welcome"), new OnboardingStepItem(OnboardingStep.VoiceInput, "Voice input"), new OnboardingStepItem(OnboardingStep.ModelSetup, "Local model"), new OnboardingStepItem(OnboardingStep.Practice, "Try dictation"), new OnboardingStepItem(OnboardingStep.Complete, "Ready") };
        // CanExecute predicates are re-queried after CommandManager.InvalidateRequerySuggested,
        // which this class calls after each state change that affects them.
        ContinueCommand = new RelayCommand(Continue, CanContinue);
        BackCommand = new RelayCommand(Back, CanGoBack);
        RefreshMicrophonesCommand = new RelayCommand(RefreshMicrophones);
        SelectMicrophoneCommand = new RelayCommand<OnboardingDeviceOption>(SelectMicrophone);
        OpenMicrophonePrivacySettingsCommand = new RelayCommand(OpenMicrophonePrivacySettings);
        OpenSoundInputSettingsCommand = new RelayCommand(OpenSoundInputSettings);
        DownloadModelCommand = new RelayCommand(DownloadModel, CanDownloadModel);
        CancelModelDownloadCommand = new RelayCommand(CancelModelDownload, CanCancelModelDownload);
        ImportModelCommand = new RelayCommand(ImportModel, CanImportModel);
        RunShortcutTestCommand = new RelayCommand(RunShortcutTest);
        // Disabled while a preview runs, matching the early return in
        // RunTranscriptionPreviewAsync.
        RunTranscriptionPreviewCommand = new RelayCommand(RunTranscriptionPreview, () => !TranscriptionPreviewRunning);
        FinishCommand = new RelayCommand(Finish, () => CurrentStep == OnboardingStep.Complete);
        SkipStepCommand = new RelayCommand(SkipStep, CanSkipStep);
        SkipOnboardingCommand = new RelayCommand(SkipOnboarding);

        // Re-raises model, step and shortcut bindings when the host reports a change to model
        // status, status text, download progress, selected model or activation hotkey; other host
        // properties are ignored here.
        _hostContext.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "ModelStatus" or "Status" or "DownloadProgress" or "SelectedModel" or "ActivationHotkey")
            {
                RaiseModelPropertiesChanged();
                RaiseStepPropertiesChanged();
                OnPropertyChanged(nameof(ShortcutDisplayText));
                OnPropertyChanged(nameof(ShortcutParts));
                OnPropertyChanged(nameof(ShortcutPracticeInstruction));
                CommandManager.InvalidateRequerySuggested();
            }
        };
        // Initial refresh so each Steps entry reflects the restored step and flags.
        RaiseStepPropertiesChanged();
    }

    /// <summary>
    /// Raised by CompleteOnboarding after settings are saved, both when the user finishes and when
    /// onboarding is skipped.
    /// </summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Filled by RefreshMicrophones, which clears and rebuilds it on each refresh.
    /// </summary>
    public ObservableCollection<OnboardingDeviceOption> Microphones { get; } = [];
    public IReadOnlyList<OnboardingStepItem> Steps { get; }
    public ICommand ContinueCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand RefreshMicrophonesCommand { get; }
    public ICommand SelectMicrophoneCommand { get; }
    public ICommand OpenMicrophonePrivacySettingsCommand { get; }
    public ICommand OpenSoundInputSettingsCommand { get; }
    public ICommand DownloadModelCommand { get; }
    public ICommand CancelModelDownloadCommand { get; }
    public ICommand ImportModelCommand { get; }
    public ICommand RunShortcutTestCommand { get; }
    public ICommand RunTranscriptionPreviewCommand { get; }
    public ICommand FinishCommand { get; }
    public ICommand SkipStepCommand { get; }
    public ICommand SkipOnboardingCommand { get; }
    public OnboardingStep CurrentStep
    {
        get => _currentStep;
        private set
        {
            // Only a real change saves and runs side effects; assigning the same step does
            // nothing, so callers that need the practice reset on an unchanged step call
            // PreparePracticeStep themselves.
            if (SetProperty(ref _currentStep, value))
            {
                _settings.OnboardingCurrentStep = ToStoredStep(value);
                _hostContext.SaveSettings();
                RaiseStepPropertiesChanged();
                // Entering VoiceInput starts live monitoring, entering Practice stops it inside
                // PreparePracticeStep, and every other step stops it directly.
                if (value == OnboardingStep.VoiceInput)
                {
                    StartMicrophoneTestIfReady();
                }
                else if (value == OnboardingStep.Practice)
                {
                    PreparePracticeStep();
                }
                else
                {
                    StopMicrophoneMonitor();
                }
            }
        }
    }
    public OnboardingDeviceOption? SelectedMicrophone
    {
        get => _selectedMicrophone;
        private set
        {
            if (SetProperty(ref _selectedMicrophone, value))
            {
                // Writes the choice into settings through MicrophonePreference; a null selection
                // passes a null id and name.
                MicrophonePreference.ApplySelection(_settings, value?.Id, value?.Name);
                _hostContext.SaveSettings();
                OnPropertyChanged(nameof(SelectedMicrophoneName));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    /// <summary>
    /// Falls back to the name saved in settings when no device is selected, such as before the
    /// first refresh.
    /// </summary>
    public string SelectedMicrophoneName => SelectedMicrophone?.Name ?? _settings.OnboardingSelectedMicrophoneName ?? "No microphone selected";
    public string LoadingStatus { get => _loadingStatus; private set => SetProperty(ref _loadingStatus, value); }
    public string PermissionStatus { get => _permissionStatus; private set => SetProperty(ref _permissionStatus, value); }
    public string MicrophoneStatus { get => _microphoneStatus; private set => SetProperty(ref _microphoneStatus, value); }
    public string MicrophoneTestStatus { get => _microphoneTestStatus; private set => SetProperty(ref _microphoneTestStatus, value); }
    public string ShortcutTestStatus { get => _shortcutTestStatus; private set => SetProperty(ref _shortcutTestStatus, value); }
    public string TranscriptionPreviewStatus { get => _transcriptionPreviewStatus; private set => SetProperty(ref _transcriptionPreviewStatus, value); }
    public string TranscriptionPreviewBeforeText { get => _transcriptionPreviewBeforeText; private set => SetProperty(ref _transcriptionPreviewBeforeText, value); }
    public string TranscriptionPreviewAfterText { get => _transcriptionPreviewAfterText; private set => SetProperty(ref _transcriptionPreviewAfterText, value); }
    public bool MicrophonePermissionChecked { get => _microphonePermissionChecked; private set => SetProperty(ref _microphonePermissionChecked, value); }
    public bool TextInsertionExplained { get => _textInsertionExplained; private set => SetProperty(ref _textInsertionExplained, value); }
    public bool MicrophoneInputDetected { get => _microphoneInputDetected; private set => SetProperty(ref _microphoneInputDetected, value); }
    public bool ShortcutTestCompleted { get => _shortcutTestCompleted; private set => SetProperty(ref _shortcutTestCompleted, value); }
    public bool TranscriptionPreviewCompleted { get => _transcriptionPreviewCompleted; private set => SetProperty(ref _transcriptionPreviewCompleted, value); }
    public bool MicrophoneTestRunning { get => _microphoneTestRunning; private set => SetProperty(ref _microphoneTestRunning, value); }
    public bool MicrophoneInputCheckFailed { get => _microphoneInputCheckFailed; private set => SetProperty(ref _microphoneInputCheckFailed, value); }
    public bool TranscriptionPreviewRunning { get => _transcriptionPreviewRunning; private set => SetProperty(ref _transcriptionPreviewRunning, value); }
    public float MicrophoneInputLevel
    {
        get => _microphoneInputLevel;
        private set
        {
            // Levels are clamped to 0–1; for example 1.3 shows as 1 and -0.2 as 0.
            var clamped = Math.Clamp(value, 0f, 1f);
            // SetProperty raises nothing when the clamped value equals the current one; while a
            // test runs, the change is raised anyway so the meter binding keeps receiving updates.
            if (!SetProperty(ref _microphoneInputLevel, clamped) && MicrophoneTestRunning)
            {
                OnPropertyChanged(nameof(MicrophoneInputLevel));
            }
        }
    }

    public OnboardingTranscriptionPreviewState TranscriptionPreviewState { get => _transcriptionPreviewState; private set => SetProperty(ref _transcriptionPreviewState, value); }
    public bool IsLoadingStep => CurrentStep == OnboardingStep.Loading;
    public bool IsWelcomeStep => CurrentStep == OnboardingStep.Welcome;
    public bool IsVoiceInputStep => CurrentStep == OnboardingStep.VoiceInput;
    public bool IsModelSetupStep => CurrentStep == OnboardingStep.ModelSetup;
    public bool IsPracticeStep => CurrentStep == OnboardingStep.Practice;
    public bool IsCompleteStep => CurrentStep == OnboardingStep.Complete;
    /// <summary>
    /// Back is hidden on Loading and Welcome, matching CanGoBack.
    /// </summary>
    public bool CanShowBack => CurrentStep is not OnboardingStep.Loading and not OnboardingStep.Welcome;
    public bool CanShowContinue => CurrentStep is not OnboardingStep.Loading and not OnboardingStep.Complete;
    public bool CanShowSkipStep => CanSkipStep();
    /// <summary>
    /// Example: on Practice the index is 3, so (3 + 1) / 5 × 100 = 80 and ProgressText reads "Step
    /// 4 of 5". Loading is checked first because it is not in Steps.
    /// </summary>
    public double ProgressValue => CurrentStep == OnboardingStep.Loading ? 0d : (GetVisibleStepIndex(CurrentStep) + 1) / (double)Steps.Count * 100d;
    public string ProgressText => CurrentStep == OnboardingStep.Loading ? "Preparing setup" : $"Step {GetVisibleStepIndex(CurrentStep) + 1} of {Steps.Count}";
    public string PrimaryActionText => CurrentStep == OnboardingStep.Welcome ? "Get Started" : "Continue";
    public string RecommendedModelName => _hostContext.RecommendedModel?.DisplayName ?? _hostContext.SelectedModel?.DisplayName ?? "Recommended local transcription model";
    /// <summary>
    /// Uses the recommended model, else the selected one; a missing model gives 0 bytes, which
    /// FormatSize turns into a generic text.
    /// </summary>
    public string RecommendedModelSize => FormatSize((_hostContext.RecommendedModel ?? _hostContext.SelectedModel)?.SizeBytes ?? 0L);
    public string ModelStatus => _hostContext.ModelStatus;
    public double ModelProgress => _hostContext.DownloadProgress;
    /// <summary>
    /// Installation is inferred from the host's status text equaling "Installed", ignoring case.
    /// </summary>
    public bool IsModelInstalled => string.Equals(_hostContext.ModelStatus, "Installed", StringComparison.OrdinalIgnoreCase);
    public bool IsModelDownloading => _hostContext.IsSelectedModelDownloading;
    public string ShortcutDisplayText => _hostContext.ActivationHotkey.DisplayText;
    public IReadOnlyList<string> ShortcutParts => _hostContext.ActivationHotkey.DisplayParts;
    public string ShortcutPracticeInstruction => ShortcutTestCompleted ? "Shortcut captured" : $"Press {ShortcutDisplayText}, or use the on-screen practice button.";
    /// <summary>
    /// Checked in order: running, then completed, then failed, then the initial label.
    /// </summary>
    public string TranscriptionPreviewActionText => TranscriptionPreviewRunning ? "Creating preview..." : TranscriptionPreviewCompleted ? "Run preview again" : TranscriptionPreviewState == OnboardingTranscriptionPreviewState.Failed ? "Retry local preview" : "Create local preview";
    public bool CanShowTranscriptionPreviewProgress => TranscriptionPreviewRunning;
    /// <summary>
    /// Device-related capture failures offer sound-input recovery; PermissionDenied gets the
    /// privacy recovery below instead, and other kinds such as Timeout show neither.
    /// </summary>
    public bool CanShowTranscriptionPreviewMicrophoneRecovery => TranscriptionPreviewState == OnboardingTranscriptionPreviewState.Failed && _transcriptionPreviewErrorKind is AudioCaptureErrorKind.DeviceUnavailable or AudioCaptureErrorKind.DeviceInUse or AudioCaptureErrorKind.UnsupportedFormat or AudioCaptureErrorKind.NoSignal;
    public bool CanShowTranscriptionPreviewPrivacyRecovery => TranscriptionPreviewState == OnboardingTranscriptionPreviewState.Failed && _transcriptionPreviewErrorKind == AudioCaptureErrorKind.PermissionDenied;
    /// <summary>
    /// Shown after any failed preview when no model is selected or its path is blank, whatever the
    /// error kind.
    /// </summary>
    public bool CanShowTranscriptionPreviewModelRecovery => TranscriptionPreviewState == OnboardingTranscriptionPreviewState.Failed && (_hostContext.SelectedModel is null || string.IsNullOrWhiteSpace(_hostContext.GetSelectedModelPath()));
    public bool HasNoMicrophones => Microphones.Count == 0;
    /// <summary>
    /// Any failure kind except PermissionDenied, including null, routes to input recovery;
    /// PermissionDenied routes to the privacy recovery below.
    /// </summary>
    public bool CanShowInputRecoveryActions => MicrophoneInputCheckFailed && _microphoneTestErrorKind != AudioCaptureErrorKind.PermissionDenied;
    public bool CanShowMicrophonePrivacyRecovery => MicrophoneInputCheckFailed && _microphoneTestErrorKind == AudioCaptureErrorKind.PermissionDenied;
    /// <summary>
    /// Checked in order, so a detected signal wins over a running test, which wins over a failed
    /// check.
    /// </summary>
    public string MicrophoneListeningStateText => MicrophoneInputDetected ? "Microphone recognized" : MicrophoneTestRunning ? "Listening" : MicrophoneInputCheckFailed ? "Needs attention" : SelectedMicrophone is null ? "Unavailable" : "Ready";
    public string ModelActionText => GetModelActionText(IsModelDownloading, ModelStatus);
    /// <summary>
    /// Recovery shows only while no download runs and the status text contains "failed" or
    /// "cancelled".
    /// </summary>
    public bool CanShowModelRecoveryActions => !IsModelDownloading && IsRecoverableModelStatus(ModelStatus);
    /// <summary>
    /// The host's detail text appears only alongside recovery actions and is empty otherwise.
    /// </summary>
    public string ModelStatusDetail => CanShowModelRecoveryActions ? _hostContext.Status : string.Empty;

    public async Task ActivateAsync()
    {
        // A saved Loading step plays the short loading sequence and moves to Welcome before
        // anything else runs.
        if (CurrentStep == OnboardingStep.Loading)
        {
            await CompleteLoadingAsync();
        }

        // Devices are listed once; later activations keep the existing list until the user
        // refreshes.
        if (Microphones.Count == 0)
        {
            RefreshMicrophones();
        }

        // Resumes at the earliest incomplete step. PreparePracticeStep is called again because the
        // CurrentStep setter only prepares Practice on an actual change.
        NormalizeResumeStep();
        if (CurrentStep == OnboardingStep.Practice)
        {
            PreparePracticeStep();
        }
        // Starts listening only on VoiceInput with a selected device and no test already running.
        StartMicrophoneTestIfReady();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Loading and Welcome count as complete once left behind or once onboarding is finished. The
    /// middle steps mirror the Continue requirements, and Complete needs the finished flag.
    /// </summary>
    public bool IsStepComplete(OnboardingStep step) => step switch
    {
        OnboardingStep.Loading => CurrentStep != OnboardingStep.Loading || _settings.OnboardingCompleted,
        OnboardingStep.Welcome => CurrentStep != OnboardingStep.Welcome || _settings.OnboardingCompleted,
        OnboardingStep.VoiceInput => MicrophonePermissionChecked && TextInsertionExplained && SelectedMicrophone is not null && MicrophoneInputDetected,
        OnboardingStep.ModelSetup => IsModelInstalled,
        OnboardingStep.Practice => ShortcutTestCompleted && TranscriptionPreviewCompleted,
        OnboardingStep.Complete => _settings.OnboardingCompleted,
        _ => false
    };

    private void Continue()
    {
        // Advances one step when CanContinue allows it; Complete has no next step.
        if (!CanContinue()) return;
        CurrentStep = CurrentStep switch
        {
            OnboardingStep.Loading => OnboardingStep.Welcome,
            OnboardingStep.Welcome => OnboardingStep.VoiceInput,
            OnboardingStep.VoiceInput => OnboardingStep.ModelSetup,
            OnboardingStep.ModelSetup => OnboardingStep.Practice,
            OnboardingStep.Practice => OnboardingStep.Complete,
            _ => CurrentStep
        };
    }

    /// <summary>
    /// Loading and Complete never allow Continue and Welcome always does; the other steps require
    /// their own completion flags.
    /// </summary>
    private bool CanContinue() => CurrentStep switch
    {
        OnboardingStep.Loading => false,
        OnboardingStep.Welcome => true,
        OnboardingStep.VoiceInput => MicrophonePermissionChecked && TextInsertionExplained && SelectedMicrophone is not null && MicrophoneInputDetected,
        OnboardingStep.ModelSetup => IsModelInstalled,
        OnboardingStep.Practice => ShortcutTestCompleted && TranscriptionPreviewCompleted,
        _ => false
    };

    private void Back()
    {
        // Moves one step back without clearing any completion or skip flags.
        if (!CanGoBack()) return;
        CurrentStep = CurrentStep switch
        {
            OnboardingStep.VoiceInput => OnboardingStep.Welcome,
            OnboardingStep.ModelSetup => OnboardingStep.VoiceInput,
            OnboardingStep.Practice => OnboardingStep.ModelSetup,
            OnboardingStep.Complete => OnboardingStep.Practice,
            _ => CurrentStep
        };
    }

    private bool CanGoBack() => CurrentStep is not OnboardingStep.Loading and not OnboardingStep.Welcome;

    private void SkipStep()
    {
        if (!CanSkipStep()) return;
        var current = CurrentStep;
        // Skip flags are set without saving here. For the three skippable steps, the assignment
        // below always changes the step, and the setter then saves settings, including these
        // flags.
        if (current == OnboardingStep.VoiceInput)
        {
            _settings.OnboardingVoiceInputSkipped = true;
        }
        else if (current == OnboardingStep.ModelSetup)
        {
            _settings.OnboardingModelSetupSkipped = true;
        }
        else if (current == OnboardingStep.Practice)
        {
            _settings.OnboardingPracticeSkipped = true;
        }

        CurrentStep = current switch
        {
            OnboardingStep.VoiceInput => OnboardingStep.ModelSetup,
            OnboardingStep.ModelSetup => OnboardingStep.Practice,
            OnboardingStep.Practice => OnboardingStep.Complete,
            _ => CurrentStep
        };
    }

    private bool CanSkipStep() => CurrentStep is OnboardingStep.VoiceInput or OnboardingStep.ModelSetup or OnboardingStep.Practice;

    private void SkipOnboarding()
    {
        // Cancels any live microphone test before marking onboarding complete, whatever the
        // current step.
        _microphoneTestCancellation?.Cancel();
        CompleteOnboarding();
    }

    internal void NormalizeResumeStep()
    {
        // Leaves finished sessions and the Loading and Welcome steps alone. Otherwise it jumps
        // forward or back to the earliest step still missing work; for example, with voice input
        // done, model setup skipped and no preview yet, it resumes at Practice.
        if (_settings.OnboardingCompleted || CurrentStep is OnboardingStep.Loading or OnboardingStep.Welcome)
        {
            return;
        }

        var relevantStep = GetMostRelevantIncompleteStep();
        if (relevantStep != CurrentStep)
        {
            CurrentStep = relevantStep;
        }
    }

    private OnboardingStep GetMostRelevantIncompleteStep()
    {
        // The three VoiceInput checks together match CanContinue for that step. A skipped step is
        // passed over even when incomplete, and Complete is returned once every step is done or
        // skipped.
        if (!_settings.OnboardingVoiceInputSkipped && (!MicrophonePermissionChecked || !TextInsertionExplained))
        {
            return OnboardingStep.VoiceInput;
        }

        if (!_settings.OnboardingVoiceInputSkipped && SelectedMicrophone is null)
        {
            return OnboardingStep.VoiceInput;
        }

        if (!_settings.OnboardingVoiceInputSkipped && !MicrophoneInputDetected)
        {
            return OnboardingStep.VoiceInput;
        }

        if (!_settings.OnboardingModelSetupSkipped && !IsModelInstalled)
        {
            return OnboardingStep.ModelSetup;
        }

        return !_settings.OnboardingPracticeSkipped && (!ShortcutTestCompleted || !TranscriptionPreviewCompleted)
            ? OnboardingStep.Practice
            : OnboardingStep.Complete;
    }

    private async Task CompleteLoadingAsync()
    {
        // Plays a fixed 1.05-second sequence of 700 ms and then 350 ms, with a status text for
        // each part.
        if (_loadingTransitionStarted) return;
        _loadingTransitionStarted = true;
        LoadingStatus = "Checking local setup and saved preferences...";
        await Task.Delay(700);
        LoadingStatus = "Loading your onboarding experience...";
        await Task.Delay(350);
        // Rechecked after the delays because another path, such as skipping onboarding, may have
        // moved the step meanwhile.
        if (CurrentStep == OnboardingStep.Loading) CurrentStep = OnboardingStep.Welcome;
    }

    /// <summary>
    /// This async void command handler catches every failure from the launcher and shows it as a
    /// permission status message, so no exception escapes.
    /// </summary>
    private async void OpenMicrophonePrivacySettings()
    {
        try
        {
            await _settingsLauncher.OpenAsync("ms-settings:privacy-microphone");
            PermissionStatus = "Windows microphone settings opened. Enable access if needed, return here, then check required access again.";
        }
        catch
        {
            PermissionStatus = "Windows microphone settings could not be opened. Open Settings manually, then return and check required access again.";
        }
    }

    private async void OpenSoundInputSettings()
    {
        try
        {
            await _settingsLauncher.OpenAsync("ms-settings:sound");
            MicrophoneTestStatus = "Windows Sound input settings opened. Return here after choosing or enabling a microphone.";
        }
        catch
        {
            MicrophoneTestStatus = "Windows Sound input settings could not be opened. Open Settings manually, then return and retry the input check.";
        }
        // Refreshes recovery-related bindings after either status outcome.
        RaiseMicrophoneTestPropertiesChanged();
    }

    private void RefreshMicrophones()
    {
        // The list is cleared first, so a device-query failure leaves it empty or partly filled,
        // with only the error status shown.
        Microphones.Clear();
        try
        {
            foreach (var device in _microphoneDeviceProvider.GetActiveInputDevices())
            {
                Microphones.Add(new OnboardingDeviceOption(device.Id, device.Name, device.Description, device.Id == _settings.OnboardingSelectedMicrophoneId));
            }

            // Read before SelectedMicrophone is assigned, so the comparison below uses the id
            // saved before this refresh.
            var storedMicrophoneId = _settings.OnboardingSelectedMicrophoneId;
            // Selection order: the device saved for onboarding, then the app-wide preferred input
            // device, then one flagged IsPreferred, then the first listed device.
            var selected = Microphones.FirstOrDefault(device => device.Id == storedMicrophoneId)
                ?? Microphones.FirstOrDefault(device => device.Id == _settings.PreferredAudioInputDeviceId)
                ?? Microphones.FirstOrDefault(device => device.IsPreferred)
                ?? Microphones.FirstOrDefault();
            if (selected is not null)
            {
                foreach (var microphone in Microphones) microphone.IsSelected = microphone == selected;
                SelectedMicrophone = selected;
                // A saved detection result belongs to the saved device; when a different device is
                // chosen, that result is cleared so the check runs again.
                if (!string.Equals(selected.Id, storedMicrophoneId, StringComparison.Ordinal) && MicrophoneInputDetected)
                {
                    MicrophoneInputDetected = false;
                    _settings.OnboardingMicrophoneInputDetected = false;
                    _hostContext.SaveSettings();
                }
                MicrophoneStatus = $"{selected.Name} is selected for the onboarding check.";
            }
            else
            {
                // With no devices, both the selection and the saved detection result are cleared.
                SelectedMicrophone = null;
                MicrophoneInputDetected = false;
                _settings.OnboardingMicrophoneInputDetected = false;
                _hostContext.SaveSettings();
                MicrophoneStatus = "No active microphone was found. Connect or enable a microphone, then refresh.";
            }
        }
        catch (Exception ex)
        {
            MicrophoneStatus = $"Lorsabex could not read Windows input devices: {ex.Message}";
        }

        // HasNoMicrophones is computed from the collection, so it is raised by hand after every
        // refresh.
        OnPropertyChanged(nameof(HasNoMicrophones));
        CommandManager.InvalidateRequerySuggested();
    }

    private void SelectMicrophone(OnboardingDeviceOption option)
    {
        // Choosing a device discards earlier results and restarts the live test on VoiceInput;
        // RunMicrophoneTest cancels any test already running.
        foreach (var microphone in Microphones) microphone.IsSelected = microphone == option;
        SelectedMicrophone = option;
        MicrophoneInputDetected = false;
        MicrophoneInputCheckFailed = false;
        _microphoneTestErrorKind = null;
        _settings.OnboardingMicrophoneInputDetected = false;
        _hostContext.SaveSettings();
        MicrophoneInputLevel = 0f;
        MicrophoneStatus = $"{option.Name} is selected for voice input.";
        MicrophoneTestStatus = "Starting live microphone input...";
        RaiseMicrophoneTestPropertiesChanged();
        RaiseStepPropertiesChanged();
        if (CurrentStep == OnboardingStep.VoiceInput)
        {
            RunMicrophoneTest();
        }
    }

    private void StartMicrophoneTestIfReady()
    {
        // Starts a test only on VoiceInput, with a device selected and no test already running.
        if (CurrentStep == OnboardingStep.VoiceInput && SelectedMicrophone is not null && !MicrophoneTestRunning)
        {
            RunMicrophoneTest();
        }
    }

    private void StopMicrophoneMonitor()
    {
        // Only requests cancellation; the test's own finally block clears MicrophoneTestRunning
        // and the token source.
        if (!MicrophoneTestRunning) return;
        _microphoneTestCancellation?.Cancel();
        RaiseMicrophoneTestPropertiesChanged();
    }

    private async void RunMicrophoneTest()
    {
        if (SelectedMicrophone is null)
        {
            MicrophoneTestStatus = "Choose a microphone before testing input.";
            return;
        }

        // The previous run wakes later with OperationCanceledException. The field is replaced
        // before that happens, so the older run takes the quiet catch branch and leaves the shared
        // state to this run.
        _microphoneTestCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _microphoneTestCancellation = cancellation;
        MicrophoneInputDetected = false;
        MicrophoneInputCheckFailed = false;
        _microphoneTestErrorKind = null;
        MicrophoneInputLevel = 0f;
        MicrophoneTestRunning = true;
        MicrophoneTestStatus = $"Listening to {SelectedMicrophone.Name}. Speak a short sentence so Lorsabex can detect input.";
        CommandManager.InvalidateRequerySuggested();
        RaiseMicrophoneTestPropertiesChanged();
        // Captured so the callbacks and the monitor use the device chosen at start, even if the
        // selection changes meanwhile.
        var selectedDevice = SelectedMicrophone;
        // Progress<T> reports through the synchronization context captured at construction, so on
        // a UI thread both handlers update bindings on that thread.
        var levelProgress = new Progress<float>(level => MicrophoneInputLevel = Math.Clamp(level, 0f, 1f));
        try
        {
            var progress = new Progress<MicrophoneTestResult>(result =>
            {
                // Results queued before cancellation are dropped, so a stopped or replaced test
                // cannot overwrite newer state.
                if (cancellation.IsCancellationRequested) return;
                _microphoneTestErrorKind = result.ErrorKind;
                // A detected signal also proves microphone access, so both VoiceInput
                // prerequisites are set and saved at once.
                if (result.SignalDetected)
                {
                    MicrophonePermissionChecked = true;
                    TextInsertionExplained = true;
                    PermissionStatus = "Microphone access confirmed automatically from live input.";
                    _settings.OnboardingMicrophonePermissionChecked = true;
                    _settings.OnboardingTextInsertionExplained = true;
                }
                // Detection is sticky within a run: once true, later results without a signal
                // don't clear it.
                _settings.OnboardingMicrophoneInputDetected = result.SignalDetected || MicrophoneInputDetected;
                _hostContext.SaveSettings();
                MicrophoneTestStatus = result.SignalDetected
                    ? $"Microphone input detected from {selectedDevice.Name}. Keep speaking to see the live input level."
                    : result.Message ?? "We could not detect audio from this microphone. Check mute, Windows input settings, or choose another device.";
                MicrophoneInputCheckFailed = !result.SignalDetected;
                MicrophoneInputDetected = result.SignalDetected || MicrophoneInputDetected;
                RaiseMicrophoneTestPropertiesChanged();
                RaiseStepPropertiesChanged();
            });
            await _microphoneTestService.MonitorAsync(levelProgress, progress, cancellation.Token, selectedDevice.Id);
        }
        catch (OperationCanceledException) when (!ReferenceEquals(_microphoneTestCancellation, cancellation))
        {
            // A newer test for another microphone replaced this one; its status stands.
        }
        catch (OperationCanceledException)
        {
            // Cancelled while still current, for example by StopMicrophoneMonitor or skipping
            // onboarding, so a neutral stop is shown instead of a failure.
            MicrophoneInputCheckFailed = false;
            MicrophoneTestStatus = "Microphone listening stopped";
        }
        catch
        {
            // Any other exception is reported as an Unknown failure, which shows the input
            // recovery actions.
            MicrophoneInputCheckFailed = true;
            _microphoneTestErrorKind = AudioCaptureErrorKind.Unknown;
            MicrophoneTestStatus = "The microphone input check could not be completed. Check Windows input settings, then try again.";
        }
        finally
        {
            // Only the run that still owns the field resets the running flag, so an older run that
            // finishes late cannot mark a newer test as stopped.
            if (ReferenceEquals(_microphoneTestCancellation, cancellation))
            {
                MicrophoneTestRunning = false;
                _microphoneTestCancellation = null;
            }
            // Each run disposes the source it created, whichever branch ended it.
            cancellation.Dispose();
            RaiseMicrophoneTestPropertiesChanged();
            RaiseStepPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void DownloadModel()
    {
        // Model actions are delegated to the host's commands, with CanExecute checked first; this
        // class keeps no download state of its own.
        if (_hostContext.DownloadModelCommand.CanExecute(null)) _hostContext.DownloadModelCommand.Execute(null);
    }

    private bool CanDownloadModel() => _hostContext.DownloadModelCommand.CanExecute(null);

    private void CancelModelDownload()
    {
        if (_hostContext.CancelModelDownloadCommand.CanExecute(null)) _hostContext.CancelModelDownloadCommand.Execute(null);
    }

    private bool CanCancelModelDownload() => _hostContext.CancelModelDownloadCommand.CanExecute(null);

    private void ImportModel()
    {
        if (_hostContext.ImportModelCommand.CanExecute(null)) _hostContext.ImportModelCommand.Execute(null);
    }

    private bool CanImportModel() => _hostContext.ImportModelCommand.CanExecute(null);

    private void RunShortcutTest()
    {
        // On-screen fallback that completes the shortcut test without any key press.
        CompleteShortcutTest("On-screen practice started. You can use the keyboard shortcut or this fallback when accessibility requires it.");
    }

    internal bool TryCompleteShortcutPractice(ModifierKeys modifiers, Key key)
    {
        // Returns false outside Practice so the caller can handle the key normally. Within
        // Practice every key is consumed and true is returned, whether it matched or not.
        if (CurrentStep != OnboardingStep.Practice)
        {
            return false;
        }

        // A lone modifier press counts as partial input and prompts for the main key of the
        // activation hotkey.
        if (HotkeyValidator.IsModifierKey(key))
        {
            ShortcutTestStatus = $"Keep holding the modifier keys, then press {HotkeyFormatter.GetKeyDisplayText(_hostContext.ActivationHotkey.Key)}.";
            return true;
        }

        // Modifiers are normalized before the captured pair is compared with the activation
        // hotkey.
        var capturedShortcut = new HotkeyShortcut(HotkeyValidator.NormalizeModifiers(modifiers), key);
        if (capturedShortcut == _hostContext.ActivationHotkey)
        {
            CompleteShortcutTest($"Shortcut captured: {ShortcutDisplayText}. You can change it later in Settings.");
            return true;
        }

        ShortcutTestStatus = $"That was {capturedShortcut.DisplayText}. Press {ShortcutDisplayText} to complete the shortcut test.";
        return true;
    }

    private async void RunTranscriptionPreview()
    {
        // Bridge from the command to the awaitable method, which catches its own exceptions.
        await RunTranscriptionPreviewAsync();
    }

    internal async Task RunTranscriptionPreviewAsync(TimeSpan? stageDelay = null)
    {
        // Ignored while a preview runs or outside Practice; the optional stageDelay replaces the
        // default 650 ms Initializing pause.
        if (TranscriptionPreviewRunning || CurrentStep != OnboardingStep.Practice) return;
        var delay = stageDelay ?? TimeSpan.FromMilliseconds(650);
        // Clears any leftover source; because of the guard above, no preview is running at this
        // point.
        _transcriptionPreviewCancellation?.Cancel();
        _transcriptionPreviewCancellation?.Dispose();
        // The whole preview, including the initial pause, is limited to 45 seconds, after which
        // the token is cancelled.
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        _transcriptionPreviewCancellation = cancellation;
        _transcriptionPreviewErrorKind = null;
        TranscriptionPreviewRunning = true;
        TranscriptionPreviewState = OnboardingTranscriptionPreviewState.Initializing;
        TranscriptionPreviewStatus = "Starting the local model and microphone...";
        RaiseTranscriptionPreviewPropertiesChanged();

        try
        {
            await Task.Delay(delay, cancellation.Token);
            TranscriptionPreviewState = OnboardingTranscriptionPreviewState.Listening;
            TranscriptionPreviewStatus = "Listening locally for four seconds. Speak a short sentence now.";
            RaiseTranscriptionPreviewPropertiesChanged();
            // The microphone falls back to the saved onboarding device id when none is selected;
            // the model and its path come from the host.
            var request = new OnboardingTranscriptionPreviewRequest(_hostContext.SelectedModel, _hostContext.GetSelectedModelPath(), SelectedMicrophone?.Id ?? _settings.OnboardingSelectedMicrophoneId, _settings.PreferredTranscriptionLanguageCode);
            // Drives the same input meter that the microphone test uses.
            var levelProgress = new Progress<float>(level => MicrophoneInputLevel = Math.Clamp(level, 0f, 1f));
            var result = await _transcriptionPreviewService.CreatePreviewAsync(request, levelProgress, cancellation.Token);
            // Only success marks the preview complete and saves the flag; a failure leaves any
            // earlier completion in place.
            if (result.Success)
            {
                TranscriptionPreviewBeforeText = result.RawText;
                TranscriptionPreviewAfterText = result.CleanText;
                TranscriptionPreviewState = OnboardingTranscriptionPreviewState.Success;
                TranscriptionPreviewCompleted = true;
                _settings.OnboardingTranscriptionPreviewCompleted = true;
                _hostContext.SaveSettings();
                TranscriptionPreviewStatus = result.Message ?? "Preview complete. Your spoken input was transcribed locally and is ready to insert into supported fields.";
            }
            else
            {
                _transcriptionPreviewErrorKind = result.ErrorKind;
                TranscriptionPreviewState = OnboardingTranscriptionPreviewState.Failed;
                TranscriptionPreviewStatus = result.Message ?? "The local preview could not be completed. Try again before finishing setup.";
            }
        }
        catch (OperationCanceledException)
        {
            // Here the only source of cancellation is the 45-second limit, so any cancellation is
            // reported as a Timeout.
            _transcriptionPreviewErrorKind = AudioCaptureErrorKind.Timeout;
            TranscriptionPreviewState = OnboardingTranscriptionPreviewState.Failed;
            TranscriptionPreviewStatus = "The local preview took too long and was stopped. Check the microphone and model, then retry or skip this optional test.";
        }
        catch
        {
            // The error kind stays null here, so only model recovery can appear, and only when the
            // model or its path is missing.
            TranscriptionPreviewState = OnboardingTranscriptionPreviewState.Failed;
            TranscriptionPreviewStatus = "The local preview could not be completed. Try again before finishing setup.";
        }
        finally
        {
            // Same ownership check as the microphone test: only the current run clears the running
            // flag and the field.
            if (ReferenceEquals(_transcriptionPreviewCancellation, cancellation))
            {
                TranscriptionPreviewRunning = false;
                _transcriptionPreviewCancellation = null;
            }

            cancellation.Dispose();
            RaiseTranscriptionPreviewPropertiesChanged();
            RaiseStepPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void PreparePracticeStep()
    {
        // Stops microphone monitoring and sets the preview state from the saved completion flag.
        // The CurrentStep setter calls it on entering Practice, and ActivateAsync calls it on
        // resume.
        StopMicrophoneMonitor();
        if (ShortcutTestCompleted)
        {
            ShortcutTestStatus = "Shortcut practice already completed. You do not need to repeat it.";
        }
        if (TranscriptionPreviewCompleted)
        {
            TranscriptionPreviewState = OnboardingTranscriptionPreviewState.Success;
            TranscriptionPreviewStatus = "Local preview already completed. You can continue or run it again.";
        }
        else
        {
            TranscriptionPreviewState = OnboardingTranscriptionPreviewState.Idle;
            TranscriptionPreviewStatus = "Ready. Speak a short sentence when you start the local preview.";
        }
        RaiseTranscriptionPreviewPropertiesChanged();
    }

    private void CompleteShortcutTest(string status)
    {
        // Marks and saves the shortcut test, then refreshes the instruction text, step indicators
        // and commands that depend on it.
        ShortcutTestCompleted = true;
        _settings.OnboardingShortcutTestCompleted = true;
        _hostContext.SaveSettings();
        ShortcutTestStatus = status;
        OnPropertyChanged(nameof(ShortcutPracticeInstruction));
        RaiseStepPropertiesChanged();
        CommandManager.InvalidateRequerySuggested();
    }

    private void Finish()
    {
        // Guarded again because the command's CanExecute may be stale when Execute runs.
        if (CurrentStep != OnboardingStep.Complete) return;
        CompleteOnboarding();
    }

    private void CompleteOnboarding()
    {
        // The assignment saves and stops monitoring only if the step changes, so the step is
        // written again explicitly, together with the finished flag and the selected model id,
        // before a final save and the Completed event.
        CurrentStep = OnboardingStep.Complete;
        _settings.OnboardingCompleted = true;
        _settings.OnboardingCurrentStep = ToStoredStep(OnboardingStep.Complete);
        _settings.OnboardingInstalledModelId = _hostContext.SelectedModel?.Id;
        _hostContext.SaveSettings();
        RaiseStepPropertiesChanged();
        CommandManager.InvalidateRequerySuggested();
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseStepPropertiesChanged()
    {
        // Re-raises every property derived from CurrentStep, since none of them has its own
        // backing field.
        OnPropertyChanged(nameof(IsLoadingStep));
        OnPropertyChanged(nameof(IsWelcomeStep));
        OnPropertyChanged(nameof(IsVoiceInputStep));
        OnPropertyChanged(nameof(IsModelSetupStep));
        OnPropertyChanged(nameof(IsPracticeStep));
        OnPropertyChanged(nameof(IsCompleteStep));
        OnPropertyChanged(nameof(CanShowBack));
        OnPropertyChanged(nameof(CanShowContinue));
        OnPropertyChanged(nameof(CanShowSkipStep));
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(PrimaryActionText));
        // Refreshes each Steps entry with the current step and its complete and skipped state, so
        // the step strip updates with every transition.
        foreach (var step in Steps) step.Refresh(CurrentStep, IsStepComplete(step.Step), IsStepSkipped(step.Step));
        CommandManager.InvalidateRequerySuggested();
    }

    private bool IsStepSkipped(OnboardingStep step) => step switch
    {
        OnboardingStep.VoiceInput => _settings.OnboardingVoiceInputSkipped,
        OnboardingStep.ModelSetup => _settings.OnboardingModelSetupSkipped,
        OnboardingStep.Practice => _settings.OnboardingPracticeSkipped,
        _ => false
    };

    private void RaiseModelPropertiesChanged()
    {
        // Records the selected model id as installed whenever the host reports an installed model,
        // saving on each relevant host change.
        if (IsModelInstalled)
        {
            _settings.OnboardingInstalledModelId = _hostContext.SelectedModel?.Id;
            _hostContext.SaveSettings();
        }

        OnPropertyChanged(nameof(RecommendedModelName));
        OnPropertyChanged(nameof(RecommendedModelSize));
        OnPropertyChanged(nameof(ModelStatus));
        OnPropertyChanged(nameof(ModelProgress));
        OnPropertyChanged(nameof(IsModelInstalled));
        OnPropertyChanged(nameof(IsModelDownloading));
        OnPropertyChanged(nameof(ModelActionText));
        OnPropertyChanged(nameof(CanShowModelRecoveryActions));
        OnPropertyChanged(nameof(ModelStatusDetail));
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseTranscriptionPreviewPropertiesChanged()
    {
        OnPropertyChanged(nameof(TranscriptionPreviewActionText));
        OnPropertyChanged(nameof(CanShowTranscriptionPreviewProgress));
        OnPropertyChanged(nameof(CanShowTranscriptionPreviewMicrophoneRecovery));
        OnPropertyChanged(nameof(CanShowTranscriptionPreviewPrivacyRecovery));
        OnPropertyChanged(nameof(CanShowTranscriptionPreviewModelRecovery));
    }

    private void RaiseMicrophoneTestPropertiesChanged()
    {
        OnPropertyChanged(nameof(MicrophoneListeningStateText));
        OnPropertyChanged(nameof(CanShowInputRecoveryActions));
        OnPropertyChanged(nameof(CanShowMicrophonePrivacyRecovery));
    }

    /// <summary>
    /// Several stored names map to one step; "welcome", null and unknown values land on Welcome
    /// through the default arm.
    /// </summary>
    private static OnboardingStep ParseStep(string? step) => step switch
    {
        "loading" => OnboardingStep.Loading,
        "voiceInput" or "permissions" or "microphoneSelection" or "microphoneTest" => OnboardingStep.VoiceInput,
        "modelSetup" => OnboardingStep.ModelSetup,
        "practice" or "shortcutTest" or "transcriptionPreview" => OnboardingStep.Practice,
        "complete" => OnboardingStep.Complete,
        _ => OnboardingStep.Welcome
    };

    /// <summary>
    /// Example: not downloading with status "Download failed" gives "Retry download"; with status
    /// "Installed" it gives "Download model".
    /// </summary>
    internal static string GetModelActionText(bool isDownloading, string modelStatus) => isDownloading ? "Downloading model..." : IsRecoverableModelStatus(modelStatus) ? "Retry download" : "Download model";

    /// <summary>
    /// Case-insensitive substring check; for example, "Download Cancelled by user" counts as
    /// recoverable.
    /// </summary>
    internal static bool IsRecoverableModelStatus(string modelStatus) => modelStatus.Contains("failed", StringComparison.OrdinalIgnoreCase) || modelStatus.Contains("cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Inverse of ParseStep for the canonical names; Welcome and any unlisted value are stored as
    /// "welcome".
    /// </summary>
    private static string ToStoredStep(OnboardingStep step) => step switch
    {
        OnboardingStep.Loading => "loading",
        OnboardingStep.VoiceInput => "voiceInput",
        OnboardingStep.ModelSetup => "modelSetup",
        OnboardingStep.Practice => "practice",
        OnboardingStep.Complete => "complete",
        _ => "welcome"
    };

    /// <summary>
    /// Uses binary units: 500,000,000 bytes is under 1 GiB and shows as "477 MB", while
    /// 1,500,000,000 bytes shows as "1.4 GB".
    /// </summary>
    private static string FormatSize(long bytes)
        => bytes <= 0 ? "Size varies by model" : bytes < 1024L * 1024L * 1024L ? $"{bytes / 1024d / 1024d:0} MB" : $"{bytes / 1024d / 1024d / 1024d:0.0} GB";

    /// <summary>
    /// Position of a step in Steps; a step not in the list yields index 0 because FirstOrDefault
    /// returns a default tuple.
    /// </summary>
    private int GetVisibleStepIndex(OnboardingStep step) => Steps
        .Select((item, index) => (item.Step, index))
        .FirstOrDefault(item => item.Step == step).index;
}
