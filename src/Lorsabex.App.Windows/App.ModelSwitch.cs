/*
 * Handles two steps of changing what the app transcribes with. Switching models reuses the running
 * engine when the loaded artifact already matches the new model, and only the session settings and
 * UI status change. Otherwise it hands off to a full scheduled switch. Backend validation runs a
 * smoke check for a CUDA or Vulkan whisper-cpp choice that has no validation result yet. It
 * returns a copied startup result that either confirms that backend or moves everything to CPU.
 */
using NAudio.Wasapi.CoreAudioApi;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Asr = Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Dictation;
using H.NotifyIcon;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Startup;
using Lorsabex.App.Windows.Windows;
using Lorsabex.App.Windows.ViewModels;
using System.Windows;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows;

public partial class App : System.Windows.Application
{
    private async Task SwitchModelAsync(ModelMetadata model)
    {
        // The engine is kept only when a session exists and its loaded artifact is the same as the
        // requested model; any other case, including no session, goes through the full scheduled
        // switch.
        if (_dictationSession is null || !ModelArtifactIdentity.IsSame(_loadedModelArtifact, model))
        {
            ScheduleActiveModelSwitch(model);
            return;
        }

        // The engine is not reloaded, so the engine id that is actually running wins; the model's
        // own engine id is used only when none is recorded.
        var reloadedEngineId = _loadedEngineId ?? model.EngineId;
        _dictationSession.UpdateSessionConfig(new AsrSessionConfig
        {
            EngineId = reloadedEngineId,
            ModelName = model.DisplayName,
            Language = ResolveSessionLanguage(model, reloadedEngineId),
            DictionaryLanguageCode = ResolveDictionaryLanguage(model),
            BackendId = _activeBackendId,
            AccelerationPreference = (_settings?.AccelerationPreference ?? AccelerationPreference.Automatic).ToString(),
            AccelerationAnalysisPending = _accelerationAnalysisPending
        });
        DebugLog.Log($"[App] Updated session language without reloading engine: model={model.Id}; engine={reloadedEngineId}");
        await Dispatcher.InvokeAsync(() =>
        {
            // Other status text, such as an error or loading message, is left alone unless the
            // engine reports Ready.
            if (_dictationSession.EngineState == AsrEngineState.Ready)
            {
                _viewModel.Status = "Ready";
            }
            UpdateTrayStatus();
        });
    }

    private async Task<AccelerationStartupResult> ValidateSelectedAcceleratedBackendAsync(
        AccelerationStartupResult result,
        ModelMetadata activeModel,
        IAccelerationOrchestrator orchestrator,
        string? modelPath,
        CancellationToken ct)
    {
        // Only whisper-cpp with a selected cuda or vulkan decision gets this extra check; every
        // other engine or backend returns the result unchanged.
        if (!string.Equals(activeModel.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase)
            || result.SelectedBackendDecision is not
            {
                BackendId:
                "cuda" or
                "vulkan"
            } selectedDecision)
        {
            return result;
        }

        var capabilityId = BackendRuntimePerformanceWatchdog.ToCapabilityId(selectedDecision.BackendId);
        // A backend with no capability mapping, or one already validated during startup, is not
        // run a second time.
        if (capabilityId is null || result.ValidationResults.ContainsKey(capabilityId))
        {
            return result;
        }

        var validation = await orchestrator
            .RunValidationAsync(capabilityId, modelPath, ct)
            .ConfigureAwait(false);
        // The result's map is copied into a new case-insensitive dictionary, so the incoming
        // result stays unmodified and both returned records carry the merged copy.
        var validationMap = result.ValidationResults.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.OrdinalIgnoreCase);
        validationMap[capabilityId] = validation;
        TrackTelemetry(new ValidationTelemetryScope { validation = validation, result = result }.TrackValidationAsync);

        if (validation.Passed)
        {
            // On a pass, the selected decision is kept and the validated backend is recorded as
            // the one actually running.
            return result with
            {
                ValidationResults = validationMap,
                RuntimeActualBackendId = selectedDecision.BackendId,
                SelectionEvidence = new BackendSelectionEvidence
                {
                    CapabilityId = capabilityId,
                    ValidationPassed = true,
                    ValidationStage = validation.ValidationStage,
                    ValidatedAt = validation.ValidatedAt,
                    ProviderName = validation.ProviderName
                }
            };
        }

        // A validation without an error message still gets a reason, for example "vulkan smoke
        // validation failed; using CPU."
        var reason = validation.ErrorMessage ?? $"{selectedDecision.BackendId} smoke validation failed; using CPU.";
        // An interrupted lifecycle counts as a skip rather than a backend fault: no failure record
        // is written, the reason goes to SkipReasons instead of FailureReasons, and the dashboard
        // reports acceleration as disabled.
        var lifecycleFallback = validation.FailureCategory == BackendValidationFailureCategory.LifecycleInterrupted;
        if (!lifecycleFallback)
        {
            RecordBackendFailure(new BackendFailureRecord
            {
                CapabilityId = capabilityId,
                BackendId = selectedDecision.BackendId,
                FailedAt = DateTimeOffset.UtcNow,
                ErrorMessage = reason,
                Context = new Dictionary<string, string>
                {
                    ["modelId"] = activeModel.Id,
                    ["engineId"] = activeModel.EngineId,
                    ["validationStage"] = validation.ValidationStage.ToString(),
                    ["failureCategory"] = validation.FailureCategory.ToString()
                }
            });
        }
        // On failure, every backend id field in the result is set to cpu, so the decision,
        // selection and runtime all agree.
        var cpuFallback = AppStartupPolicy.BuildCpuDecision(activeModel, reason);
        return result with
        {
            ValidationResults = validationMap,
            SelectedBackendDecision = cpuFallback,
            SelectedBackendId = "cpu",
            RuntimeActualBackendId = "cpu",
            ActiveBackendId = "cpu",
            SelectionEvidence = new BackendSelectionEvidence
            {
                CapabilityId = capabilityId,
                ValidationPassed = false,
                ValidationStage = validation.ValidationStage,
                ValidatedAt = validation.ValidatedAt,
                ProviderName = validation.ProviderName
            },
            UsedFallback = true,
            SkipReasons = lifecycleFallback
                ? result.SkipReasons.Concat([reason]).ToList()
                : result.SkipReasons,
            FailureReasons = lifecycleFallback
                ? result.FailureReasons
                : result.FailureReasons.Concat([reason]).ToList(),
            DashboardSummary = lifecycleFallback
                ? "CPU transcription is ready. Acceleration is currently disabled."
                : "CPU transcription is ready. Acceleration validation failed and CPU fallback is active."
        };
    }
}
