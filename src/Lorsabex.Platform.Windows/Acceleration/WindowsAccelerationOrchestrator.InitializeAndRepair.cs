/*
 * Builds an acceleration startup report and repairs acceleration components. InitializeAsync takes
 * one inventory snapshot and derives policy decisions from it. Outside diagnostics-only mode it
 * then runs DirectML validation and backend selection; in that mode it merges cached validation
 * results and keeps CPU. Both paths log the assembled result before returning it. RepairAsync
 * checks feature flags and component availability, repairs the first catalog component for the
 * capability, rereads the runtime inventory and reruns validation. Success follows validation
 * rather than installation, and only cancellation escapes as an exception.
 */
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    public async Task<AccelerationStartupResult> InitializeAsync(
        AccelerationStartupMode mode,
        CancellationToken ct = default)
    {
        var startedAt = DateTimeOffset.UtcNow;
        // Keys compare case-insensitively, so backend ids differing only by case share one entry.
        // This dictionary is filled in place by the validation helper or by the cached merge, and
        // the same instance becomes the result's ValidationResults.
        var validationResults = new Dictionary<string, BackendValidationResult>(StringComparer.OrdinalIgnoreCase);
        // Helpers append to this list and failureReasons below during validation and selection,
        // and the same list instances are handed to the result and the dashboard summary.
        var skipReasons = new List<string>();
        var failureReasons = new List<string>();
        DebugLog.LogDiagnostic(
            "acceleration_inventory_started",
            $"[AccelerationOrchestrator] Starting {mode} acceleration inventory.",
            LogSeverity.Info,
            LogCategory.System,
            component: "AccelerationOrchestrator");

        // The snapshot is taken once and reused for the log line, the policy decisions,
        // validation, selection and the result, so every part reports the same hardware and
        // runtime state.
        var inventory = BuildInventorySnapshot();
        DebugLog.LogDiagnostic(
            "acceleration_inventory_completed",
            $"[AccelerationOrchestrator] Inventory complete: DirectML={HasDirectMlRuntime(inventory.Runtime)}, " +
            $"ORT_DML={inventory.Runtime.OnnxRuntimeDirectMlPackagePresent}, Vulkan={inventory.Runtime.SystemVulkanPresent}, CUDA={inventory.Runtime.NvCudaPresent}.",
            LogSeverity.Info,
            LogCategory.System,
            component: "AccelerationOrchestrator");
        // Policy decisions are built in both modes, but the result keeps only each entry's
        // Decision.
        var policyDecisions = BuildPolicyDecisions(inventory);

        if (mode != AccelerationStartupMode.DiagnosticsOnly)
        {
            // Validation has to finish before selection because selection receives its outcome.
            // Both calls record their reasons in the shared lists.
            var directMlValidation = await ResolveDirectMlValidationAsync(mode, inventory, validationResults, skipReasons, ct).ConfigureAwait(false);
            var selection = await SelectStartupBackendAsync(mode, inventory, directMlValidation, skipReasons, failureReasons, ct).ConfigureAwait(false);

            // UsedFallback is true only when the selection ends on "cpu" after a different backend
            // was requested. For example, requested "directml" and selected "cpu" gives true,
            // while requested "cpu" and selected "cpu" gives false.
            var result = new AccelerationStartupResult
            {
                Mode = mode,
                StartedAt = startedAt,
                CompletedAt = DateTimeOffset.UtcNow,
                FeatureFlags = _featureFlags,
                Preference = _startupPreference,
                Hardware = inventory.Hardware,
                Runtime = inventory.Runtime,
                ModelSourceContext = _modelSourceContext,
                Capabilities = inventory.Capabilities,
                ValidationResults = validationResults,
                ModelLoadProbe = selection.ModelLoadProbe,
                SelectedBackendDecision = selection.Decision,
                RequestSource = GetRequestSource(),
                SelectionEvidence = BuildSelectionEvidence(selection.Decision.BackendId, validationResults),
                RequestedBackendId = selection.RequestedBackendId,
                SelectedBackendId = selection.Decision.BackendId,
                ActiveBackendId = selection.Decision.BackendId,
                UsedFallback = selection.Decision.BackendId == "cpu" && selection.RequestedBackendId != "cpu",
                SkipReasons = skipReasons,
                FailureReasons = failureReasons,
                PolicyDecisions = policyDecisions.Select(p => p.Decision).ToList(),
                DashboardSummary = BuildDashboardSummary(selection.Decision.BackendId, skipReasons, failureReasons)
            };

            LogStartupResult(result);
            return result;
        }
        else
        {
            // No validation runs here; earlier results are loaded from the cache for the current
            // inventory.
            var cachedValidationResults = await LoadCachedValidationResultsAsync(inventory, ct).ConfigureAwait(false);
            foreach (var entry in cachedValidationResults)
            {
                // Indexer assignment overwrites, so a cached key that matches an existing key
                // case-insensitively replaces that entry.
                validationResults[entry.Key] = entry.Value;
            }

            skipReasons.Add("Diagnostics-only mode collected acceleration state from inventory and cached validation without running validation.");

            // Diagnostics-only mode always reports CPU with the sherpa-onnx engine, whatever the
            // inventory shows.
            var decision = BuildCpuDecision(
                reason: "Diagnostics-only mode does not activate acceleration.",
                engineId: "sherpa-onnx");

            // The dashboard text depends only on whether any cached results were found, not on
            // what they contain.
            var result = new AccelerationStartupResult
            {
                Mode = mode,
                StartedAt = startedAt,
                CompletedAt = DateTimeOffset.UtcNow,
                FeatureFlags = _featureFlags,
                Preference = _startupPreference,
                Hardware = inventory.Hardware,
                Runtime = inventory.Runtime,
                ModelSourceContext = _modelSourceContext,
                Capabilities = inventory.Capabilities,
                ValidationResults = validationResults,
                SelectedBackendDecision = decision,
                RequestSource = "diagnostics-reconstruction",
                RequestedBackendId = "cpu",
                SelectedBackendId = "cpu",
                ActiveBackendId = "cpu",
                UsedFallback = false,
                SkipReasons = skipReasons,
                FailureReasons = failureReasons,
                PolicyDecisions = policyDecisions.Select(p => p.Decision).ToList(),
                DashboardSummary = cachedValidationResults.Count > 0
                    ? "CPU transcription is ready. Diagnostics were refreshed from cached validation state."
                    : "CPU transcription is ready. Diagnostics were refreshed without running validation."
            };

            LogStartupResult(result);
            return result;
        }
    }

    public async Task<AccelerationRepairResult> RepairAsync(
        string capabilityId,
        IProgress<double>? progress,
        CancellationToken ct = default)
    {
        // The checks run in order: repair flag, then component availability, then download
        // permission. Each failure returns a failed result without throwing.
        if (!_featureFlags.EnableComponentRepair)
        {
            var result = new AccelerationRepairResult
            {
                CapabilityId = capabilityId,
                Succeeded = false,
                Reasons = ["Component repair is disabled by the current feature flags."],
                ErrorMessage = "Component repair is disabled."
            };

            LogRepairResult(result);
            return result;
        }

        // Only the first component the catalog returns for the capability is used; any others are
        // ignored.
        var component = _componentCatalog.GetComponentsForCapability(capabilityId).FirstOrDefault();
        if (component is null)
        {
            var result = new AccelerationRepairResult
            {
                CapabilityId = capabilityId,
                Succeeded = false,
                Reasons = ["No approved app-managed component is available for this capability."],
                ErrorMessage = "No repair component is available."
            };

            LogRepairResult(result);
            return result;
        }

        // Disabled downloads block the repair only when the component is missing. An installed
        // component still goes on to RepairAsync.
        if (!_featureFlags.EnableComponentDownloads && !_componentInstallService.IsInstalled(component))
        {
            var result = new AccelerationRepairResult
            {
                CapabilityId = capabilityId,
                ComponentId = component.ComponentId,
                Succeeded = false,
                Reasons = ["The required component is not installed and component downloads are disabled."],
                ErrorMessage = "Component downloads are disabled."
            };

            LogRepairResult(result);
            return result;
        }

        try
        {
            // The installed state is read before the repair so the result can tell whether files
            // were actually added.
            var wasInstalled = _componentInstallService.IsInstalled(component);
            var installResult = await _componentInstallService.RepairAsync(component, progress, ct).ConfigureAwait(false);
            // The inventory is read again after the repair so RuntimeAfterRepair reflects any
            // newly installed files.
            var inventoryAfterRepair = _runtimeInventoryService.GetInventory();
            // Validation runs for the capability with no second argument. Its Passed flag decides
            // Succeeded, so a successful install followed by failed validation still reports
            // failure.
            var validationResult = await RunValidationAsync(capabilityId, null, ct).ConfigureAwait(false);

            // When the component was already installed, RepairedFiles is false, the file list is
            // empty and the reason says the files are present, even though RepairAsync ran. When
            // validation fails without an error message, a fixed text fills Reasons while
            // ErrorMessage stays null.
            var result = new AccelerationRepairResult
            {
                CapabilityId = capabilityId,
                ComponentId = component.ComponentId,
                Succeeded = validationResult.Passed,
                RepairedFiles = !wasInstalled,
                RepairedFileNames = wasInstalled ? Array.Empty<string>() : installResult.InstalledFiles.ToList(),
                InstallResult = installResult,
                ValidationResult = validationResult,
                RuntimeAfterRepair = inventoryAfterRepair,
                Reasons = validationResult.Passed
                    ? [wasInstalled ? "Local acceleration files are present and validation passed." : "Local acceleration files were repaired and validation passed."]
                    : [validationResult.ErrorMessage ?? "Validation did not pass after repair."],
                ErrorMessage = validationResult.Passed ? null : validationResult.ErrorMessage
            };

            LogRepairResult(result);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException propagate to the caller. Any other
            // exception from the install, inventory or validation steps becomes a failed result
            // that carries the exception message.
            var result = new AccelerationRepairResult
            {
                CapabilityId = capabilityId,
                ComponentId = component.ComponentId,
                Succeeded = false,
                Reasons = [exception.Message],
                ErrorMessage = exception.Message
            };

            LogRepairResult(result);
            return result;
        }
    }
}
