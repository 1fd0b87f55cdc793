using System.Diagnostics;
using System.Windows.Input;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Hardware;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class MainViewModel : IOnboardingHostContext
{
    private ModelManager? _modelManager;
    private IHardwareService? _hardwareService;
    private IMetricsRecorder? _metricsRecorder;
    private HardwareInfo? _hardwareInfo;
    private ModelMetadata? _recommendedModel;
    private ModelSelectionDecision? _lastAutomaticDecision;
    private readonly Dictionary<string, string> _unavailableModels = new(StringComparer.OrdinalIgnoreCase);
    private string _modelStatus = string.Empty;
    private double _downloadProgress;
    private string? _downloadingModelId;
    private string? _deletingModelId;
    private CancellationTokenSource? _downloadCancellation;

    public ICommand DownloadModelCommand { get; private set; } = null!;
    public ICommand CancelModelDownloadCommand { get; private set; } = null!;
    public ICommand ImportModelCommand { get; private set; } = null!;
    public ICommand DeleteModelCommand { get; private set; } = null!;
    public ICommand OpenModelsFolderCommand { get; private set; } = null!;
    public ICommand KeepCurrentModelCommand { get; private set; } = null!;
    public ICommand SwitchToRecommendedModelCommand { get; private set; } = null!;

    partial void InitializeModelCommands()
    {
        DownloadModelCommand = new RelayCommand(() => _ = DownloadSelectedModelAsync(), () => SelectedModel != null && !IsDownloading);
        CancelModelDownloadCommand = new RelayCommand(() => _downloadCancellation?.Cancel(), () => IsDownloading);
        ImportModelCommand = new RelayCommand(() => _ = ImportSelectedModelAsync(), () => SelectedModel != null && !IsDownloading);
        DeleteModelCommand = new RelayCommand(DeleteSelectedModel, () => SelectedModel is { } model && _modelManager?.CanDeleteModel(model) == true);
        OpenModelsFolderCommand = new RelayCommand(OpenModelsFolder, () => !string.IsNullOrWhiteSpace(GetSelectedModelPath()));
        KeepCurrentModelCommand = new RelayCommand(KeepCurrentModel);
        SwitchToRecommendedModelCommand = new RelayCommand(
            () => { if (RecommendedModel is { } model) SelectModelFromUser(model); },
            () => RecommendedModel != null);
    }

    /// <summary>Joins the model manager, hardware detection and metrics once background start-up has them.</summary>
    public void Initialize(ModelManager modelManager, IHardwareService? hardwareService, IMetricsRecorder? metricsRecorder)
    {
        _modelManager = modelManager ?? throw new ArgumentNullException(nameof(modelManager));
        _hardwareService = hardwareService;
        _metricsRecorder = metricsRecorder;

        if (!string.IsNullOrWhiteSpace(Settings.ActiveModelId)
            && _modelManager.AvailableModels.FirstOrDefault(m => string.Equals(m.Id, Settings.ActiveModelId, StringComparison.OrdinalIgnoreCase)) is { } saved)
        {
            _modelManager.ActiveModel = saved;
        }

        _modelManager.ActiveModelChanged += (_, _) => RaiseModelStateChanged();
        if (HardwareInfo == null && _hardwareService != null)
            HardwareInfo = _hardwareService.GetHardwareInfo();
        else if (HardwareInfo != null)
            RecommendedModel = _modelManager.GetRecommendedModel(HardwareInfo);

        OnPropertyChanged(nameof(AvailableModels));
        RaiseModelStateChanged();
    }

    public IEnumerable<ModelMetadata> AvailableModels => _modelManager?.AvailableModels ?? Array.Empty<ModelMetadata>();

    public ModelMetadata? SelectedModel => _modelManager?.ActiveModel;

    public ModelMetadata? RecommendedModel
    {
        get => _recommendedModel;
        private set => SetProperty(ref _recommendedModel, value);
    }

    public HardwareInfo? HardwareInfo
    {
        get => _hardwareInfo;
        set
        {
            if (SetProperty(ref _hardwareInfo, value))
            {
                RecommendedModel = value != null ? _modelManager?.GetRecommendedModel(value) : null;
                Settings.LastRecommendedModelId = RecommendedModel?.Id ?? Settings.LastRecommendedModelId;
            }
        }
    }

    public ModelSelectionMode ModelSelectionMode
    {
        get => Settings.ModelSelectionMode;
        private set
        {
            if (Settings.ModelSelectionMode == value)
                return;

            Settings.ModelSelectionMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsAutomaticModelSelection));
            OnPropertyChanged(nameof(AutomaticModelSelectionReason));
        }
    }

    public bool IsAutomaticModelSelection => ModelSelectionMode == ModelSelectionMode.Auto;

    public string AutomaticModelSelectionReason =>
        IsAutomaticModelSelection
            ? _lastAutomaticDecision?.Reasons.FirstOrDefault() ?? "Lorsabex picks the model that fits this PC."
            : "You chose this model.";

    public ModelDownloadPolicy ModelDownloadPolicy => Settings.ModelDownloadPolicy;

    public bool ModelOverrideLocked => Settings.ModelOverrideLocked;

    public string ModelStatus
    {
        get => _modelStatus;
        private set => SetProperty(ref _modelStatus, value);
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => SetProperty(ref _downloadProgress, value);
    }

    public bool IsDownloading => _downloadingModelId != null;
    public bool IsSelectedModelDownloading => IsDownloading && string.Equals(_downloadingModelId, SelectedModel?.Id, StringComparison.OrdinalIgnoreCase);
    public bool IsDeletingModel => _deletingModelId != null;
    public bool IsSelectedModelDeleting => IsDeletingModel && string.Equals(_deletingModelId, SelectedModel?.Id, StringComparison.OrdinalIgnoreCase);

    public ModelPathSource? SelectedModelPathSource =>
        SelectedModel is { } model ? _modelManager?.GetModelPathResolution(model.Id)?.Source : null;

    private ModelPerformanceCooldownRecord? ActivePerformanceCooldown =>
        SelectedModel is { } model && !Settings.ModelOverrideLocked
            ? Settings.ModelPerformanceCooldowns.LastOrDefault(record =>
                string.Equals(record.ModelId, model.Id, StringComparison.OrdinalIgnoreCase)
                && record.CooldownUntilUtc > DateTimeOffset.UtcNow)
            : null;

    public bool HasModelPerformanceWarning => ActivePerformanceCooldown != null;

    public string ModelPerformanceWarningText => ActivePerformanceCooldown?.Reason ?? string.Empty;

    public string GetSelectedModelPath() =>
        SelectedModel is { } model ? _modelManager?.GetModelPath(model.Id) ?? string.Empty : string.Empty;

    public ModelSelectionDecision EvaluateAutomaticModelSelection()
    {
        if (_modelManager == null || HardwareInfo == null)
            return new ModelSelectionDecision { Reasons = ["Hardware detection has not finished yet."] };

        _lastAutomaticDecision = _modelManager.EvaluateAutomaticSelection(
            HardwareInfo,
            new AutoModelSelectionSettings
            {
                Mode = Settings.ModelSelectionMode,
                Priority = Settings.AutoModelPriority,
                DownloadPolicy = Settings.ModelDownloadPolicy
            },
            Settings.PreferredTranscriptionLanguageCode,
            _unavailableModels.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(AutomaticModelSelectionReason));
        return _lastAutomaticDecision;
    }

    public void SelectModel(ModelMetadata model, ModelSelectionMode mode, string? message = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ModelSelectionMode = mode;
        Settings.ActiveModelId = model.Id;
        if (mode == ModelSelectionMode.Auto)
            Settings.LastAutoSetupModelId = model.Id;
        if (_modelManager != null)
            _modelManager.ActiveModel = model;
        if (!string.IsNullOrWhiteSpace(message))
            ModelStatus = message;
        RaiseModelStateChanged();
    }

    public void SelectModelFromUser(ModelMetadata model)
    {
        SelectModel(model, ModelSelectionMode.Manual);
        SaveSettings();
    }

    public void SelectModelFromAutoSetup(ModelMetadata? model)
    {
        if (model == null)
            return;

        SelectModel(model, ModelSelectionMode.Auto);
        SaveSettings();
    }

    public void SetAutomaticModelSelectionEnabled(bool enabled)
    {
        ModelSelectionMode = enabled ? ModelSelectionMode.Auto : ModelSelectionMode.Manual;
        if (enabled && EvaluateAutomaticModelSelection().SelectedModel is { } model)
            SelectModel(model, ModelSelectionMode.Auto);
        SaveSettings();
    }

    /// <summary>Remembers that <paramref name="modelId"/> could not be used, so automatic selection skips it.</summary>
    public void MarkModelUnavailable(string modelId, string message)
    {
        _unavailableModels[modelId] = message;
        ModelStatus = message;
    }

    public void RegisterAutomaticModelFailure(ModelMetadata model, string message)
    {
        ArgumentNullException.ThrowIfNull(model);
        MarkModelUnavailable(model.Id, message);
        if (IsAutomaticModelSelection)
            FailAutoSetup(message);
    }

    public void RefreshModelStatus()
    {
        var model = SelectedModel;
        if (model == null || _modelManager == null)
            ModelStatus = "No model selected";
        else if (_unavailableModels.TryGetValue(model.Id, out var reason))
            ModelStatus = reason;
        else if (_modelManager.IsModelAvailable(model))
            ModelStatus = "Installed";
        else if (_modelManager.IsModelUpdateAvailable(model))
            ModelStatus = "Update available";
        else
            ModelStatus = "Not installed";

        OnPropertyChanged(nameof(SelectedModelPathSource));
    }

    private void RaiseModelStateChanged()
    {
        OnPropertyChanged(nameof(SelectedModel));
        OnPropertyChanged(nameof(IsSelectedModelDownloading));
        OnPropertyChanged(nameof(IsSelectedModelDeleting));
        OnPropertyChanged(nameof(HasModelPerformanceWarning));
        OnPropertyChanged(nameof(ModelPerformanceWarningText));
        RefreshModelStatus();
    }

    private async Task DownloadSelectedModelAsync()
    {
        if (SelectedModel is not { } model || _modelManager == null)
            return;

        await RunModelTransferAsync(model, (progress, ct) => _modelManager.EnsureModelAvailableAsync(model, progress, ct));
    }

    private async Task ImportSelectedModelAsync()
    {
        if (SelectedModel is not { } model || _modelManager == null)
            return;

        var dialog = new Microsoft.Win32.OpenFileDialog { Title = $"Import {model.DisplayName}", CheckFileExists = true };
        if (dialog.ShowDialog() != true)
            return;

        await RunModelTransferAsync(model, (progress, ct) => _modelManager.ImportModelAsync(model, dialog.FileName, progress, ct), import: true);
    }

    private async Task RunModelTransferAsync(ModelMetadata model, Func<IProgress<double>, CancellationToken, Task<string?>> transfer, bool import = false)
    {
        _downloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(ShutdownToken);
        _downloadingModelId = model.Id;
        DownloadProgress = 0;
        ModelStatus = import ? "Importing..." : "Downloading...";
        RaiseTransferStateChanged();
        try
        {
            var progress = new Progress<double>(value => DownloadProgress = Math.Clamp(value, 0, 1) * 100);
            string? path = await transfer(progress, _downloadCancellation.Token);
            _unavailableModels.Remove(model.Id);
            ModelStatus = path != null ? "Installed" : "Not installed";
        }
        catch (OperationCanceledException)
        {
            ModelStatus = "Download cancelled";
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[MainViewModel] Model '{model.Id}' transfer failed: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning);
            ModelStatus = !import ? "Download failed" : ex switch
            {
                InvalidDataException => "Import verification failed",
                FileNotFoundException => "Missing file",
                _ => "Import failed"
            };
        }
        finally
        {
            _downloadingModelId = null;
            _downloadCancellation.Dispose();
            _downloadCancellation = null;
            RaiseTransferStateChanged();
            OnPropertyChanged(nameof(SelectedModelPathSource));
        }
    }

    private void RaiseTransferStateChanged()
    {
        OnPropertyChanged(nameof(IsDownloading));
        OnPropertyChanged(nameof(IsSelectedModelDownloading));
        CommandManager.InvalidateRequerySuggested();
    }

    private void DeleteSelectedModel()
    {
        if (SelectedModel is not { } model || _modelManager == null)
            return;

        _deletingModelId = model.Id;
        ModelStatus = "Deleting...";
        OnPropertyChanged(nameof(IsDeletingModel));
        OnPropertyChanged(nameof(IsSelectedModelDeleting));
        var deleted = false;
        try
        {
            deleted = _modelManager.DeleteModel(model);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DebugLog.Log($"[MainViewModel] Model '{model.Id}' could not be deleted: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning);
        }
        finally
        {
            _deletingModelId = null;
            OnPropertyChanged(nameof(IsDeletingModel));
            OnPropertyChanged(nameof(IsSelectedModelDeleting));
            RefreshModelStatus();
        }

        if (!deleted)
            ModelStatus = "Delete failed";
    }

    private void OpenModelsFolder()
    {
        string path = GetSelectedModelPath();
        string? folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    private void KeepCurrentModel()
    {
        Settings.ModelOverrideLocked = true;
        Settings.LastModelMismatchWarningDismissedAt = DateTime.UtcNow;
        SaveSettings();
        OnPropertyChanged(nameof(ModelOverrideLocked));
        OnPropertyChanged(nameof(HasModelPerformanceWarning));
        OnPropertyChanged(nameof(ModelPerformanceWarningText));
    }
}
