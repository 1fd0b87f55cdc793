/*
 * Presents one acceleration capability for display, deriving its status, labels, icon and
 * available actions from the capability's own report unless a validation result is present, in
 * which case the result's pass or fail decides the status. The validation result and IsActive are
 * the only mutable inputs. Their setters raise change notifications for the derived properties
 * that read them, so bound views refresh. After construction, UpdateValidationResult is the only
 * public way to replace the result, and ToggleExpandedCommand flips IsExpanded to show or hide
 * details.
 */
using Lorsabex.App.Windows.Controls;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class AccelerationCapabilityViewModel : ViewModelBase
{
    private bool _isExpanded;
    private bool _isActive;
    /// <summary>
    /// Null means no validation has been recorded, so the derived members fall back to the
    /// capability's own status and summary.
    /// </summary>
    private BackendValidationResult? _validationResult;

    public AccelerationCapabilityViewModel(AccelerationCapability capability, BackendValidationResult? validationResult)
    {
        Capability = capability;
        ValidationResult = validationResult;
        // Toggling goes through the IsExpanded property rather than the field, so ExpandToggleText
        // is also notified.
        ToggleExpandedCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    public AccelerationCapability Capability { get; }

    public BackendValidationResult? ValidationResult
    {
        get => _validationResult;
        private set
        {
            // This list must name every property that reads ValidationResult, directly or through
            // Status or ValidationFailed. A new derived property that is left out here will show a
            // stale value after UpdateValidationResult.
            if (SetProperty(ref _validationResult, value))
            {
                OnPropertyChanged(nameof(HasValidationResult));
                OnPropertyChanged(nameof(ValidationPassed));
                OnPropertyChanged(nameof(ValidationFailed));
                OnPropertyChanged(nameof(ValidationTimingText));
                OnPropertyChanged(nameof(AdapterName));
                OnPropertyChanged(nameof(RuntimeAdapterBindingText));
                OnPropertyChanged(nameof(HasRuntimeAdapterBinding));
                OnPropertyChanged(nameof(ProviderName));
                OnPropertyChanged(nameof(ValidationErrorMessage));
                OnPropertyChanged(nameof(HasAdapterName));
                OnPropertyChanged(nameof(HasValidationError));
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusSummary));
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(StatusIconKind));
                OnPropertyChanged(nameof(IsStatusGood));
                OnPropertyChanged(nameof(IsStatusWarning));
                OnPropertyChanged(nameof(IsStatusBad));
                OnPropertyChanged(nameof(CanRunValidation));
                OnPropertyChanged(nameof(CanEnableAcceleration));
                OnPropertyChanged(nameof(CanResetFailureCache));
                OnPropertyChanged(nameof(PrimaryActionLabel));
            }
        }
    }

    public string CapabilityId => Capability.CapabilityId;

    public string DisplayName => Capability.DisplayName;

    public string Vendor => Capability.Vendor;

    public string BackendId => Capability.BackendId;

    /// <summary>
    /// A recorded result overrides the capability's status. For example, a capability reporting
    /// MissingDriverComponent with a passed result becomes Available, and with a failed result it
    /// becomes FailedValidation.
    /// </summary>
    public AccelerationStatus Status => ValidationResult is null
        ? Capability.Status
        : ValidationResult.Passed ? AccelerationStatus.Available : AccelerationStatus.FailedValidation;

    /// <summary>
    /// A failed result with a null or empty ErrorMessage gets the short sentence without a colon.
    /// Otherwise the message is appended after the display name.
    /// </summary>
    public string StatusSummary => ValidationResult is null
        ? Capability.StatusSummary
        : ValidationResult.Passed
            ? $"{DisplayName} validation passed; acceleration is ready."
            : string.IsNullOrEmpty(ValidationResult.ErrorMessage)
                ? $"{DisplayName} validation failed."
                : $"{DisplayName} validation failed: {ValidationResult.ErrorMessage}";

    /// <summary>
    /// BackendId is matched exactly and case-sensitively first. Only unmatched backends fall
    /// through to case-insensitive substring checks on CapabilityId, where "openvino" is tested
    /// before "qnn".
    /// </summary>
    public string ModelPathLabel => BackendId switch
    {
        "directml" => "Model path: ONNX/Sherpa only",
        "cuda" => "Model path: whisper.cpp",
        "vulkan" => "Model path: whisper.cpp",
        "cpu" => "Model path: whisper.cpp baseline",
        _ when CapabilityId.Contains("openvino", StringComparison.OrdinalIgnoreCase) => "Model path: ONNX evaluation",
        _ when CapabilityId.Contains("qnn", StringComparison.OrdinalIgnoreCase) => "Model path: ONNX/NPU evaluation",
        _ => "Model path: provider-specific"
    };

    public bool ShowModelPathLabel => BackendId != "cpu";
    public IReadOnlyList<string> Reasons => Capability.Reasons;
    public IReadOnlyList<string> MissingComponents => Capability.MissingComponents;
    public bool CanInstallFromApp => Capability.CanInstallFromApp;
    public bool RequiresAdmin => Capability.RequiresAdmin;
    public bool RequiresRestart => Capability.RequiresRestart;
    /// <summary>
    /// Being active takes priority over every status, so an active capability shows "Active" even
    /// if Status is FailedValidation.
    /// </summary>
    public string StatusLabel => IsActive ? "Active" : Status switch
    {
        AccelerationStatus.Available => "Ready",
        AccelerationStatus.InstalledButUnvalidated => "Needs speed check",
        AccelerationStatus.MissingAppComponent => "Available after download",
        AccelerationStatus.MissingDriverComponent => "Driver update required",
        AccelerationStatus.UnsupportedHardware => "Not supported by this device",
        AccelerationStatus.DisabledByPolicy => "Disabled by current settings",
        AccelerationStatus.FailedValidation => "Disabled for reliability",
        AccelerationStatus.EvaluationOnly => "Evaluation only",
        _ => "Unknown"
    };

    public HeroIconKind StatusIconKind => IsActive ? HeroIconKind.CheckBadge : Status switch
    {
        AccelerationStatus.Available => HeroIconKind.CheckBadge,
        AccelerationStatus.InstalledButUnvalidated => HeroIconKind.QuestionMarkCircle,
        AccelerationStatus.MissingAppComponent => HeroIconKind.ArrowDownTray,
        AccelerationStatus.MissingDriverComponent => HeroIconKind.ExclamationTriangle,
        AccelerationStatus.UnsupportedHardware => HeroIconKind.ExclamationTriangle,
        AccelerationStatus.DisabledByPolicy => HeroIconKind.Bolt,
        AccelerationStatus.FailedValidation => HeroIconKind.ExclamationTriangle,
        AccelerationStatus.EvaluationOnly => HeroIconKind.QuestionMarkCircle,
        _ => HeroIconKind.QuestionMarkCircle
    };

    /// <summary>
    /// At most one of these three flags is true. Active or Available counts as good, and a Status
    /// outside the listed values leaves all three false.
    /// </summary>
    public bool IsStatusGood => IsActive || Status == AccelerationStatus.Available;
    public bool IsStatusWarning => !IsActive && Status is AccelerationStatus.InstalledButUnvalidated or AccelerationStatus.MissingAppComponent or AccelerationStatus.DisabledByPolicy or AccelerationStatus.EvaluationOnly;
    public bool IsStatusBad => !IsActive && Status is AccelerationStatus.MissingDriverComponent or AccelerationStatus.UnsupportedHardware or AccelerationStatus.FailedValidation;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Only properties that read IsActive are raised here. CanRunValidation and
            // CanResetFailureCache do not depend on it.
            if (SetProperty(ref _isActive, value))
            {
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(StatusIconKind));
                OnPropertyChanged(nameof(IsStatusGood));
                OnPropertyChanged(nameof(IsStatusWarning));
                OnPropertyChanged(nameof(IsStatusBad));
                OnPropertyChanged(nameof(CanEnableAcceleration));
                OnPropertyChanged(nameof(PrimaryActionLabel));
            }
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ExpandToggleText));
            }
        }
    }

    public string ExpandToggleText => IsExpanded ? "Hide details" : "Details";
    public System.Windows.Input.ICommand ToggleExpandedCommand { get; }

    public bool HasValidationResult => ValidationResult is not null;
    public bool ValidationPassed => ValidationResult?.Passed ?? false;
    /// <summary>
    /// The fallback of true keeps a missing result from counting as a failure, even though
    /// HasValidationResult already guards that case.
    /// </summary>
    public bool ValidationFailed => HasValidationResult && !(ValidationResult?.Passed ?? true);

    /// <summary>
    /// The "g" format gives the short date and time in the current culture, for example "Validated
    /// in 840 ms on 3/4/2025 2:15 PM".
    /// </summary>
    public string ValidationTimingText => HasValidationResult
        ? $"Validated in {ValidationResult!.DurationMs} ms on {ValidationResult.ValidatedAt:g}"
        : string.Empty;

    public string? AdapterName => ValidationResult?.AdapterName;

    /// <summary>
    /// Any missing diagnostic field is printed as "unconfirmed" or "unknown" instead of being
    /// dropped. The whole text is null when there is no diagnostic, which makes
    /// HasRuntimeAdapterBinding false.
    /// </summary>
    public string? RuntimeAdapterBindingText => ValidationResult?.RuntimeAdapterDiagnostic is { } diagnostic
        ? $"Runtime adapter: {diagnostic.ResolvedDeviceName ?? "unconfirmed"} · ordinal {diagnostic.ResolvedGpuDeviceId?.ToString() ?? "unknown"} · VEN_{diagnostic.ResolvedVendorId ?? "unknown"} · DEV_{diagnostic.ResolvedDeviceId ?? "unknown"} ({diagnostic.BindingOutcome})"
        : null;

    public string? ProviderName => ValidationResult?.ProviderName;
    public string? ValidationErrorMessage => ValidationResult?.ErrorMessage;

    public bool HasAdapterName => !string.IsNullOrEmpty(AdapterName);
    public bool HasRuntimeAdapterBinding => !string.IsNullOrEmpty(RuntimeAdapterBindingText);
    public bool HasValidationError => !string.IsNullOrEmpty(ValidationErrorMessage);
    public bool HasMissingComponents => MissingComponents.Count > 0;

    public bool ShowAdminNotice => RequiresAdmin;
    public bool ShowRestartNotice => RequiresRestart;

    /// <summary>
    /// The cpu backend can never be validated or enabled from here, whatever its status.
    /// </summary>
    public bool CanRunValidation => BackendId != "cpu" && Status is AccelerationStatus.Available or AccelerationStatus.InstalledButUnvalidated or AccelerationStatus.FailedValidation;
    public bool CanEnableAcceleration => BackendId != "cpu" && Status == AccelerationStatus.Available && !IsActive;
    public bool CanShowDriverGuidance => Status == AccelerationStatus.MissingDriverComponent;
    /// <summary>
    /// True when either the effective status or the recorded result shows a failure.
    /// </summary>
    public bool CanResetFailureCache => Status == AccelerationStatus.FailedValidation || ValidationFailed;

    /// <summary>
    /// Arms are tried in order. Enabling wins first, so an inactive, available, non-cpu capability
    /// gets "Enable faster transcription". An active one falls through to "Re-test acceleration".
    /// MissingAppComponent without CanInstallFromApp reaches the CanRunValidation arm, which is
    /// false for that status, and ends at "No action".
    /// </summary>
    public string PrimaryActionLabel => Status switch
    {
        _ when CanEnableAcceleration => "Enable faster transcription",
        AccelerationStatus.MissingAppComponent when CanInstallFromApp && CapabilityId == "cuda-nvidia" => "Install CUDA acceleration pack",
        AccelerationStatus.MissingAppComponent when CanInstallFromApp => "Repair local acceleration files",
        AccelerationStatus.MissingDriverComponent => "View driver guidance",
        AccelerationStatus.DisabledByPolicy => "Disabled by power policy",
        AccelerationStatus.UnsupportedHardware => "Not supported",
        AccelerationStatus.EvaluationOnly => "Evaluation only",
        _ when CanRunValidation => "Re-test acceleration",
        _ => "No action"
    };

    /// <summary>
    /// CanInstallFromApp counts here even when the status is not MissingAppComponent.
    /// </summary>
    public bool HasPrimaryAction => CanRunValidation || CanShowDriverGuidance || CanInstallFromApp;

    /// <summary>
    /// Goes through the private setter so that all dependent notifications fire. The setter only
    /// notifies when the new result differs from the current one.
    /// </summary>
    public void UpdateValidationResult(BackendValidationResult validationResult)
        => ValidationResult = validationResult;
}
