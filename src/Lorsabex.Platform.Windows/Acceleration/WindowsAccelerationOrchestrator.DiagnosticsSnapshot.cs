/*
 * Builds a read-only report of the Windows acceleration state and how a backend would be picked,
 * without loading a model for inference. It takes one hardware and runtime inventory snapshot,
 * loads the cached validation results, recent failures and cached Whisper speed result for it, and
 * runs the startup selection in diagnostics-only mode against that same snapshot. Every section of
 * the report is then drawn from these values and from instance state: the app version, model
 * source context, feature flags, startup preference, active model and failure cooldown. The
 * finished object is logged and returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.Win32;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    /// <summary>
    /// Awaits its loads and the selection one after another rather than in parallel, with
    /// ConfigureAwait(false) on each, so the continuations do not need the caller's context. The
    /// cancellation token goes to every awaited call.
    /// </summary>
    public async Task<AccelerationDiagnosticsSnapshot> BuildDiagnosticsSnapshotAsync(CancellationToken ct = default)
    {
        // One inventory snapshot feeds the validation lookup, the selection, the speed lookup and
        // every hardware field below. This keeps all sections describing the same moment even if
        // devices change while the report is built.
        InventorySnapshot snapshot = BuildInventorySnapshot();
        // The results are keyed by capability id. The same dictionary serves three roles: the
        // selection input, the per-capability diagnostics, and the validation summary list.
        Dictionary<string, BackendValidationResult> validationResults = await LoadCachedValidationResultsAsync(snapshot, ct).ConfigureAwait(false);
        // Failures are loaded without the snapshot. Their cooldown state is worked out later, when
        // the report is assembled, from each failure time plus the configured cooldown.
        IReadOnlyList<BackendFailureRecord> failures = await LoadRecentFailuresAsync(ct).ConfigureAwait(false);
        List<string> reasons = new();
        List<string> evidence = new();
        // Only the cached "directml-onnx" result is passed to the selection. GetValueOrDefault
        // gives null when no such result is cached, so the selection then runs without a DirectML
        // validation result. DiagnosticsOnly is the mode used for every report.
        SelectionResult selection = await SelectStartupBackendAsync(
            AccelerationStartupMode.DiagnosticsOnly,
            snapshot,
            validationResults.GetValueOrDefault("directml-onnx"),
            reasons,
            evidence,
            ct).ConfigureAwait(false);
        // The speed result is read after the selection. It feeds the performance evidence, the
        // inactive reason, the CPU baseline benchmark and the Whisper speed proof.
        WhisperBackendSpeedResult whisperSpeedResult = await LoadCachedWhisperSpeedResultAsync(snapshot, ct).ConfigureAwait(false);

        var diagnostics = new AccelerationDiagnosticsSnapshot
        {
            GeneratedAt = DateTimeOffset.UtcNow,
            AppVersion = _appVersion,
            OsVersion = snapshot.Hardware.OsVersion,
            OsBuild = snapshot.Hardware.OsBuild,
            ModelSourceContext = _modelSourceContext,
            RequestedBackendId = selection.RequestedBackendId,
            SelectedBackendId = selection.Decision.BackendId,
            RuntimeActualBackendId = null,
            ActiveBackendId = selection.Decision.BackendId,
            RequestSource = GetRequestSource(),
            SelectionEvidence = BuildSelectionEvidence(selection.Decision.BackendId, validationResults),
            PerformanceEvidence = BuildPerformanceEvidence(selection.Decision.BackendId, whisperSpeedResult),
        UsedFallback = selection.Decision.BackendId == "cpu" && selection.RequestedBackendId != "cpu",
        InactiveReason = BuildInactiveReason(selection.Decision, selection.RequestedBackendId, whisperSpeedResult),
        SelectionReasons = BuildSelectionReasons(selection.Decision, GetRequestSource(), BuildSelectionEvidence(selection.Decision.BackendId, validationResults)),
        CpuBaselineBenchmark = BuildCpuBaselineBenchmarkDiagnostics(snapshot, selection.Decision.BackendId, whisperSpeedResult),
        WhisperSpeedProof = BuildWhisperSpeedProofDiagnostics(snapshot, whisperSpeedResult),
        BatterySaverEnabled = snapshot.Hardware.BatterySaverEnabled,
        OnAcPower = snapshot.Hardware.OnAcPower,
        PowerThermal = BuildPowerThermalDiagnostics(snapshot.Hardware),
        Cpu = new CpuDiagnosticsSummary
        {
            Name = snapshot.Hardware.CpuName,
            LogicalCores = snapshot.Hardware.CpuLogicalCores,
            ProcessVisibleLogicalCores = snapshot.Hardware.CpuProcessVisibleLogicalCores,
            PhysicalCores = snapshot.Hardware.CpuPhysicalCores,
            LogicalCoresSource = snapshot.Hardware.CpuLogicalCoresSource,
            PhysicalCoresSource = snapshot.Hardware.CpuPhysicalCoresSource,
            ProcessVisibleLogicalCoresSource = snapshot.Hardware.CpuProcessVisibleLogicalCoresSource,
            SystemActiveLogicalCores = snapshot.Hardware.CpuSystemActiveLogicalCores,
            ProcessAffinityLogicalCores = snapshot.Hardware.CpuProcessAffinityLogicalCores,
            ProcessInJob = snapshot.Hardware.CpuProcessInJob,
            RestrictionLikely = IsCpuRestrictionLikely(snapshot.Hardware),
            RestrictionReason = BuildCpuRestrictionReason(snapshot.Hardware),
            WindowsCpuSetRestrictionState = "unknown",
            TopologyWarning = snapshot.Hardware.CpuTopologyWarning,
            TotalRamBytes = snapshot.Hardware.TotalRamBytes,
            AvailableRamBytes = snapshot.Hardware.AvailableRamBytes,
            ProcessWorkingSetBytes = GetCurrentProcessWorkingSetBytes(),
            ProcessArchitecture = snapshot.Hardware.ProcessArchitecture,
            OsArchitecture = snapshot.Hardware.OsArchitecture,
        },
        FeatureFlags = _featureFlags,
        Preference = _startupPreference,
        NpuInventoryState = snapshot.Hardware.NpuInventoryState,
        Gpus = snapshot.Hardware.GpuAdapters.Select(ToGpuDiagnostics).ToList(),
        Npus = snapshot.Hardware.NpuAdapters.Select(n => new NpuDiagnosticsSummary
        {
            Name = n.Name,
            Vendor = n.Vendor,
            DeviceId = n.DeviceId,
            DriverVersion = n.DriverVersion,
        }).ToList(),
        PolicyDecisions = BuildPolicyDecisions(snapshot)
            .Select(d => new AccelerationPolicyDiagnosticsSummary
            {
                CapabilityId = d.CapabilityId,
                BackendId = d.BackendId,
                Matched = d.Decision.Matched,
                RuleId = d.Decision.RuleId,
                Action = d.Decision.Action,
                Reason = d.Decision.Reason,
                RolloutBucket = d.Decision.RolloutBucket,
                RolloutPercentage = d.Decision.RolloutPercentage,
            }).ToList(),
        PolicyProvenance = BuildPolicyProvenance(),
        RuntimeComponents = new RuntimeComponentDiagnostics
        {
            SystemDirectMlPresent = snapshot.Runtime.SystemDirectMlPresent,
            AppPrivateDirectMlPresent = snapshot.Runtime.AppPrivateDirectMlPresent,
            BundledDirectMlPresent = snapshot.Runtime.BundledDirectMlPresent,
            DirectMlSource = BuildDirectMlSource(snapshot.Runtime),
            OnnxRuntimeDirectMlPackagePresent = snapshot.Runtime.OnnxRuntimeDirectMlPackagePresent,
            OnnxRuntimeDirectMlProviderFailureReason = snapshot.Runtime.OnnxRuntimeDirectMlProviderFailureReason,
            SystemVulkanPresent = snapshot.Runtime.SystemVulkanPresent,
            NvCudaPresent = snapshot.Runtime.NvCudaPresent,
            AppPrivateCudaPresent = snapshot.Runtime.AppPrivateCudaPresent,
            BundledCudaPresent = snapshot.Runtime.BundledCudaPresent,
            CudartPresent = snapshot.Runtime.CudartPresent,
            CublasPresent = snapshot.Runtime.CublasPresent,
            CublasLtPresent = snapshot.Runtime.CublasLtPresent,
            CudaSource = snapshot.Runtime.CudaSource,
            NvCudaPath = snapshot.Runtime.NvCudaPath,
            CudartPath = snapshot.Runtime.CudartPath,
            CublasPath = snapshot.Runtime.CublasPath,
            CublasLtPath = snapshot.Runtime.CublasLtPath,
            NvCudaVersion = snapshot.Runtime.NvCudaVersion,
            CudartVersion = snapshot.Runtime.CudartVersion,
            CublasVersion = snapshot.Runtime.CublasVersion,
            CublasLtVersion = snapshot.Runtime.CublasLtVersion,
            DirectMlVersion = snapshot.Runtime.DirectMlVersion,
            OnnxRuntimeVersion = snapshot.Runtime.OnnxRuntimeVersion,
            OpenVinoProviderPresent = snapshot.Runtime.OpenVinoProviderPresent,
            OpenVinoRuntimePresent = snapshot.Runtime.OpenVinoRuntimePresent,
            OpenVinoProviderPath = snapshot.Runtime.OpenVinoProviderPath,
            OpenVinoRuntimePath = snapshot.Runtime.OpenVinoRuntimePath,
            OpenVinoProviderVersion = snapshot.Runtime.OpenVinoProviderVersion,
            OpenVinoRuntimeVersion = snapshot.Runtime.OpenVinoRuntimeVersion,
            VitisAiProviderPresent = snapshot.Runtime.VitisAiProviderPresent,
            VitisAiProviderPath = snapshot.Runtime.VitisAiProviderPath,
            VitisAiProviderVersion = snapshot.Runtime.VitisAiProviderVersion,
            MiGraphXProviderPresent = snapshot.Runtime.MiGraphXProviderPresent,
            RocmRuntimePresent = snapshot.Runtime.RocmRuntimePresent,
            MiGraphXProviderPath = snapshot.Runtime.MiGraphXProviderPath,
            RocmRuntimePath = snapshot.Runtime.RocmRuntimePath,
            MiGraphXProviderVersion = snapshot.Runtime.MiGraphXProviderVersion,
            RocmRuntimeVersion = snapshot.Runtime.RocmRuntimeVersion,
            QnnProviderPresent = snapshot.Runtime.QnnProviderPresent,
            QnnRuntimePresent = snapshot.Runtime.QnnRuntimePresent,
            QnnProviderPath = snapshot.Runtime.QnnProviderPath,
            QnnRuntimePath = snapshot.Runtime.QnnRuntimePath,
            QnnProviderVersion = snapshot.Runtime.QnnProviderVersion,
            QnnRuntimeVersion = snapshot.Runtime.QnnRuntimeVersion,
        },
        Capabilities = snapshot.Capabilities
            .Select(c => BuildCapabilityDiagnostics(c, validationResults.GetValueOrDefault(c.CapabilityId), selection.Decision.BackendId, _activeModel!))
            .ToList(),
        BackendCandidates = BuildBackendCandidates(snapshot),
        ValidationResults = validationResults.Values.Select(v => new ValidationDiagnosticsSummary
        {
            CapabilityId = v.CapabilityId,
            Passed = v.Passed,
            ValidatedAt = v.ValidatedAt,
            DurationMs = v.DurationMs,
            AdapterName = v.RuntimeAdapterConfirmationState == RuntimeAdapterConfirmationState.Confirmed
                ? v.AdapterName
                : null,
            CandidateAdapterName = v.CandidateAdapterName
                ?? (v.RuntimeAdapterConfirmationState != RuntimeAdapterConfirmationState.Confirmed
                    ? v.AdapterName
                    : null),
            RuntimeAdapterConfirmationState = NormalizeAdapterConfirmationState(v),
            AdapterBindingProofState = ResolveAdapterBindingProofState(v),
            AdapterBindingProofReason = ResolveAdapterBindingProofReason(v),
            RuntimeAdapterDiagnostic = v.RuntimeAdapterDiagnostic,
            ActualBackendConfirmed = v.Passed
                && !string.IsNullOrWhiteSpace(v.RequestedBackendId)
                && string.Equals(v.RequestedBackendId, v.ActualBackendId, StringComparison.OrdinalIgnoreCase),
            RequestedBackendId = v.RequestedBackendId,
            ActualBackendId = v.ActualBackendId,
            ProviderName = v.ProviderName,
            CachePartition = v.CacheKey.GetStoragePartition(),
            ModelArtifactVersion = v.ModelArtifactVersion,
            ErrorMessage = v.ErrorMessage,
            ValidationStage = v.ValidationStage,
            FailureCategory = v.FailureCategory,
        }).ToList(),
        RecentFailures = failures.Select(f => new BackendFailureDiagnosticsSummary
        {
            CapabilityId = f.CapabilityId,
            BackendId = f.BackendId,
            FailedAt = f.FailedAt,
            ErrorMessage = f.ErrorMessage,
            CooldownUntilUtc = f.FailedAt + _failureCooldown,
            CooldownActive = f.FailedAt + _failureCooldown > DateTimeOffset.UtcNow,
        }).ToList(),

        };
        // The logged object is the same instance the caller receives, so the log and the returned
        // report hold identical values.
        LogDiagnosticsSnapshot(diagnostics);
        return diagnostics;
    }
}
