/*
 * Holds the app's user preferences and running state as plain settable properties with starting
 * values, and implements IPrivacySettings over the same object. Groups cover dictation activation
 * and hotkey, audio input, model selection and performance cooldowns, automatic setup and updates,
 * onboarding progress, history and privacy, and usage totals, goals and recaps. Properties without
 * an initializer start at the language default: false, zero, null, or the enum's zero value.
 * ModelPerformanceCooldownRecord is the element type of the cooldown list.
 */
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Output;
using System.Text.Json;
using System.Windows.Input;

namespace Lorsabex.App.Windows.Services;

public sealed class AppSettings : IPrivacySettings
{
    public InsertionMode PreferredInsertionMode { get; set; }
    public DictationActivationMode ActivationMode { get; set; }
    /// <summary>
    /// Control plus Space here is the same pair as AppHotkeys.DefaultDictation.
    /// AppHotkeys.ResolveDictation checks the stored modifier and key together and returns that
    /// default whenever the pair fails HotkeyValidator.Validate, so its callers never get a
    /// rejected combination.
    /// </summary>
    public ModifierKeys ActivationHotkeyModifiers { get; set; } = ModifierKeys.Control;
    public Key ActivationHotkeyKey { get; set; } = Key.Space;
    public bool StartWithWindows { get; set; }
    public bool MuteBackgroundAudioWhileSpeaking { get; set; }
    public TranscriptionOverlayStyle TranscriptionOverlayStyle { get; set; } = TranscriptionOverlayStyle.ThinkingOrb;
    public string? PreferredAudioInputDeviceId { get; set; }
    public string? PreferredAudioInputDeviceName { get; set; }
    public MicrophoneFallbackMode MicrophoneFallbackMode { get; set; }
    public string? ActiveModelId { get; set; }
    public bool ModelOverrideLocked { get; set; }
    public string? LastRecommendedModelId { get; set; }
    public DateTime? LastModelMismatchWarningDismissedAt { get; set; }
    /// <summary>
    /// Initialized to an empty list rather than null, so code can enumerate or add records on a
    /// fresh settings object without a null check.
    /// </summary>
    public List<ModelPerformanceCooldownRecord> ModelPerformanceCooldowns { get; set; } = new();
    public AccelerationPreference AccelerationPreference { get; set; }
    public ModelSelectionMode ModelSelectionMode { get; set; }
    public AutoModelPriority AutoModelPriority { get; set; }
    public ModelDownloadPolicy ModelDownloadPolicy { get; set; }
    public string? AutoSetupCompletedVersion { get; set; }
    public string? LastAutoSetupStatus { get; set; }
    public string? LastAutoSetupModelId { get; set; }
    public string? LastAutoSetupBackendId { get; set; }
    public string? AutomaticAccelerationFieldEvidenceCampaignId { get; set; }
    public string? AutomaticAccelerationFieldEvidenceCompletedTelemetryCampaignId { get; set; }
    public string? LastAutomaticUpdateAttemptedVersion { get; set; }
    public DateTimeOffset? LastAutomaticUpdateAttemptedAtUtc { get; set; }
    public bool OnboardingCompleted { get; set; }
    /// <summary>
    /// Onboarding starts at the step named "loading" rather than null; the step flags below all
    /// start false.
    /// </summary>
    public string OnboardingCurrentStep { get; set; } = "loading";
    public string? OnboardingSelectedMicrophoneId { get; set; }
    public string? OnboardingSelectedMicrophoneName { get; set; }
    public string? OnboardingInstalledModelId { get; set; }
    public bool OnboardingMicrophonePermissionChecked { get; set; }
    public bool OnboardingTextInsertionExplained { get; set; }
    public bool OnboardingMicrophoneInputDetected { get; set; }
    public bool OnboardingShortcutTestCompleted { get; set; }
    public bool OnboardingTranscriptionPreviewCompleted { get; set; }
    public bool OnboardingVoiceInputSkipped { get; set; }
    public bool OnboardingModelSetupSkipped { get; set; }
    public bool OnboardingPracticeSkipped { get; set; }
    public bool SaveHistory { get; set; }
    /// <summary>
    /// History keeps defaults of 50 entries and 30 days, while SaveHistory itself starts false.
    /// </summary>
    public int HistoryLimit { get; set; } = 50;
    public int HistoryRetentionDays { get; set; } = 30;
    public bool ReviewBeforeUpload { get; set; } = true;
    public PersonalUsageRetentionPolicy PersonalUsageRetention { get; set; }

    /// <summary>
    /// Computed from PersonalUsageRetention and has no setter: collection is on for every retention
    /// policy except Disabled, so turning it off means changing the policy.
    /// </summary>
    public bool CollectPersonalUsage => PersonalUsageRetention != PersonalUsageRetentionPolicy.Disabled;
    public bool PrivateMode { get; set; }
    public bool EnableDestinationObservation { get; set; } = false;
    public bool EnableDestinationBrowserObservation { get; set; } = false;
    public bool HelpImproveTranscription { get; set; }
    public bool ShareTranscripts { get; set; }
    public bool ShareAudio { get; set; }

    public int WeeklyStreakCount { get; set; }
    public WeeklyGoalMode WeeklyGoalMode { get; set; }
    public int? WeeklyWordGoal { get; set; }
    public bool WeeklyRecapsEnabled { get; set; } = true;
    public bool MonthlyRecapsEnabled { get; set; } = true;
    public bool AutomaticRecapPopupsEnabled { get; set; } = true;
    public DateTime? LastUsageDate { get; set; }

    public long TotalWordsDictated { get; set; }
    public double TotalSpeakingDurationSeconds { get; set; }
    public long TotalSpeakingWords { get; set; }
    public double TotalTimeSavedSeconds { get; set; }
    public bool StreakRemindersEnabled { get; set; }
    public string? StreakReminderLastShownLocalDate { get; set; }
    public string? WeeklyRecapLastPresented { get; set; }
    public string? MonthlyRecapLastPresented { get; set; }
    public bool RecapSharePrivacyNoticeAcknowledged { get; set; }
    /// <summary>
    /// Language selection starts at the code "auto" instead of a specific language code.
    /// </summary>
    public string PreferredTranscriptionLanguageCode { get; set; } = "auto";
    /// <summary>
    /// The initializer calls AppSettingsDefaults.CreateDefaultFavoriteTranscriptionLanguageCodes
    /// once for each new AppSettings instance.
    /// </summary>
    public List<string> FavoriteTranscriptionLanguageCodes { get; set; } = AppSettingsDefaults.CreateDefaultFavoriteTranscriptionLanguageCodes();
}

/// <summary>
/// One entry of AppSettings.ModelPerformanceCooldowns, tying a model, backend and hardware class to
/// a reason, the time it was recorded and the time the cooldown ends.
/// </summary>
public sealed class ModelPerformanceCooldownRecord
{
    public string ModelId { get; set; } = string.Empty;
    public string BackendId { get; set; } = string.Empty;
    /// <summary>
    /// Identifying strings default to empty, and the hardware class to "unknown", so none of them
    /// is null on a new record.
    /// </summary>
    public string HardwareClass { get; set; } = "unknown";
    public string Reason { get; set; } = string.Empty;
    public DateTimeOffset RecordedAtUtc { get; set; }
    public DateTimeOffset CooldownUntilUtc { get; set; }
    /// <summary>
    /// The timing measurements are nullable, so a record can exist without them.
    /// </summary>
    public double? StopToPasteMs { get; set; }
    public double? ProcessedRtf { get; set; }
}
