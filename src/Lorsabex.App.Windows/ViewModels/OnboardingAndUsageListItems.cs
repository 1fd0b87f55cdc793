/*
 * Supplies the small view-model and record types behind the onboarding and usage screens.
 * Onboarding step items work out their status from the current step they are given. Device options
 * show selection and default status for capture endpoints, which a provider lists through NAudio.
 * A host context wraps MainViewModel and passes on its property-change notifications under its own
 * name. The usage records carry labels, icons and heatmap cells for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Views;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// State changes only through Refresh, because every setter is private; each setter also raises
/// change events for the derived properties that depend on it.
/// </summary>
public sealed class OnboardingStepItem : ViewModelBase
{
    private bool _isActive;
    private bool _isComplete;
    private bool _isSkipped;

    public OnboardingStepItem(OnboardingStep step, string label)
    {
        Step = step;
        Label = label;
    }

    public OnboardingStep Step { get; }

    public string Label { get; }

    /// <summary>
    /// A skipped step always shows Clock, because Refresh forces IsComplete to false whenever the
    /// step is skipped.
    /// </summary>
    public HeroIconKind IconKind => IsComplete ? HeroIconKind.CheckBadge : HeroIconKind.Clock;

    /// <summary>
    /// The order of checks sets the priority: Skipped, then Complete, then Current. A step that is
    /// both current and complete shows "Complete".
    /// </summary>
    public string StatusText =>
        IsSkipped
            ? "Skipped"
            : IsComplete
                ? "Complete"
                : IsActive
                    ? "Current"
                    : "Pending";

    public bool IsActive
    {
        get => _isActive;
        private set
        {
            if (_isActive == value)
            {
                return;
            }
            _isActive = value;
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public bool IsComplete
    {
        get => _isComplete;
        private set
        {
            if (_isComplete == value)
            {
                return;
            }
            _isComplete = value;
            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(IconKind));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public bool IsSkipped
    {
        get => _isSkipped;
        private set
        {
            if (_isSkipped == value)
            {
                return;
            }
            _isSkipped = value;
            OnPropertyChanged(nameof(IsSkipped));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// Works out all three flags from the step's place in the enum order. For example, with
    /// currentStep as the third step, the first two steps become complete even when isComplete is
    /// false, and only the third becomes active.
    /// </summary>
    public void Refresh(OnboardingStep currentStep, bool isComplete, bool isSkipped = false)
    {
        IsActive = Step == currentStep;
        IsSkipped = isSkipped;
        // Skipping takes priority over both the explicit flag and the ordering, so a skipped
        // earlier step is never marked complete.
        IsComplete = !isSkipped && (isComplete || Step < currentStep);
    }
}

public sealed class OnboardingDeviceOption : ViewModelBase
{
    private bool _isSelected;

    public OnboardingDeviceOption(string id, string name, string description, bool isSelected)
    {
        Id = id;
        Name = name;
        Description = description;
        _isSelected = isSelected;
    }

    public string Id { get; }

    public string Name { get; }

    public string Description { get; }

    /// <summary>
    /// Depends only on the description text. The provider's "Default communications input" matches
    /// this, while "Audio input" does not.
    /// </summary>
    public bool IsPreferred =>
        Description.StartsWith("Default", StringComparison.OrdinalIgnoreCase);

    public bool IsSelected
    {
        get => _isSelected;
        // The setter is public and clears no other option, so any one-at-a-time selection across a
        // list has to be handled by the caller.
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// A selected device shows "Selected" even when it is also the preferred one.
    /// </summary>
    public string StatusText =>
        IsSelected
            ? "Selected"
            : IsPreferred
                ? "Default"
                : "Available";
}

internal sealed record OnboardingMicrophoneDevice(
    string Id,
    string Name,
    string Description);

internal sealed class WindowsOnboardingMicrophoneDeviceProvider : IOnboardingMicrophoneDeviceProvider
{
    public IReadOnlyList<OnboardingMicrophoneDevice> GetActiveInputDevices()
    {
        // The enumerator is disposed when the method returns, so the device list must be fully
        // built before then.
        using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        var defaultId = string.Empty;
        // If looking up the default capture endpoint throws, defaultId keeps its initial value and
        // the method still goes on to list devices.
        try
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(
                NAudio.CoreAudioApi.DataFlow.Capture,
                NAudio.CoreAudioApi.Role.Communications);
            defaultId = defaultDevice.ID;
        }
        catch
        {
            // A missing default endpoint still leaves the active endpoint list usable.
        }

        // Lists only active capture endpoints. ToList runs the query while the enumerator is still
        // alive, so callers get a finished list.
        return enumerator
            .EnumerateAudioEndPoints(
                NAudio.CoreAudioApi.DataFlow.Capture,
                NAudio.CoreAudioApi.DeviceState.Active)
            .Select(device => new OnboardingMicrophoneDevice(
                device.ID,
                device.FriendlyName,
                device.ID == defaultId ? "Default communications input" : "Audio input"))
            .ToList();
    }
}

/// <summary>
/// Gives onboarding a narrow view of MainViewModel. Every member passes straight through, so values
/// are always current and never cached.
/// </summary>
internal sealed class MainViewModelOnboardingHostContext : IOnboardingHostContext
{
    private readonly MainViewModel _mainViewModel;

    public MainViewModelOnboardingHostContext(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        // Each notification is raised again with this context as the sender and the same property
        // name. This works because the passed-through properties share their names with
        // MainViewModel's.
        _mainViewModel.PropertyChanged += (_, e) => PropertyChanged?.Invoke(this, e);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public AppSettings Settings => _mainViewModel.Settings;
    public ModelMetadata RecommendedModel => _mainViewModel.RecommendedModel;
    public ModelMetadata? SelectedModel => _mainViewModel.SelectedModel;
    public string ModelStatus => _mainViewModel.ModelStatus;
    public string Status => _mainViewModel.Status;
    public double DownloadProgress => _mainViewModel.DownloadProgress;
    public bool IsSelectedModelDownloading => _mainViewModel.IsSelectedModelDownloading;
    public HotkeyShortcut ActivationHotkey => _mainViewModel.ActivationHotkey;
    public ICommand DownloadModelCommand => _mainViewModel.DownloadModelCommand;
    public ICommand CancelModelDownloadCommand => _mainViewModel.CancelModelDownloadCommand;
    public ICommand ImportModelCommand => _mainViewModel.ImportModelCommand;

    public string? GetSelectedModelPath()
    {
        return _mainViewModel.GetSelectedModelPath();
    }

    public void SaveSettings()
    {
        _mainViewModel.SaveSettings();
    }
}

public sealed record UsageMetricOption(UsageMetric Value, string Label)
{
    /// <summary>
    /// Any UsageMetric value not listed falls back to the Signal icon.
    /// </summary>
    public HeroIconKind Icon => Value switch
    {
        UsageMetric.Duration => HeroIconKind.Clock,
        UsageMetric.Words => HeroIconKind.DocumentText,
        UsageMetric.Sessions => HeroIconKind.Microphone,
        UsageMetric.TimeSaved => HeroIconKind.Bolt,
        _ => HeroIconKind.Signal
    };

    /// <summary>
    /// For example, a Label of "Words" gives "Show words".
    /// </summary>
    public string SelectorAutomationName => $"Show {Label.ToLowerInvariant()}";

    public override string ToString() => Label;
}

/// <summary>
/// ToString returns Label, so controls that show the item as text display the label rather than the
/// record's default text.
/// </summary>
public sealed record UsageYearOption(int Value, string Label)
{
    public override string ToString() => Label;
}

public sealed record UsageRecapListItem(
    UsageRecapPeriod Period,
    string Title,
    string Subtitle);

public sealed record YearHeatmapCell(
    DateTime? Date,
    int ActivityLevel,
    bool IsUnavailable,
    bool IsToday,
    string AccessibleLabel)
{
    /// <summary>
    /// Inverse of IsUnavailable, kept as a separate property so bindings can use a positive flag.
    /// </summary>
    public bool IsAvailable => !IsUnavailable;
}

/// <summary>
/// WeekdayLabel can be null, but AccessibleWeekday is always required.
/// </summary>
public sealed record YearHeatmapRow(
    string? WeekdayLabel,
    string AccessibleWeekday,
    IReadOnlyList<YearHeatmapCell> Cells);
