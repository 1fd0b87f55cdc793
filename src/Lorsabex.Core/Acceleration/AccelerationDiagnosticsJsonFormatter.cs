/*
 * Turns an acceleration diagnostics snapshot into indented JSON in which file paths and
 * user-folder names inside strings are masked. Format builds one large anonymous object that
 * mirrors the snapshot section by section. Every string value goes through Scrub on the way in,
 * while numbers, booleans, timestamps and enums are copied unchanged. A derived state summary is
 * added alongside the raw data, built by a group of Resolve helpers that pick the first available
 * source of evidence in a fixed order. The class holds no mutable state, so calls from several
 * threads do not interact.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Lorsabex.Core.Acceleration;

public static partial class AccelerationDiagnosticsJsonFormatter
{
    /// <summary>
    /// Shared serializer settings for every export. Property names of the anonymous objects and of
    /// the summary record are camel-cased, so AppVersion is written as appVersion. Null values are
    /// dropped, so an absent nested section such as Runtime is left out rather than written as
    /// null. Enum values are written as their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Builds the export object in one expression and serializes it once. The order of properties
    /// in the JSON follows the order they are declared below.
    /// </summary>
    public static string Format(AccelerationDiagnosticsSnapshot snapshot)
    {
        // A null snapshot throws ArgumentNullException before anything else runs. The collections
        // and sections read below without a null check (Gpus, Npus, PolicyDecisions,
        // RuntimeComponents, Capabilities, BackendCandidates, ValidationResults, RecentFailures)
        // must be present on the snapshot.
        ArgumentNullException.ThrowIfNull(snapshot);

        // Each optional section of the snapshot becomes either a nested object or null, and the
        // serializer then omits the null ones. Strings pass through Scrub. Numeric fields such as
        // byte counts, millisecond timings and real-time factors, as well as flags and enums, are
        // copied as they are.
        var export = new
        {
            snapshot.GeneratedAt,
            AppVersion = Scrub(snapshot.AppVersion),
            Os = new
            {
                Version = Scrub(snapshot.OsVersion),
                Build = Scrub(snapshot.OsBuild)
            },
            Acceleration = new
            {
                RequestedBackend = Scrub(snapshot.RequestedBackendId),
                SelectedBackend = Scrub(snapshot.SelectedBackendId),
                RuntimeActualBackend = Scrub(snapshot.RuntimeActualBackendId),
                ActiveBackend = Scrub(snapshot.ActiveBackendId),
                Runtime = snapshot.RuntimeDetails is not null
                    ? new
                    {
                        Version = Scrub(snapshot.RuntimeDetails.RuntimeVersion),
                        Device = Scrub(snapshot.RuntimeDetails.Device),
                        DataType = Scrub(snapshot.RuntimeDetails.DataType),
                        Quantization = Scrub(snapshot.RuntimeDetails.Quantization),
                        AvailableGpuMemoryBytes = snapshot.RuntimeDetails.AvailableGpuMemoryBytes,
                        RequiredGpuMemoryBytes = snapshot.RuntimeDetails.RequiredGpuMemoryBytes
                    }
                    : null,
                RequestSource = Scrub(snapshot.RequestSource),
                AutomaticSelection = ToExport(AutomaticSelectionDiagnosticsBuilder.Build(snapshot)),
                SelectionEvidence = snapshot.SelectionEvidence is not null
                    ? new
                    {
                        CapabilityId = Scrub(snapshot.SelectionEvidence.CapabilityId),
                        ValidationPassed = snapshot.SelectionEvidence.ValidationPassed,
                        ValidationStage = snapshot.SelectionEvidence.ValidationStage,
                        ValidatedAt = snapshot.SelectionEvidence.ValidatedAt,
                        ProviderName = Scrub(snapshot.SelectionEvidence.ProviderName)
                    }
                    : null,
                PerformanceEvidence = snapshot.PerformanceEvidence is not null
                    ? new
                    {
                        BackendId = Scrub(snapshot.PerformanceEvidence.BackendId),
                        ModelId = Scrub(snapshot.PerformanceEvidence.ModelId),
                        BenchmarkEvidenceState = Scrub(snapshot.PerformanceEvidence.BenchmarkEvidenceState),
                        CpuBaselineState = Scrub(snapshot.PerformanceEvidence.CpuBaselineState),
                        ActiveBackendRealTimeFactor = snapshot.PerformanceEvidence.ActiveBackendRealTimeFactor,
                        SpeedupVsCpu = snapshot.PerformanceEvidence.SpeedupVsCpu,
                        Reason = Scrub(snapshot.PerformanceEvidence.Reason)
                    }
                    : null,
                UsedFallback = snapshot.UsedFallback,
                InactiveReason = Scrub(snapshot.InactiveReason),
                SelectionReasons = Scrub(snapshot.SelectionReasons),
                CpuBaselineBenchmark = snapshot.CpuBaselineBenchmark is not null
                    ? new
                    {
                        State = Scrub(snapshot.CpuBaselineBenchmark.State),
                        ReliabilityState = Scrub(snapshot.CpuBaselineBenchmark.ReliabilityState),
                        ReliabilityReason = Scrub(snapshot.CpuBaselineBenchmark.ReliabilityReason),
                        SupportSummary = Scrub(snapshot.CpuBaselineBenchmark.SupportSummary),
                        ProductionThresholdEligible = snapshot.CpuBaselineBenchmark.ProductionThresholdEligible,
                        ModelId = Scrub(snapshot.CpuBaselineBenchmark.ModelId),
                        MeasuredAt = snapshot.CpuBaselineBenchmark.MeasuredAt,
                        ProbeDurationSeconds = snapshot.CpuBaselineBenchmark.ProbeDurationSeconds,
                        TotalMs = snapshot.CpuBaselineBenchmark.TotalMs,
                        InitializationMs = snapshot.CpuBaselineBenchmark.InitializationMs,
                        ProcessingMs = snapshot.CpuBaselineBenchmark.ProcessingMs,
                        RealTimeFactor = snapshot.CpuBaselineBenchmark.RealTimeFactor,
                        ShortBenchmarkDurationSeconds = snapshot.CpuBaselineBenchmark.ShortBenchmarkDurationSeconds,
                        ShortBenchmarkTotalMs = snapshot.CpuBaselineBenchmark.ShortBenchmarkTotalMs,
                        ShortBenchmarkInitializationMs = snapshot.CpuBaselineBenchmark.ShortBenchmarkInitializationMs,
                        ShortBenchmarkProcessingMs = snapshot.CpuBaselineBenchmark.ShortBenchmarkProcessingMs,
                        ShortBenchmarkRealTimeFactor = snapshot.CpuBaselineBenchmark.ShortBenchmarkRealTimeFactor,
                        MediumBenchmarkDurationSeconds = snapshot.CpuBaselineBenchmark.MediumBenchmarkDurationSeconds,
                        MediumBenchmarkTotalMs = snapshot.CpuBaselineBenchmark.MediumBenchmarkTotalMs,
                        MediumBenchmarkInitializationMs = snapshot.CpuBaselineBenchmark.MediumBenchmarkInitializationMs,
                        MediumBenchmarkProcessingMs = snapshot.CpuBaselineBenchmark.MediumBenchmarkProcessingMs,
                        MediumBenchmarkRealTimeFactor = snapshot.CpuBaselineBenchmark.MediumBenchmarkRealTimeFactor,
                        ContinuousBenchmarkDurationSeconds = snapshot.CpuBaselineBenchmark.ContinuousBenchmarkDurationSeconds,
                        ContinuousBenchmarkTotalMs = snapshot.CpuBaselineBenchmark.ContinuousBenchmarkTotalMs,
                        ContinuousBenchmarkInitializationMs = snapshot.CpuBaselineBenchmark.ContinuousBenchmarkInitializationMs,
                        ContinuousBenchmarkProcessingMs = snapshot.CpuBaselineBenchmark.ContinuousBenchmarkProcessingMs,
                        ContinuousBenchmarkRealTimeFactor = snapshot.CpuBaselineBenchmark.ContinuousBenchmarkRealTimeFactor,
                        ErrorMessage = Scrub(snapshot.CpuBaselineBenchmark.ErrorMessage)
                    }
                    : null,
                WhisperSpeedProof = snapshot.WhisperSpeedProof is not null
                    ? new
                    {
                        State = Scrub(snapshot.WhisperSpeedProof.State),
                        ModelId = Scrub(snapshot.WhisperSpeedProof.ModelId),
                        MeasuredAt = snapshot.WhisperSpeedProof.MeasuredAt,
                        ProbeDurationSeconds = snapshot.WhisperSpeedProof.ProbeDurationSeconds,
                        CpuTotalMs = snapshot.WhisperSpeedProof.CpuTotalMs,
                        CpuInitializationMs = snapshot.WhisperSpeedProof.CpuInitializationMs,
                        CpuProcessingMs = snapshot.WhisperSpeedProof.CpuProcessingMs,
                        CpuTotalRealTimeFactor = snapshot.WhisperSpeedProof.CpuTotalRealTimeFactor,
                        VulkanTotalMs = snapshot.WhisperSpeedProof.VulkanTotalMs,
                        VulkanInitializationMs = snapshot.WhisperSpeedProof.VulkanInitializationMs,
                        VulkanProcessingMs = snapshot.WhisperSpeedProof.VulkanProcessingMs,
                        VulkanTotalRealTimeFactor = snapshot.WhisperSpeedProof.VulkanTotalRealTimeFactor,
                        ShortBenchmarkDurationSeconds = snapshot.WhisperSpeedProof.ShortBenchmarkDurationSeconds,
                        CpuShortBenchmarkMs = snapshot.WhisperSpeedProof.CpuShortBenchmarkMs,
                        CpuShortBenchmarkInitializationMs = snapshot.WhisperSpeedProof.CpuShortBenchmarkInitializationMs,
                        CpuShortBenchmarkProcessingMs = snapshot.WhisperSpeedProof.CpuShortBenchmarkProcessingMs,
                        CpuShortBenchmarkRealTimeFactor = snapshot.WhisperSpeedProof.CpuShortBenchmarkRealTimeFactor,
                        VulkanShortBenchmarkMs = snapshot.WhisperSpeedProof.VulkanShortBenchmarkMs,
                        VulkanShortBenchmarkInitializationMs = snapshot.WhisperSpeedProof.VulkanShortBenchmarkInitializationMs,
                        VulkanShortBenchmarkProcessingMs = snapshot.WhisperSpeedProof.VulkanShortBenchmarkProcessingMs,
                        VulkanShortBenchmarkRealTimeFactor = snapshot.WhisperSpeedProof.VulkanShortBenchmarkRealTimeFactor,
                        MediumBenchmarkDurationSeconds = snapshot.WhisperSpeedProof.MediumBenchmarkDurationSeconds,
                        CpuMediumBenchmarkMs = snapshot.WhisperSpeedProof.CpuMediumBenchmarkMs,
                        CpuMediumBenchmarkInitializationMs = snapshot.WhisperSpeedProof.CpuMediumBenchmarkInitializationMs,
                        CpuMediumBenchmarkProcessingMs = snapshot.WhisperSpeedProof.CpuMediumBenchmarkProcessingMs,
                        CpuMediumBenchmarkRealTimeFactor = snapshot.WhisperSpeedProof.CpuMediumBenchmarkRealTimeFactor,
                        VulkanMediumBenchmarkMs = snapshot.WhisperSpeedProof.VulkanMediumBenchmarkMs,
                        VulkanMediumBenchmarkInitializationMs = snapshot.WhisperSpeedProof.VulkanMediumBenchmarkInitializationMs,
                        VulkanMediumBenchmarkProcessingMs = snapshot.WhisperSpeedProof.VulkanMediumBenchmarkProcessingMs,
                        VulkanMediumBenchmarkRealTimeFactor = snapshot.WhisperSpeedProof.VulkanMediumBenchmarkRealTimeFactor,
                        ContinuousBenchmarkDurationSeconds = snapshot.WhisperSpeedProof.ContinuousBenchmarkDurationSeconds,
                        CpuContinuousBenchmarkMs = snapshot.WhisperSpeedProof.CpuContinuousBenchmarkMs,
                        CpuContinuousBenchmarkInitializationMs = snapshot.WhisperSpeedProof.CpuContinuousBenchmarkInitializationMs,
                        CpuContinuousBenchmarkProcessingMs = snapshot.WhisperSpeedProof.CpuContinuousBenchmarkProcessingMs,
                        CpuContinuousBenchmarkRealTimeFactor = snapshot.WhisperSpeedProof.CpuContinuousBenchmarkRealTimeFactor,
                        VulkanContinuousBenchmarkMs = snapshot.WhisperSpeedProof.VulkanContinuousBenchmarkMs,
                        VulkanContinuousBenchmarkInitializationMs = snapshot.WhisperSpeedProof.VulkanContinuousBenchmarkInitializationMs,
                        VulkanContinuousBenchmarkProcessingMs = snapshot.WhisperSpeedProof.VulkanContinuousBenchmarkProcessingMs,
                        VulkanContinuousBenchmarkRealTimeFactor = snapshot.WhisperSpeedProof.VulkanContinuousBenchmarkRealTimeFactor,
                        PreferredBackendId = Scrub(snapshot.WhisperSpeedProof.PreferredBackendId),
                        VulkanSpeedupRatio = snapshot.WhisperSpeedProof.VulkanSpeedupRatio,
                        VulkanRuntimeAdapter = FormatRuntimeAdapter(snapshot.WhisperSpeedProof.VulkanRuntimeAdapterDiagnostic),
                        ErrorMessage = Scrub(snapshot.WhisperSpeedProof.ErrorMessage),
                        FailureCategory = snapshot.WhisperSpeedProof.FailureCategory,
                        CampaignState = snapshot.WhisperSpeedProof.CampaignState,
                        FixtureResults = snapshot.WhisperSpeedProof.FixtureResults.Select(fixture => new
                        {
                            BackendId = Scrub(fixture.BackendId),
                            FixtureId = Scrub(fixture.FixtureId),
                            fixture.DurationSeconds,
                            fixture.IsColdStart,
                            fixture.State,
                            fixture.ElapsedMs,
                            fixture.FailureCategory,
                            FailureDetail = Scrub(fixture.FailureDetail)
                        })
                    }
                    : null,
                StateSummary = BuildStateSummary(snapshot)
            },
            Environment = new
            {
                Cpu = snapshot.Cpu is null
                    ? null
                    : new
                    {
                        Name = Scrub(snapshot.Cpu.Name),
                        snapshot.Cpu.LogicalCores,
                        snapshot.Cpu.ProcessVisibleLogicalCores,
                        snapshot.Cpu.PhysicalCores,
                        LogicalCoresSource = Scrub(snapshot.Cpu.LogicalCoresSource),
                        PhysicalCoresSource = Scrub(snapshot.Cpu.PhysicalCoresSource),
                        ProcessVisibleLogicalCoresSource = Scrub(snapshot.Cpu.ProcessVisibleLogicalCoresSource),
                        snapshot.Cpu.SystemActiveLogicalCores,
                        snapshot.Cpu.ProcessAffinityLogicalCores,
                        snapshot.Cpu.ProcessInJob,
                        snapshot.Cpu.RestrictionLikely,
                        RestrictionReason = Scrub(snapshot.Cpu.RestrictionReason),
                        WindowsCpuSetRestrictionState = Scrub(snapshot.Cpu.WindowsCpuSetRestrictionState),
                        TopologyWarning = Scrub(snapshot.Cpu.TopologyWarning),
                        snapshot.Cpu.TotalRamBytes,
                        snapshot.Cpu.AvailableRamBytes,
                        snapshot.Cpu.ProcessWorkingSetBytes,
                        ProcessArchitecture = Scrub(snapshot.Cpu.ProcessArchitecture),
                        OsArchitecture = Scrub(snapshot.Cpu.OsArchitecture)
                    },
                Gpus = snapshot.Gpus.Select(g => new
                {
                    Name = Scrub(g.Name),
                    Vendor = Scrub(g.Vendor),
                    VendorId = Scrub(g.VendorId),
                    DeviceId = Scrub(g.DeviceId),
                    DriverVersion = Scrub(g.DriverVersion),
                    g.IsIntegrated,
                    IntegrationClassificationSource = Scrub(g.IntegrationClassificationSource),
                    IntegrationClassificationConfidence = Scrub(g.IntegrationClassificationConfidence),
                    g.DedicatedVramBytes,
                    g.SharedSystemMemoryBytes,
                    MemoryClass = Scrub(g.MemoryClass),
                    g.SupportsDx12
                }).ToList(),
                Npus = snapshot.Npus.Select(n => new
                {
                    Name = Scrub(n.Name),
                    Vendor = Scrub(n.Vendor),
                    DeviceId = Scrub(n.DeviceId),
                    DriverVersion = Scrub(n.DriverVersion)
                }).ToList(),
                NpuInventoryState = Scrub(snapshot.NpuInventoryState),
                GpuVendors = snapshot.Gpus.Select(g => Scrub(g.Vendor)).Distinct().ToList(),
                GpuMemoryClasses = snapshot.Gpus.Select(g => Scrub(g.MemoryClass)).Distinct().ToList(),
                Dx12AdapterCount = snapshot.Gpus.Count(g => g.SupportsDx12),
                PowerThermal = snapshot.PowerThermal is not null
                    ? new
                    {
                        snapshot.PowerThermal.OnAcPower,
                        snapshot.PowerThermal.BatterySaverEnabled,
                        PowerSource = Scrub(snapshot.PowerThermal.PowerSource),
                        PowerProfile = Scrub(snapshot.PowerThermal.PowerProfile),
                        ThermalProxy = Scrub(snapshot.PowerThermal.ThermalProxy),
                        snapshot.PowerThermal.ThermalSensorDataAvailable,
                        SignalSource = Scrub(snapshot.PowerThermal.SignalSource)
                    }
                    : null,
                snapshot.BatterySaverEnabled,
                snapshot.OnAcPower
            },
            Policy = new
            {
                PolicyProvenance = snapshot.PolicyProvenance is not null
                    ? new
                    {
                        Source = Scrub(snapshot.PolicyProvenance.Source),
                        snapshot.PolicyProvenance.PolicyVersion,
                        snapshot.PolicyProvenance.SchemaVersion,
                        DefaultAction = Scrub(snapshot.PolicyProvenance.DefaultAction),
                        snapshot.PolicyProvenance.WasCachedPolicyUsed
                    }
                    : null,
                PolicyDecisions = snapshot.PolicyDecisions.Select(p => new
                {
                    CapabilityId = Scrub(p.CapabilityId),
                    BackendId = Scrub(p.BackendId),
                    p.Matched,
                    RuleId = Scrub(p.RuleId),
                    Action = Scrub(p.Action),
                    Reason = Scrub(p.Reason),
                    p.RolloutBucket,
                    p.RolloutPercentage,
                    WhisperAdapterSelection = p.WhisperAdapterSelectionAdapterName is not null
                                              || p.WhisperAdapterSelectionVendor is not null
                                              || p.WhisperAdapterSelectionVendorId is not null
                                              || p.WhisperAdapterSelectionDeviceId is not null
                                              || p.WhisperAdapterSelectionBackendId is not null
                        ? new
                        {
                            BackendId = Scrub(p.WhisperAdapterSelectionBackendId),
                            AdapterName = Scrub(p.WhisperAdapterSelectionAdapterName),
                            Vendor = Scrub(p.WhisperAdapterSelectionVendor),
                            VendorId = Scrub(p.WhisperAdapterSelectionVendorId),
                            DeviceId = Scrub(p.WhisperAdapterSelectionDeviceId),
                            Source = Scrub(p.WhisperAdapterSelectionSource),
                            Outcome = Scrub(p.WhisperAdapterSelectionOutcome),
                            AdapterBindingProofState = "inferred",
                            Caveat = "Whisper.net confirmed backend selection only; exact CUDA/Vulkan adapter identity is inferred from signed policy resolution and inventory."
                        }
                        : null
                }).ToList()
            },
            RuntimeComponents = new
            {
                DirectMlPresent = snapshot.RuntimeComponents.SystemDirectMlPresent
                                  || snapshot.RuntimeComponents.AppPrivateDirectMlPresent
                                  || snapshot.RuntimeComponents.BundledDirectMlPresent,
                DirectMlSource = Scrub(snapshot.RuntimeComponents.DirectMlSource),
                snapshot.RuntimeComponents.SystemDirectMlPresent,
                snapshot.RuntimeComponents.AppPrivateDirectMlPresent,
                snapshot.RuntimeComponents.BundledDirectMlPresent,
                snapshot.RuntimeComponents.OnnxRuntimeDirectMlPackagePresent,
                OnnxRuntimeDirectMlProviderFailureReason = Scrub(snapshot.RuntimeComponents.OnnxRuntimeDirectMlProviderFailureReason),
                snapshot.RuntimeComponents.NvCudaPresent,
                CudaSource = Scrub(snapshot.RuntimeComponents.CudaSource),
                NvCudaPath = Scrub(snapshot.RuntimeComponents.NvCudaPath),
                snapshot.RuntimeComponents.CudartPresent,
                CudartPath = Scrub(snapshot.RuntimeComponents.CudartPath),
                snapshot.RuntimeComponents.CublasPresent,
                CublasPath = Scrub(snapshot.RuntimeComponents.CublasPath),
                snapshot.RuntimeComponents.CublasLtPresent,
                CublasLtPath = Scrub(snapshot.RuntimeComponents.CublasLtPath),
                NvCudaVersion = Scrub(snapshot.RuntimeComponents.NvCudaVersion),
                CudartVersion = Scrub(snapshot.RuntimeComponents.CudartVersion),
                CublasVersion = Scrub(snapshot.RuntimeComponents.CublasVersion),
                CublasLtVersion = Scrub(snapshot.RuntimeComponents.CublasLtVersion),
                snapshot.RuntimeComponents.SystemVulkanPresent,
                DirectMlVersion = Scrub(snapshot.RuntimeComponents.DirectMlVersion),
                OnnxRuntimeVersion = Scrub(snapshot.RuntimeComponents.OnnxRuntimeVersion),
                snapshot.RuntimeComponents.OpenVinoProviderPresent,
                snapshot.RuntimeComponents.OpenVinoRuntimePresent,
                OpenVinoProviderPath = Scrub(snapshot.RuntimeComponents.OpenVinoProviderPath),
                OpenVinoRuntimePath = Scrub(snapshot.RuntimeComponents.OpenVinoRuntimePath),
                OpenVinoProviderVersion = Scrub(snapshot.RuntimeComponents.OpenVinoProviderVersion),
                OpenVinoRuntimeVersion = Scrub(snapshot.RuntimeComponents.OpenVinoRuntimeVersion),
                snapshot.RuntimeComponents.VitisAiProviderPresent,
                VitisAiProviderPath = Scrub(snapshot.RuntimeComponents.VitisAiProviderPath),
                VitisAiProviderVersion = Scrub(snapshot.RuntimeComponents.VitisAiProviderVersion),
                snapshot.RuntimeComponents.MiGraphXProviderPresent,
                snapshot.RuntimeComponents.RocmRuntimePresent,
                MiGraphXProviderPath = Scrub(snapshot.RuntimeComponents.MiGraphXProviderPath),
                RocmRuntimePath = Scrub(snapshot.RuntimeComponents.RocmRuntimePath),
                MiGraphXProviderVersion = Scrub(snapshot.RuntimeComponents.MiGraphXProviderVersion),
                RocmRuntimeVersion = Scrub(snapshot.RuntimeComponents.RocmRuntimeVersion),
                snapshot.RuntimeComponents.QnnProviderPresent,
                snapshot.RuntimeComponents.QnnRuntimePresent,
                QnnProviderPath = Scrub(snapshot.RuntimeComponents.QnnProviderPath),
                QnnRuntimePath = Scrub(snapshot.RuntimeComponents.QnnRuntimePath),
                QnnProviderVersion = Scrub(snapshot.RuntimeComponents.QnnProviderVersion),
                QnnRuntimeVersion = Scrub(snapshot.RuntimeComponents.QnnRuntimeVersion)
            },
            Capabilities = snapshot.Capabilities.Select(c => new
            {
                CapabilityId = Scrub(c.CapabilityId),
                DisplayName = Scrub(c.DisplayName),
                Vendor = Scrub(c.Vendor),
                BackendId = Scrub(c.BackendId),
                c.Status,
                c.DetectedStatus,
                c.ProviderAvailable,
                ValidationState = Scrub(c.ValidationState),
                NotValidatedReason = Scrub(c.NotValidatedReason),
                ActiveModelApplicability = Scrub(c.ActiveModelApplicability),
                ActiveModelApplicabilityReason = Scrub(c.ActiveModelApplicabilityReason),
                c.CanInstallFromApp,
                MissingComponents = Scrub(c.MissingComponents),
                Reasons = Scrub(c.Reasons),
                DetectionReasons = Scrub(c.DetectionReasons),
                ValidationReasons = Scrub(c.ValidationReasons),
                StatusSummary = Scrub(c.StatusSummary)
            }).ToList(),
            BackendCandidates = snapshot.BackendCandidates.Select(candidate => new
            {
                CapabilityId = Scrub(candidate.CapabilityId),
                BackendId = Scrub(candidate.BackendId),
                AdapterName = Scrub(candidate.AdapterName),
                Vendor = Scrub(candidate.Vendor),
                VendorId = Scrub(candidate.VendorId),
                DeviceId = Scrub(candidate.DeviceId),
                candidate.Candidate,
                Reason = Scrub(candidate.Reason),
                ValidationState = Scrub(candidate.ValidationState),
                candidate.CandidateOnly,
                ValidationScope = Scrub(candidate.ValidationScope)
            }).ToList(),
            ValidationResults = snapshot.ValidationResults.Select(v => new
            {
                CapabilityId = Scrub(v.CapabilityId),
                v.Passed,
                v.ValidatedAt,
                v.DurationMs,
                AdapterName = Scrub(v.AdapterName),
                CandidateAdapterName = Scrub(v.CandidateAdapterName),
                v.RuntimeAdapterConfirmationState,
                AdapterBindingProofState = Scrub(ResolveAdapterBindingProofState(v)),
                AdapterBindingProofReason = Scrub(ResolveAdapterBindingProofReason(v)),
                RuntimeAdapter = FormatRuntimeAdapter(v.RuntimeAdapterDiagnostic),
                v.ActualBackendConfirmed,
                RequestedBackendId = Scrub(v.RequestedBackendId),
                ActualBackendId = Scrub(v.ActualBackendId),
                ProviderName = Scrub(v.ProviderName),
                CachePartition = Scrub(v.CachePartition),
                ModelArtifactVersion = Scrub(v.ModelArtifactVersion),
                ErrorMessage = Scrub(v.ErrorMessage),
                v.ValidationStage,
                v.FailureCategory
            }).ToList(),
            RecentFailures = snapshot.RecentFailures.Select(f => new
            {
                CapabilityId = Scrub(f.CapabilityId),
                BackendId = Scrub(f.BackendId),
                f.FailedAt,
                ErrorMessage = Scrub(f.ErrorMessage),
                f.CooldownUntilUtc,
                f.CooldownActive
            }).ToList(),
            snapshot.FeatureFlags,
            snapshot.Preference
        };

        // Any lazily projected sequence left inside the object, such as FixtureResults, is
        // enumerated here during serialization.
        return JsonSerializer.Serialize(export, JsonOptions);
    }

    /// <summary>
    /// Scrubs each entry of a string list. Null entries become empty strings, so the output list
    /// keeps the same length and positions as the input.
    /// </summary>
    private static IReadOnlyList<string> Scrub(IReadOnlyList<string> values)
        => values.Select(value => Scrub(value) ?? string.Empty).ToList();

    /// <summary>
    /// Flattens the automatic-selection diagnostics, which Format obtains from
    /// AutomaticSelectionDiagnosticsBuilder.Build, into an anonymous object. String fields are
    /// scrubbed; the rollout numbers, the preference and the three enable flags are copied
    /// unchanged.
    /// </summary>
    private static object ToExport(AutomaticSelectionDiagnostics automaticSelection) => new
    {
        Gate = Scrub(automaticSelection.Gate),
        OverrideReason = Scrub(automaticSelection.OverrideReason),
        OverridePolicyRuleId = Scrub(automaticSelection.OverridePolicyRuleId),
        OverrideRolloutBucket = automaticSelection.OverrideRolloutBucket,
        OverrideRolloutPercentage = automaticSelection.OverrideRolloutPercentage,
        RequestSource = Scrub(automaticSelection.RequestSource),
        automaticSelection.Preference,
        RequestedBackendId = Scrub(automaticSelection.RequestedBackendId),
        SelectedBackendId = Scrub(automaticSelection.SelectedBackendId),
        automaticSelection.EnableCudaAutomaticSelection,
        automaticSelection.EnableDirectMlAutomaticSelection,
        automaticSelection.EnableVulkanAutomaticSelection,
        Explanation = Scrub(automaticSelection.Explanation)
    };

    /// <summary>
    /// Condenses the snapshot into one flat record of state words for the stateSummary property.
    /// Each field takes the first available source and otherwise falls back to a fixed word such as
    /// missing, unknown or none.
    /// </summary>
    private static AccelerationStateSummaryExport BuildStateSummary(AccelerationDiagnosticsSnapshot snapshot)
    {
        // The active backend and the selected backend are looked up separately, because they can
        // differ and the summary prefers the active one for model applicability.
        var activeCapability = FindCapability(snapshot, snapshot.ActiveBackendId);
        var selectedCapability = FindCapability(snapshot, snapshot.SelectedBackendId);
        // The validation state is computed from the selected backend's capability, not the active
        // one.
        var validationState = ResolveValidationState(snapshot, selectedCapability);
        var validationEvidenceState = ResolveValidationEvidenceState(snapshot);
        // The fallback operators only act on null, so an empty string from PerformanceEvidence
        // still wins over the speed-proof state. For example, with no PerformanceEvidence and a
        // speed-proof state of completed, the result is completed.
        var benchmarkEvidenceState = snapshot.PerformanceEvidence?.BenchmarkEvidenceState
                                     ?? snapshot.WhisperSpeedProof?.State
                                     ?? "missing";
        // Same precedence as the benchmark state: performance evidence first, then the CPU
        // baseline benchmark, then missing.
        var cpuBaselineState = snapshot.PerformanceEvidence?.CpuBaselineState
                               ?? snapshot.CpuBaselineBenchmark?.State
                               ?? "missing";
        // Unlike the two states above, this one reads only the speed proof.
        var speedProofState = snapshot.WhisperSpeedProof?.State ?? "missing";
        var cooldownState = ResolveCooldownState(snapshot);

        // Null backend ids become empty strings here. In the acceleration section, by contrast,
        // the same null ids are dropped from the output.
        return new AccelerationStateSummaryExport
        {
            RequestedBackend = Scrub(snapshot.RequestedBackendId) ?? string.Empty,
            SelectedBackend = Scrub(snapshot.SelectedBackendId) ?? string.Empty,
            RuntimeActualBackend = Scrub(snapshot.RuntimeActualBackendId),
            ActiveBackend = Scrub(snapshot.ActiveBackendId) ?? string.Empty,
            ValidationState = Scrub(validationState) ?? "unknown",
            ValidationEvidenceState = Scrub(validationEvidenceState) ?? "missing",
            BenchmarkEvidenceState = Scrub(benchmarkEvidenceState) ?? "missing",
            CpuBaselineState = Scrub(cpuBaselineState) ?? "missing",
            SpeedProofState = Scrub(speedProofState) ?? "missing",
            FallbackState = snapshot.UsedFallback ? "fallback-used" : "not-used",
            CooldownState = Scrub(cooldownState) ?? "none",
            ActiveModelApplicability = Scrub(activeCapability?.ActiveModelApplicability) ?? Scrub(selectedCapability?.ActiveModelApplicability) ?? "unknown",
            ActiveModelApplicabilityReason = Scrub(activeCapability?.ActiveModelApplicabilityReason) ?? Scrub(selectedCapability?.ActiveModelApplicabilityReason),
            InactiveReason = Scrub(snapshot.InactiveReason)
        };
    }

    /// <summary>
    /// Finds the capability whose BackendId equals the given id, ignoring case. When several
    /// capabilities share a backend, the first in snapshot order wins.
    /// </summary>
    private static CapabilityDiagnosticsSummary? FindCapability(AccelerationDiagnosticsSnapshot snapshot, string? backendId)
    {
        // A null, empty or whitespace id short-circuits to null, so no capability with a blank
        // BackendId can be matched by accident.
        if (string.IsNullOrWhiteSpace(backendId))
        {
            return null;
        }

        // Returns null when no capability matches; BuildStateSummary then falls back to the other
        // capability or to unknown.
        return snapshot.Capabilities.FirstOrDefault(capability =>
            string.Equals(capability.BackendId, backendId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Chooses the adapter binding proof state for one validation result. The stored state is used
    /// unless it is unknown, in which case a state is derived from the runtime confirmation.
    /// </summary>
    private static string ResolveAdapterBindingProofState(ValidationDiagnosticsSummary validation)
    {
        // The comparison ignores case, so Unknown and UNKNOWN also trigger derivation. Any other
        // stored word is returned as it is.
        if (!string.Equals(validation.AdapterBindingProofState, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return validation.AdapterBindingProofState;
        }

        // Maps the runtime confirmation to a proof word. Unsupported counts as inferred, because
        // the backend was confirmed but the exact adapter was not. For any other confirmation
        // value, a passed validation yields inferred and a failed one yields unknown.
        return validation.RuntimeAdapterConfirmationState switch
        {
            RuntimeAdapterConfirmationState.Confirmed => "proven",
            RuntimeAdapterConfirmationState.Mismatch => "mismatch",
            RuntimeAdapterConfirmationState.Failed => "failed",
            RuntimeAdapterConfirmationState.NotAttempted => "not-attempted",
            RuntimeAdapterConfirmationState.Unsupported => "inferred",
            _ => validation.Passed ? "inferred" : "unknown"
        };
    }

    /// <summary>
    /// Chooses the explanatory sentence that goes with the proof state. A stored non-blank reason
    /// always wins; otherwise a sentence is built from the confirmation state and the adapter
    /// names.
    /// </summary>
    private static string ResolveAdapterBindingProofReason(ValidationDiagnosticsSummary validation)
    {
        if (!string.IsNullOrWhiteSpace(validation.AdapterBindingProofReason))
        {
            return validation.AdapterBindingProofReason;
        }

        // Arm order matters here. The guarded Confirmed and Unsupported arms come first, so an
        // adapter name is only quoted when it is non-blank. A Confirmed result without an adapter
        // name falls through to the final arm and gets the passed or failed sentence. The quoted
        // names are masked later, because the caller runs the whole sentence through Scrub.
        return validation.RuntimeAdapterConfirmationState switch
        {
            RuntimeAdapterConfirmationState.Confirmed when !string.IsNullOrWhiteSpace(validation.AdapterName)
                => $"Runtime confirmed adapter '{validation.AdapterName}'.",
            RuntimeAdapterConfirmationState.Unsupported when !string.IsNullOrWhiteSpace(validation.CandidateAdapterName)
                => $"Runtime did not expose exact adapter identity; binding is inferred from candidate adapter '{validation.CandidateAdapterName}' and backend confirmation.",
            RuntimeAdapterConfirmationState.Unsupported => "Runtime did not expose exact adapter identity; backend activation is confirmed but adapter binding is not proven.",
            RuntimeAdapterConfirmationState.NotAttempted => "Adapter binding confirmation was not attempted for this validation.",
            RuntimeAdapterConfirmationState.Mismatch => "Runtime adapter identity did not match the candidate adapter.",
            RuntimeAdapterConfirmationState.Failed => "Runtime adapter identity query failed.",
            _ => validation.Passed
                 ? "Backend validation passed, but exact adapter binding proof was not available."
                 : "Backend validation did not pass, so adapter binding proof is unavailable."
        };
    }

    /// <summary>
    /// Decides whether the selected backend has been validated. The sources are tried in order: CPU
    /// short-circuit, the capability's own state, the newest matching validation result, selection
    /// evidence, and finally not-run.
    /// </summary>
    private static string ResolveValidationState(
        AccelerationDiagnosticsSnapshot snapshot,
        CapabilityDiagnosticsSummary? selectedCapability)
    {
        // CPU needs no accelerator validation. The id check ignores case, so Cpu also yields
        // not-applicable.
        if (string.Equals(snapshot.SelectedBackendId, "cpu", StringComparison.OrdinalIgnoreCase))
        {
            return "not-applicable";
        }

        // A blank capability state is treated as absent and lets the search continue.
        if (selectedCapability is not null && !string.IsNullOrWhiteSpace(selectedCapability.ValidationState))
        {
            return selectedCapability.ValidationState;
        }

        // A result counts for the selected backend when either its actual or its requested backend
        // id matches, ignoring case. OrderByDescending is stable, so among results with the same
        // ValidatedAt the one listed first in the snapshot is chosen.
        var latestValidation = snapshot.ValidationResults
            .Where(result => string.Equals(result.ActualBackendId, snapshot.SelectedBackendId, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(result.RequestedBackendId, snapshot.SelectedBackendId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(result => result.ValidatedAt)
            .FirstOrDefault();

        // Example: with no matching result and SelectionEvidence.ValidationPassed false, the
        // result is failed; with that value null or no SelectionEvidence at all, it is not-run.
        return latestValidation is not null
            ? latestValidation.Passed ? "passed" : "failed"
            : snapshot.SelectionEvidence?.ValidationPassed is true ? "passed" : snapshot.SelectionEvidence?.ValidationPassed is false ? "failed" : "not-run";
    }

    /// <summary>
    /// Describes which kind of validation evidence exists at all. Unlike ResolveValidationState, it
    /// looks at every validation result regardless of backend.
    /// </summary>
    private static string ResolveValidationEvidenceState(AccelerationDiagnosticsSnapshot snapshot)
    {
        // An explicit pass or fail in the selection evidence takes precedence, even when
        // validation results are also present.
        if (snapshot.SelectionEvidence?.ValidationPassed is not null)
        {
            return snapshot.SelectionEvidence.ValidationPassed.Value
                ? "selection-evidence-passed"
                : "selection-evidence-failed";
        }

        // With no selection verdict and an empty result list, there is no evidence of any kind.
        if (snapshot.ValidationResults.Count == 0)
        {
            return "missing";
        }

        // A single passing result anywhere in the list is enough for validation-result-present;
        // only when all of them failed is the state validation-result-failed.
        return snapshot.ValidationResults.Any(result => result.Passed)
            ? "validation-result-present"
            : "validation-result-failed";
    }

    /// <summary>
    /// Reports cooldown state for the backends that matter here. Failures of the selected or active
    /// backend come first; failures of other backends only count when none of those exist.
    /// </summary>
    private static string ResolveCooldownState(AccelerationDiagnosticsSnapshot snapshot)
    {
        // Both ids are compared ignoring case, and a failure that matches both the selected and
        // the active backend is kept only once.
        var relevantFailures = snapshot.RecentFailures
            .Where(failure => string.Equals(failure.BackendId, snapshot.SelectedBackendId, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(failure.BackendId, snapshot.ActiveBackendId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Example: two failures for the selected backend, one with CooldownActive true, give
        // active.
        if (relevantFailures.Any(failure => failure.CooldownActive))
        {
            return "active";
        }

        // Relevant failures whose cooldowns have all ended give inactive, even if another backend
        // is cooling down at the moment.
        if (relevantFailures.Count > 0)
        {
            return "inactive";
        }

        // Reached only when there are no failures for the selected or active backend. An active
        // cooldown on some other backend is still reported so it is not hidden.
        return snapshot.RecentFailures.Any(failure => failure.CooldownActive)
            ? "active-for-other-backend"
            : "none";
    }

    /// <summary>
    /// Shared by the speed-proof section and each validation result. It returns an anonymous object
    /// with scrubbed strings and the binding outcome unchanged.
    /// </summary>
    private static object? FormatRuntimeAdapter(WhisperRuntimeAdapterDiagnostic? diagnostic)
    {
        if (diagnostic is not null)
        {
            return new
            {
                RequestedBackendId = Scrub(diagnostic.RequestedBackendId),
                LoadedBackendId = Scrub(diagnostic.LoadedBackendId),
                ResolvedDeviceName = Scrub(diagnostic.ResolvedDeviceName),
                ResolvedVendor = Scrub(diagnostic.ResolvedVendor),
                ResolvedVendorId = Scrub(diagnostic.ResolvedVendorId),
                ResolvedDeviceId = Scrub(diagnostic.ResolvedDeviceId),
                diagnostic.BindingOutcome,
                Detail = Scrub(diagnostic.Detail)
            };
        }

        // A missing diagnostic yields null, which the serializer options drop from the output.
        return null;
    }

    /// <summary>
    /// Unlike the other export shapes, the state summary is a named record. The required members
    /// force BuildStateSummary to set every non-optional field. The three nullable members are
    /// omitted from the JSON when they are null.
    /// </summary>
    private sealed record AccelerationStateSummaryExport
    {
        public required string RequestedBackend { get; init; }
        public required string SelectedBackend { get; init; }
        /// <summary>
        /// Left nullable, unlike the requested, selected and active backends, which default to an
        /// empty string.
        /// </summary>
        public string? RuntimeActualBackend { get; init; }
        public required string ActiveBackend { get; init; }
        public required string ValidationState { get; init; }
        public required string ValidationEvidenceState { get; init; }
        public required string BenchmarkEvidenceState { get; init; }
        public required string CpuBaselineState { get; init; }
        public required string SpeedProofState { get; init; }
        public required string FallbackState { get; init; }
        public required string CooldownState { get; init; }
        /// <summary>
        /// Falls back from the active capability to the selected capability and then to unknown. A
        /// blank value from the active capability is not null, so it still wins.
        /// </summary>
        public required string ActiveModelApplicability { get; init; }
        public string? ActiveModelApplicabilityReason { get; init; }
        public string? InactiveReason { get; init; }
    }

    /// <summary>
    /// Masks local path fragments inside a string. Null, empty and whitespace-only values are
    /// returned unchanged, so callers that need a non-null value add their own fallback.
    /// </summary>
    private static string? Scrub(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value;

        // Drive-letter paths are replaced first. A match runs from the drive letter up to the
        // first whitespace or quote, so Loaded C:\Models\a.bin ok becomes Loaded [local-path] ok.
        var result = WindowsPathRegex().Replace(value, "[local-path]");
        // This catches user folders that are not behind a drive letter, since drive-letter paths
        // were already replaced in full. Only the segment after Users is masked, so a path like
        // \\server\Users\bob\x becomes \\server[user-folder]\x.
        result = UserFolderRegex().Replace(result, "[user-folder]");
        result = FileUriRegex().Replace(result, "file://[local-path]");
        return result;
    }

    /// <summary>
    /// The class is declared partial so that the GeneratedRegex attribute can supply these method
    /// bodies. This pattern matches one ASCII letter, a colon and a backslash, followed by any run
    /// of characters other than whitespace, a double quote or a single quote. It is case-sensitive,
    /// but it accepts both upper- and lower-case drive letters.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]:\\[^\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPathRegex();

    /// <summary>
    /// This pattern matches \Users\ plus one following path segment, ignoring case. It only matches
    /// backslash separators, so forward-slash paths are left untouched.
    /// </summary>
    [GeneratedRegex(@"\\Users\\[^\\\s""']+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UserFolderRegex();

    /// <summary>
    /// This pattern matches only file URIs with three slashes, ignoring case, and continues up to
    /// the next whitespace or quote character.
    /// </summary>
    [GeneratedRegex(@"file:///[^\s""']+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FileUriRegex();
}
