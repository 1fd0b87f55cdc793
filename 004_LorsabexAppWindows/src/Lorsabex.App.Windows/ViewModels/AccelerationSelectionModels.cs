using Lorsabex.App.Windows.Controls;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class AccelerationCapabilityViewModel : ViewModelBase
{
    private bool _isExpanded;
    private bool _isActive;
    private BackendValidationResult? _validationResult;

    public AccelerationCapabilityViewModel(AccelerationCapability capability, BackendValidationResult? validationResult)
    {
        Capability = capability;
        ValidationResult = validationResult;
        ToggleExpandedCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    public AccelerationCapability Capability { get; }

    public BackendValidationResult? ValidationResult
    {
        get => _validationResult;
        private set
        {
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

    public AccelerationStatus Status => ValidationResult is null
        ? Capability.Status
        : ValidationResult.Passed ? AccelerationStatus.Ready : AccelerationStatus.Broken;

    public string StatusSummary => ValidationResult is null
        ? Capability.StatusSummary
        : ValidationResult.Passed
            ? $"{DisplayName} validation passed; acceleration is ready."
            : string.IsNullOrEmpty(ValidationResult.ErrorMessage)
                ? $"{DisplayName} validation failed."
                : $"{DisplayName} validation failed: {ValidationResult.ErrorMessage}";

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
    public string StatusLabel => IsActive ? "Active" : Status switch
    {
        AccelerationStatus.Ready => "Ready",
        AccelerationStatus.NeedsValidation => "Needs speed check",
        AccelerationStatus.DownloadRequired => "Available after download",
        AccelerationStatus.DriverUpdateRequired => "Driver update required",
        AccelerationStatus.UnsupportedDevice => "Not supported by this device",
        AccelerationStatus.DisabledByPolicy => "Disabled by current settings",
        AccelerationStatus.Broken => "Disabled for reliability",
        AccelerationStatus.Evaluation => "Evaluation only",
        _ => "Unknown"
    };

    public HeroIconKind StatusIconKind => IsActive ? HeroIconKind.CheckBadge : Status switch
    {
        AccelerationStatus.Ready => HeroIconKind.CheckBadge,
        AccelerationStatus.NeedsValidation => HeroIconKind.QuestionMarkCircle,
        AccelerationStatus.DownloadRequired => HeroIconKind.ArrowDownTray,
        AccelerationStatus.DriverUpdateRequired => HeroIconKind.ExclamationTriangle,
        AccelerationStatus.UnsupportedDevice => HeroIconKind.ExclamationTriangle,
        AccelerationStatus.DisabledByPolicy => HeroIconKind.Bolt,
        AccelerationStatus.Broken => HeroIconKind.ExclamationTriangle,
        AccelerationStatus.Evaluation => HeroIconKind.QuestionMarkCircle,
        _ => HeroIconKind.QuestionMarkCircle
    };

    public bool IsStatusGood => IsActive || Status == AccelerationStatus.Ready;
    public bool IsStatusWarning => !IsActive && Status is AccelerationStatus.NeedsValidation or AccelerationStatus.DownloadRequired or AccelerationStatus.DisabledByPolicy or AccelerationStatus.Evaluation;
    public bool IsStatusBad => !IsActive && Status is AccelerationStatus.DriverUpdateRequired or AccelerationStatus.UnsupportedDevice or AccelerationStatus.Broken;

    public bool IsActive
    {
        get => _isActive;
        set
        {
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
    public bool ValidationFailed => HasValidationResult && !(ValidationResult?.Passed ?? true);

    public string ValidationTimingText => HasValidationResult
        ? $"Validated in {ValidationResult!.DurationMs} ms on {ValidationResult.ValidatedAt:g}"
        : string.Empty;

    public string? AdapterName => ValidationResult?.AdapterName;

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

    public bool CanRunValidation => BackendId != "cpu" && Status is AccelerationStatus.Ready or AccelerationStatus.NeedsValidation or AccelerationStatus.Broken;
    public bool CanEnableAcceleration => BackendId != "cpu" && Status == AccelerationStatus.Ready && !IsActive;
    public bool CanShowDriverGuidance => Status == AccelerationStatus.DriverUpdateRequired;
    public bool CanResetFailureCache => Status == AccelerationStatus.Broken || ValidationFailed;

    public string PrimaryActionLabel => Status switch
    {
        _ when CanEnableAcceleration => "Enable faster transcription",
        AccelerationStatus.DownloadRequired when CanInstallFromApp && CapabilityId == "cuda-nvidia" => "Install CUDA acceleration pack",
        AccelerationStatus.DownloadRequired when CanInstallFromApp => "Repair local acceleration files",
        AccelerationStatus.DriverUpdateRequired => "View driver guidance",
        AccelerationStatus.DisabledByPolicy => "Disabled by power policy",
        AccelerationStatus.UnsupportedDevice => "Not supported",
        AccelerationStatus.Evaluation => "Evaluation only",
        _ when CanRunValidation => "Re-test acceleration",
        _ => "No action"
    };

    public bool HasPrimaryAction => CanRunValidation || CanShowDriverGuidance || CanInstallFromApp;

    public void UpdateValidationResult(BackendValidationResult validationResult)
        => ValidationResult = validationResult;
}
