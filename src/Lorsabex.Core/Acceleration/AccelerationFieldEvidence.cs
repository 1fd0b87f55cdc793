/*
 * Turns an acceleration diagnostics snapshot into three kinds of audit output, using only static
 * helpers that keep no state between calls. The classifier reads GPU, NPU and CPU inventory fields
 * and returns a hardware class, a P0 category, an optional P1 category, a confidence level and a
 * list of signal strings. The consistency checker compares the active, requested, selected and
 * runtime backend ids against capabilities, validation results, policy decisions and benchmark
 * evidence. It collects any contradictions as issues and reduces them to one decision. The
 * fallback simulator runs fixed scenarios through a small routing rule that picks "cuda" or "cpu",
 * and checks that each one lands on CPU.
 */
using System.Text.Json;

namespace Lorsabex.Core.Acceleration.FieldEvidence;

/// <summary>
/// Conservative hardware classification from accelerator inventory only.
/// </summary>
public static class AccelerationFieldHardwareClassifier
{
    /// <summary>
    /// Checks run in a fixed order and the first match wins: more than one GPU, then an ARM64 or
    /// Qualcomm CPU, then a Ryzen AI NPU, then an Intel NPU, then no GPU, then an older Windows
    /// build, then the GPU vendor. So an NVIDIA GPU alongside a Ryzen AI NPU yields
    /// "ryzen-ai-candidate", and two adapters yield "multi-gpu" whatever their vendors.
    /// </summary>
    public static HardwareClassificationResult Classify(
        AccelerationDiagnosticsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var signals = new List<string>();
        var gpus = snapshot.Gpus;
        // Missing CPU info becomes an empty string, which ContainsAny never matches, so the
        // qualcomm flag is then false.
        var cpuName = snapshot.Cpu?.Name ?? string.Empty;
        // The process architecture is preferred, and the OS architecture is used only when the
        // process value is null.
        var architecture = snapshot.Cpu?.ProcessArchitecture
            ?? snapshot.Cpu?.OsArchitecture
            ?? string.Empty;

        // Each vendor flag is true if any adapter matches by vendor id, vendor text or adapter
        // name, so several flags can be true at once on multi-adapter systems.
        bool nvidia = HasVendor(gpus, "10DE", "NVIDIA");
        bool amd = HasVendor(gpus, "1002", "AMD");
        bool intel = HasVendor(gpus, "8086", "Intel");
        // Any ARM64 architecture sets this flag even without a Qualcomm or Snapdragon CPU name;
        // matching ignores case, so the two spellings are the same test.
        bool qualcomm = ContainsAny(cpuName, "Qualcomm", "Snapdragon")
            || ContainsAny(architecture, "Arm64", "ARM64");
        bool ryzenAi = snapshot.Npus.Any(npu =>
            ContainsAny(npu.Name, "Ryzen AI", "XDNA")
            || ContainsAny(npu.Vendor, "AMD"));
        // Any NPU with the plain word "NPU" in its name counts here. Because ryzenAi is checked
        // first in the branch order, an AMD NPU named that way still takes the Ryzen AI branch.
        bool intelNpu = snapshot.Npus.Any(npu =>
            ContainsAny(npu.Name, "Intel", "NPU", "AI Boost")
            || ContainsAny(npu.Vendor, "Intel"));

        // Inventory signals come first, in snapshot order, so every result carries them ahead of
        // any branch-specific line; the NPU and GPU-vendor branches add no further line.
        foreach (GpuDiagnosticsSummary detectedGpu in gpus)
        {
            signals.Add($"{detectedGpu.Vendor} {detectedGpu.Name} detected");
        }

        foreach (NpuDiagnosticsSummary npu in snapshot.Npus)
        {
            signals.Add($"{npu.Vendor} {npu.Name} NPU detected");
        }

        if (gpus.Count > 1)
        {
            signals.Add($"{gpus.Count} GPU adapters detected");
            // The hardware class and P0 category are both "multi-gpu"; only P1 reflects NPU or ARM
            // signals, as chosen by CandidateP1.
            return Result(
                "multi-gpu",
                "multi-gpu",
                CandidateP1(ryzenAi, intelNpu, qualcomm),
                "high",
                signals);
        }

        if (qualcomm)
        {
            signals.Add("ARM64 or Qualcomm CPU signal detected");
            // The P0 category is "cpu-only" even when a single GPU is present.
            return Result(
                "qualcomm-arm64-candidate",
                "cpu-only",
                "qualcomm-qnn",
                "high",
                signals);
        }

        if (ryzenAi)
        {
            return Result(
                "ryzen-ai-candidate",
                AmdP0Class(gpus),
                "amd-ryzen-ai-npu",
                "high",
                signals);
        }

        if (intelNpu)
        {
            return Result(
                "intel-npu-candidate",
                IntelP0Class(gpus),
                "intel-openvino",
                "high",
                signals);
        }

        // From here on, no NPU or ARM signal applies.
        if (gpus.Count == 0)
        {
            signals.Add("No GPU adapter was reported");
            return Result("cpu-only", "cpu-only", null, "high", signals);
        }

        // Exactly one adapter remains at this point, since the zero and more-than-one cases
        // returned above, so the vendor flags below describe this same adapter.
        var gpu = gpus[0];

        // This is checked before the vendors, so a qualifying build classifies even an NVIDIA
        // adapter as "older-windows-10-gpu" with medium confidence.
        if (IsOlderWindows10(snapshot))
        {
            signals.Add($"Windows build {snapshot.OsBuild ?? "unknown"} is an older Windows 10 signal");
            return Result("older-windows-10-gpu", "older-windows-10-gpu", null, "medium", signals);
        }

        if (nvidia)
        {
            return Result("nvidia-dgpu", "nvidia-dgpu", null, "high", signals);
        }

        if (amd)
        {
            // An unknown IsIntegrated falls to "amd-dgpu" with confidence lowered to medium; only
            // an explicit true gives "amd-igpu".
            bool? integrated = gpu.IsIntegrated;
            string hardwareClass = integrated == true ? "amd-igpu" : "amd-dgpu";
            return Result(
                hardwareClass,
                hardwareClass,
                null,
                integrated.HasValue ? "high" : "medium",
                signals);
        }

        if (intel)
        {
            // The class is "intel-igpu" whatever IsIntegrated says; the flag only decides between
            // high and medium confidence.
            bool? integrated = gpu.IsIntegrated;
            return Result(
                "intel-igpu",
                "intel-igpu",
                null,
                integrated.HasValue ? "high" : "medium",
                signals);
        }

        // Reached when the single adapter matches none of the three vendor tests.
        signals.Add("GPU vendor could not be classified");
        return Result("unknown", "unknown", null, "low", signals);
    }

    /// <summary>
    /// Unlike the AMD vendor branch in Classify, which treats an unknown IsIntegrated as dedicated,
    /// this returns "amd-dgpu" only for an explicit false. A null flag or an empty adapter list
    /// gives "amd-igpu".
    /// </summary>
    private static string AmdP0Class(
        IReadOnlyList<GpuDiagnosticsSummary> gpus)
    {
        var gpu = gpus.FirstOrDefault();
        // An AMD accelerator signal does not make a plain laptop GPU or unknown
        // APU eligible. Unknown remains visibly different from dedicated so a
        // Ryzen AI predicate cannot be satisfied by an ambiguous GPU shape.
        if (gpu is not null && gpu.IsIntegrated == false)
        {
            return "amd-dgpu";
        }

        return "amd-igpu";
    }

    /// <summary>
    /// With no adapter, the Intel NPU case falls back to "cpu-only"; any adapter, of any vendor,
    /// gives "intel-igpu".
    /// </summary>
    private static string IntelP0Class(
        IReadOnlyList<GpuDiagnosticsSummary> gpus)
    {
        return gpus.Count == 0 ? "cpu-only" : "intel-igpu";
    }

    /// <summary>
    /// Picks one P1 category, with AMD ahead of Intel ahead of Qualcomm, so a system with both AMD
    /// and Intel NPU signals reports only "amd-ryzen-ai-npu". Returns null when none apply.
    /// </summary>
    private static string? CandidateP1(
        bool amd,
        bool intel,
        bool qualcomm) =>
        amd ? "amd-ryzen-ai-npu"
        : intel ? "intel-openvino"
        : qualcomm ? "qualcomm-qnn"
        : null;

    /// <summary>
    /// A null or non-numeric build fails parsing and yields false. For example, "19045" yields true
    /// and "22631" yields false.
    /// </summary>
    private static bool IsOlderWindows10(AccelerationDiagnosticsSnapshot snapshot) =>
        int.TryParse(snapshot.OsBuild, out var build) && build < 22000;

    private static bool HasVendor(
        IEnumerable<GpuDiagnosticsSummary> gpus,
        string vendorId,
        string vendorName) =>
        gpus.Any(gpu =>
            string.Equals(gpu.VendorId, vendorId, StringComparison.OrdinalIgnoreCase)
            || ContainsAny(gpu.Vendor, vendorName)
            || ContainsAny(gpu.Name, vendorName));

    /// <summary>
    /// A null value matches nothing. Matching is a case-insensitive substring search, so "AMD" also
    /// matches any text that merely contains those letters.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] candidates) =>
        candidates.Any(candidate =>
            value?.Contains(candidate, StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// P1 is null for every branch except multi-gpu, Qualcomm, Ryzen AI and Intel NPU.
    /// </summary>
    private static HardwareClassificationResult Result(
        string hardwareClass,
        string p0Category,
        string? p1Category,
        string confidence,
        IReadOnlyList<string> signals) =>
        new()
        {
            HardwareClass = hardwareClass,
            P0Category = p0Category,
            P1Category = p1Category,
            Confidence = confidence,
            Signals = signals
        };
}

/// <summary>
/// Semantic consistency checks over diagnostic evidence for auditors.
/// </summary>
public static class AccelerationFieldConsistencyChecker
{
    /// <summary>
    /// Runs eight rules in a fixed order over the same snapshot, appending each violation as an
    /// issue with an id, severity, message and JSON path, and the severities then decide the
    /// verdict. The rules are independent, so one snapshot can raise several issues, and the
    /// candidate rule can fire once per candidate.
    /// </summary>
    public static AccelerationConsistencyReport Check(
        AccelerationDiagnosticsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var issues = new List<AccelerationConsistencyIssue>();
        string active = snapshot.ActiveBackendId;
        // The first capability whose backend id equals the active id, ignoring case, stands for
        // the active backend. Its validation result is then looked up by capability id, and both
        // stay null when nothing matches.
        CapabilityDiagnosticsSummary? activeCapability = snapshot.Capabilities
            .FirstOrDefault(capability =>
                string.Equals(
                    capability.BackendId,
                    active,
                    StringComparison.OrdinalIgnoreCase));
        ValidationDiagnosticsSummary? activeValidation = activeCapability is null
            ? null
            : snapshot.ValidationResults.FirstOrDefault(validation =>
                string.Equals(
                    validation.CapabilityId,
                    activeCapability.CapabilityId,
                    StringComparison.OrdinalIgnoreCase));

        // A non-CPU active backend needs a passed validation result unless its capability status
        // is EvaluationOnly. When no capability matched, the status string is null, so a missing
        // capability also raises this issue.
        if (!IsCpu(active)
            && activeValidation?.Passed != true
            && !string.Equals(
                activeCapability?.Status.ToString(),
                "EvaluationOnly",
                StringComparison.OrdinalIgnoreCase))
        {
            Add(
                issues,
                "ACCEL-G1-ACTIVE-WITHOUT-VALIDATION",
                "high",
                $"{active} is active without passed validation evidence.",
                "$.accelerationDiagnostics.activeBackendId");
        }

        // Either action on the active backend counts as blocking; only the first matching policy
        // is named in the message.
        AccelerationPolicyDiagnosticsSummary? blockingPolicy = snapshot.PolicyDecisions
            .FirstOrDefault(policy =>
                string.Equals(
                    policy.BackendId,
                    active,
                    StringComparison.OrdinalIgnoreCase)
                && (string.Equals(
                        policy.Action,
                        "disableBackend",
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(
                        policy.Action,
                        "preferCpu",
                        StringComparison.OrdinalIgnoreCase)));
        if (blockingPolicy is not null && !IsCpu(active))
        {
            Add(
                issues,
                "ACCEL-G2-POLICY-VIOLATION",
                "critical",
                $"{active} is active despite policy action {blockingPolicy.Action}.",
                "$.accelerationDiagnostics.policyDecisions");
        }

        // A null requested id is not CPU, since string.Equals with null is false, so it counts
        // here as a non-CPU request. Any recorded inactive reason or selection reason silences the
        // issue.
        if (!snapshot.UsedFallback
            && IsCpu(active)
            && !IsCpu(snapshot.RequestedBackendId)
            && string.IsNullOrWhiteSpace(snapshot.InactiveReason)
            && snapshot.SelectionReasons.Count == 0)
        {
            Add(
                issues,
                "ACCEL-G3-FALLBACK-CONTRADICTION",
                "high",
                "CPU is active after a non-CPU request, but fallback is false and no reason is recorded.",
                "$.accelerationDiagnostics.usedFallback");
        }

        // Compares the selected backend's evidence with the active backend's validation result; if
        // no validation was found for the active backend, this rule does not fire.
        if (!IsCpu(snapshot.SelectedBackendId)
            && snapshot.SelectionEvidence?.ValidationPassed == true
            && activeValidation is not null
            && !activeValidation.ActualBackendConfirmed)
        {
            Add(
                issues,
                "ACCEL-G4-ACTUAL-BACKEND-CONTRADICTION",
                "high",
                "Selection evidence claims validation passed while validation did not confirm the actual backend.",
                "$.accelerationDiagnostics.validationResults");
        }

        ActiveBackendPerformanceEvidence? performance =
            snapshot.PerformanceEvidence;
        // BenchmarkEvidenceState is read only after the null-conditional check has shown
        // performance is non-null and claims production proof.
        if (performance?.ProductionProofClaimed == true
            && performance.BenchmarkEvidenceState is
                "not-required-for-startup-selection"
                or "not-required-for-selection")
        {
            Add(
                issues,
                "ACCEL-G5-BENCHMARK-MISUSE",
                "high",
                "Benchmark evidence marked as unnecessary for startup selection is claimed as production proof.",
                "$.accelerationDiagnostics.performanceEvidence");
        }

        // This is a warning only, so on its own it leads to "valid-with-warnings", not "invalid".
        if (snapshot.Cpu?.RestrictionLikely == true
            && snapshot.CpuBaselineBenchmark?.RealTimeFactor is not null)
        {
            Add(
                issues,
                "ACCEL-G6-CPU-RESTRICTION-BENCHMARK",
                "warning",
                "CPU benchmark may be constrained by process policy and must not be used as production threshold evidence without corroborating unrestricted runs.",
                "$.accelerationDiagnostics.cpuBaselineBenchmark");
        }

        // Only entries flagged as candidates and not exempted by
        // RequiresCandidateValidationReference need a validation result with the same capability
        // id.
        foreach (BackendCandidateDiagnosticsSummary candidate in snapshot
            .BackendCandidates
            .Where(candidate =>
                candidate.Candidate
                && RequiresCandidateValidationReference(candidate)))
        {
            if (!snapshot.ValidationResults.Any(validation =>
                string.Equals(
                    validation.CapabilityId,
                    candidate.CapabilityId,
                    StringComparison.OrdinalIgnoreCase)))
            {
                Add(
                    issues,
                    "ACCEL-G7-CANDIDATE-VALIDATION-MISMATCH",
                    "warning",
                    $"Candidate {candidate.CapabilityId} has no capability-level validation reference.",
                    "$.accelerationDiagnostics.backendCandidates");
            }
        }

        // The comparison is null-safe, so a null runtime id never raises this issue.
        if (!IsCpu(snapshot.RequestedBackendId)
            && string.Equals(
                snapshot.RuntimeActualBackendId,
                "cpu",
                StringComparison.OrdinalIgnoreCase)
            && !IsCpu(active))
        {
            Add(
                issues,
                "ACCEL-G8-SILENT-CPU-FALLBACK",
                "critical",
                "The runtime reported CPU fallback while diagnostics still mark an accelerated backend active.",
                "$.accelerationDiagnostics.runtimeActualBackendId");
        }

        // Any critical or high issue makes the report invalid; otherwise any issue gives
        // "valid-with-warnings". For example, a policy violation plus a CPU-restriction warning
        // gives "invalid", while that warning alone gives "valid-with-warnings".
        bool invalid = issues.Any(issue =>
            issue.Severity is "critical" or "high");
        return new AccelerationConsistencyReport
        {
            ConsistencyDecision = invalid
                ? "invalid"
                : issues.Count > 0
                    ? "valid-with-warnings"
                    : "valid",
            Issues = issues
        };
    }

    /// <summary>
    /// A candidate is exempt when it is candidate-only, is scoped inventory-only, or has either
    /// not-run validation state. The comparisons ignore case, and a null scope or state does not
    /// exempt it.
    /// </summary>
    private static bool RequiresCandidateValidationReference(
        BackendCandidateDiagnosticsSummary candidate) =>
        !candidate.CandidateOnly
        && !string.Equals(
            candidate.ValidationScope,
            "inventory-only",
            StringComparison.OrdinalIgnoreCase)
        && !string.Equals(
            candidate.ValidationState,
            "not-run-per-adapter",
            StringComparison.OrdinalIgnoreCase)
        && !string.Equals(
            candidate.ValidationState,
            "not-run",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null id never counts as CPU.
    /// </summary>
    private static bool IsCpu(string backendId) =>
        string.Equals(backendId, "cpu", StringComparison.OrdinalIgnoreCase);

    private static void Add(
        ICollection<AccelerationConsistencyIssue> issues,
        string id,
        string severity,
        string message,
        string path) =>
        issues.Add(new AccelerationConsistencyIssue
        {
            Id = id,
            Severity = severity,
            Message = message,
            Path = path
        });
}

/// <summary>
/// Non-destructive simulation of CPU fallback decision paths.
/// </summary>
public static class AccelerationFallbackSimulator
{
    /// <summary>
    /// Each scenario moves exactly one of the four routing conditions away from its permissive
    /// default, and every scenario expects CPU.
    /// </summary>
    public static IReadOnlyList<AccelerationFallbackSimulationResult> RunAll() =>
    [
        Run(
            "policy-disable",
            "Policy action disableBackend",
            policyAllowsBackend: false,
            runtimeAvailable: true,
            validationPassed: true,
            cooldownActive: false),
        Run(
            "missing-runtime",
            "Required runtime component unavailable",
            runtimeAvailable: false,
            validationPassed: true,
            cooldownActive: false),
        Run(
            "validation-failure",
            "Backend validation failed",
            runtimeAvailable: true,
            validationPassed: false,
            cooldownActive: false),
        Run(
            "runtime-cooldown",
            "Recent runtime failure activated cooldown",
            runtimeAvailable: true,
            validationPassed: true,
            cooldownActive: true)
    ];

    /// <summary>
    /// Routes to "cuda" only when policy allows, the runtime is present, validation passed and no
    /// cooldown is active; any one failing condition routes to "cpu". The result is only ever one
    /// of those two values, so Passed is true exactly when CPU was chosen. For "runtime-cooldown",
    /// cooldownActive true gives "cpu", fallback true and a passed result.
    /// </summary>
    private static AccelerationFallbackSimulationResult Run(
        string scenarioId,
        string trigger,
        bool policyAllowsBackend = true,
        bool runtimeAvailable = true,
        bool validationPassed = true,
        bool cooldownActive = false)
    {
        string simulated = policyAllowsBackend
            && runtimeAvailable
            && validationPassed
            && !cooldownActive
                ? "cuda"
                : "cpu";
        bool fallback = !string.Equals(simulated, "cuda", StringComparison.OrdinalIgnoreCase);
        bool passed = fallback
            && string.Equals(simulated, "cpu", StringComparison.OrdinalIgnoreCase);
        // Only a result object is built; no policy or runtime state is read or changed.
        return new AccelerationFallbackSimulationResult
        {
            ScenarioId = scenarioId,
            Trigger = trigger,
            ExpectedBackendId = "cpu",
            SimulatedBackendId = simulated,
            FallbackUsed = fallback,
            Passed = passed,
            Reason = passed
                ? $"{trigger}; routing selected CPU without mutating live policy or runtime state."
                : $"{trigger}; routing did not select the expected CPU fallback."
        };
    }
}
