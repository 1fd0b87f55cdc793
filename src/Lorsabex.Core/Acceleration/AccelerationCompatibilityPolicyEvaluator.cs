/*
 * Evaluates an ordered list of acceleration compatibility rules against a capability, backend,
 * hardware, app version, model and optional provider evidence. The first enabled rule whose
 * criteria all match, and whose rollout bucket falls under its percentage, decides the action.
 * Blank or null criteria act as wildcards. A missing adapter or provider context only matches
 * rules that set none of the criteria needing it. The rollout bucket is derived from a SHA-256
 * hash, so a given rule, app version and identity always land in the same bucket from 0 to 99.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Provider evidence passed to Evaluate. A null property only causes a mismatch when a rule sets
/// the matching criterion.
/// </summary>
public sealed record ProviderPolicyContext
{
    public string? RuntimeVersion { get; init; }
    public string? DeviceId { get; init; }
    public string? ValidationLevel { get; init; }
    public int? ValidationCacheSchemaVersion { get; init; }
    public int? BenchmarkEvidenceVersion { get; init; }
}

/// <summary>
/// Outcome of Evaluate. Matched is false both when no policy is supplied and when the default
/// action was applied.
/// </summary>
public sealed record AccelerationPolicyDecision
{
    public required bool Matched { get; init; }
    public string? RuleId { get; init; }
    public string Action { get; init; } = "allow";
    public string? Reason { get; init; }
    public WhisperAdapterSelectionPolicy? WhisperAdapterSelection { get; init; }
    /// <summary>
    /// Set only on decisions produced by a matching rule; default decisions leave both rollout
    /// fields null.
    /// </summary>
    public int? RolloutBucket { get; init; }
    public int? RolloutPercentage { get; init; }

    /// <summary>
    /// Case-insensitive, so a rule action kept as "PreferCpu" still blocks. "allow" and
    /// "allowBackend" never block.
    /// </summary>
    public bool BlocksAcceleration =>
        string.Equals(Action, "disableBackend", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Action, "preferCpu", StringComparison.OrdinalIgnoreCase);
}

public static class AccelerationCompatibilityPolicyEvaluator
{
    /// <summary>
    /// Rules are tried in list order and the first full match wins, so the order of the policy's
    /// rules decides precedence between overlapping rules.
    /// </summary>
    public static AccelerationPolicyDecision Evaluate(
        AccelerationCompatibilityPolicy? policy,
        string capabilityId,
        string backendId,
        HardwareInventory hardware,
        string appVersion,
        Lorsabex.Core.Asr.Models.ModelMetadata? model,
        ProviderPolicyContext? providerContext = null,
        HardwareAdapter? candidateAdapter = null,
        string? rolloutIdentity = null)
    {
        if (policy is null)
        {
            return Allow();
        }

        if (policy.Rules is null || policy.Rules.Count == 0)
        {
            return DefaultDecision(policy.DefaultAction);
        }

        foreach (var rule in policy.Rules)
        {
            // The cheap backend and capability check runs before the hardware, version, model and
            // evidence checks.
            if (!rule.Enabled || !MatchesBackend(rule, capabilityId, backendId))
            {
                continue;
            }

            if (!MatchesHardware(rule.Match, hardware, candidateAdapter) ||
                !MatchesVersionRange(appVersion, rule.Match.AppVersionMin, rule.Match.AppVersionMaxExclusive) ||
                !MatchesOsBuild(hardware.OsBuild, rule.Match.OsBuildMin, rule.Match.OsBuildMaxExclusive) ||
                !MatchesModel(rule.Match, model) ||
                !MatchesProviderEvidence(rule.Match, providerContext))
            {
                continue;
            }

            // The bucket is computed only after every criterion has matched, and is returned in
            // the decision for diagnostics.
            var rolloutBucket = CalculateRolloutBucket(rule, hardware, appVersion, rolloutIdentity);
            if (!IsInRollout(rule, rolloutBucket))
            {
                continue;
            }

            return new AccelerationPolicyDecision
            {
                Matched = true,
                RuleId = rule.Id,
                Action = NormalizeAction(rule.Action),
                Reason = rule.Reason,
                WhisperAdapterSelection = rule.WhisperAdapterSelection,
                RolloutBucket = rolloutBucket,
                RolloutPercentage = Math.Clamp(rule.RolloutPercentage, 0, 100)
            };
        }

        return DefaultDecision(policy.DefaultAction);
    }

    private static AccelerationPolicyDecision Allow() => new()
    {
        Matched = false,
        Action = "allow",
        Reason = "No acceleration policy was supplied; built-in default action allow applied."
    };

    private static AccelerationPolicyDecision DefaultDecision(string? action)
    {
        var normalized = NormalizeAction(action);
        return new AccelerationPolicyDecision
        {
            Matched = false,
            Action = normalized,
            Reason = $"No rule matched; default action {normalized} applied."
        };
    }

    /// <summary>
    /// Whitespace or any unrecognised action falls back to "allow". Known actions are returned
    /// trimmed but with their original casing, for example " PreferCpu " becomes "PreferCpu".
    /// </summary>
    private static string NormalizeAction(string? action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return "allow";
        }

        var trimmed = action.Trim();
        if (!trimmed.Equals("allow", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.Equals("allowBackend", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.Equals("disableBackend", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.Equals("preferCpu", StringComparison.OrdinalIgnoreCase))
        {
            return "allow";
        }

        return trimmed;
    }

    /// <summary>
    /// A backend ID set on the rule itself and one set in its match must both equal backendId when
    /// present.
    /// </summary>
    private static bool MatchesBackend(AccelerationCompatibilityRule rule, string capabilityId, string backendId)
    {
        var match = rule.Match;
        return MatchesOptional(rule.BackendId, backendId) &&
               MatchesOptional(match.CapabilityId, capabilityId) &&
               MatchesOptional(match.BackendId, backendId);
    }

    private static bool MatchesHardware(
        AccelerationCompatibilityMatch match,
        HardwareInventory hardware,
        HardwareAdapter? candidateAdapter)
    {
        // A candidate adapter takes precedence over the inventory's primary GPU, so each adapter
        // can be judged separately.
        var adapter = candidateAdapter ?? hardware.PrimaryGpu;
        if (adapter is null)
        {
            // With no adapter, any GPU or driver criterion makes the rule not match rather than
            // being skipped.
            return string.IsNullOrWhiteSpace(match.GpuVendor) &&
                   string.IsNullOrWhiteSpace(match.GpuNameContains) &&
                   string.IsNullOrWhiteSpace(match.GpuVendorId) &&
                   string.IsNullOrWhiteSpace(match.GpuDeviceId) &&
                   match.DriverVersionMin is null &&
                   match.DriverVersionMaxExclusive is null;
        }

        return MatchesOptional(match.GpuVendor, adapter.Vendor) &&
               ContainsOptional(adapter.Name, match.GpuNameContains) &&
               MatchesOptional(match.GpuVendorId, adapter.VendorId) &&
               MatchesOptional(match.GpuDeviceId, adapter.DeviceId) &&
               MatchesVersionRange(adapter.DriverVersion, match.DriverVersionMin, match.DriverVersionMaxExclusive);
    }

    /// <summary>
    /// The artifact hash prefers the file-level SHA-256 and falls back to the model-level one. With
    /// a null model, only rules with blank model criteria match.
    /// </summary>
    private static bool MatchesModel(AccelerationCompatibilityMatch match, Lorsabex.Core.Asr.Models.ModelMetadata? model) =>
        MatchesOptional(match.ModelEngineId, model?.EngineId) &&
        MatchesOptional(match.ModelId, model?.Id) &&
        MatchesOptional(match.ModelArtifactVersion, model?.Version) &&
        MatchesOptional(match.ModelArtifactSha256, model?.File.Sha256 ?? model?.Sha256);

    private static bool MatchesProviderEvidence(AccelerationCompatibilityMatch match, ProviderPolicyContext? context)
    {
        if (context is null)
        {
            return match.ProviderRuntimeVersionMin is null &&
                   match.ProviderRuntimeVersionMaxExclusive is null &&
                   string.IsNullOrWhiteSpace(match.ProviderDeviceId) &&
                   string.IsNullOrWhiteSpace(match.ValidationLevel) &&
                   match.ValidationCacheSchemaVersion is null &&
                   match.BenchmarkEvidenceVersion is null;
        }

        return MatchesVersionRange(
                   context.RuntimeVersion,
                   match.ProviderRuntimeVersionMin,
                   match.ProviderRuntimeVersionMaxExclusive) &&
               MatchesOptional(match.ProviderDeviceId, context.DeviceId) &&
               MatchesOptional(match.ValidationLevel, context.ValidationLevel) &&
               (match.ValidationCacheSchemaVersion is null ||
                match.ValidationCacheSchemaVersion == context.ValidationCacheSchemaVersion) &&
               (match.BenchmarkEvidenceVersion is null ||
                match.BenchmarkEvidenceVersion == context.BenchmarkEvidenceVersion);
    }

    /// <summary>
    /// An unparseable build such as "22631.1" fails any configured bound but passes when neither
    /// bound is set.
    /// </summary>
    private static bool MatchesOsBuild(string osBuild, int? min, int? maxExclusive)
    {
        if (min is null && maxExclusive is null)
        {
            return true;
        }

        if (!int.TryParse(osBuild, out var build))
        {
            return false;
        }

        return (min is null || build >= min.Value) &&
               (maxExclusive is null || build < maxExclusive.Value);
    }

    /// <summary>
    /// A bound that is present but blank makes the rule unmatchable instead of being ignored. An
    /// unparseable version or bound also fails. For example, actual 1.5 with bounds 1.2 and 2.0
    /// passes, while 2.0 fails because the maximum is exclusive. Note that Version treats "1.2" as
    /// lower than "1.2.0".
    /// </summary>
    private static bool MatchesVersionRange(string? version, string? min, string? maxExclusive)
    {
        if ((min is not null && string.IsNullOrWhiteSpace(min)) ||
            (maxExclusive is not null && string.IsNullOrWhiteSpace(maxExclusive)))
        {
            return false;
        }

        if (min is null && maxExclusive is null)
        {
            return true;
        }

        if (!TryParseVersion(version, out var actual))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(min))
        {
            if (!TryParseVersion(min, out var minimum) || actual < minimum)
            {
                return false;
            }
        }

        return string.IsNullOrWhiteSpace(maxExclusive) ||
               (TryParseVersion(maxExclusive, out var exclusiveMaximum) && actual < exclusiveMaximum);
    }

    private static bool TryParseVersion(string? value, out Version version)
    {
        // Assigns the out value first because the short-circuit can return false before
        // Version.TryParse runs.
        version = new Version();
        return !string.IsNullOrWhiteSpace(value) && Version.TryParse(value.Trim(), out version!);
    }

    /// <summary>
    /// A blank expected value is a wildcard. Otherwise both sides are trimmed and compared ignoring
    /// case, and a null actual never matches.
    /// </summary>
    private static bool MatchesOptional(string? expected, string? actual)
    {
        if (string.IsNullOrWhiteSpace(expected))
        {
            return true;
        }

        return string.Equals(expected.Trim(), actual?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsOptional(string? actual, string? expectedSubstring)
    {
        if (string.IsNullOrWhiteSpace(expectedSubstring))
        {
            return true;
        }

        // Unlike MatchesOptional, the expected substring is not trimmed, so surrounding spaces in
        // the rule take part in the search.
        return actual?.Contains(expectedSubstring, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// A percentage of 30 admits buckets 0 through 29, about 30% of identities. Zero or negative
    /// admits none, and 100 or more admits all.
    /// </summary>
    private static bool IsInRollout(AccelerationCompatibilityRule rule, int rolloutBucket)
    {
        var percentage = Math.Clamp(rule.RolloutPercentage, 0, 100);
        return percentage >= 100 || (percentage > 0 && rolloutBucket < percentage);
    }

    private static int CalculateRolloutBucket(
        AccelerationCompatibilityRule rule,
        HardwareInventory hardware,
        string appVersion,
        string? rolloutIdentity)
    {
        // Without an explicit identity, the CPU name, primary GPU name and OS build are used. This
        // uses the primary GPU even when a candidate adapter was evaluated.
        var hardwareIdentity = string.IsNullOrWhiteSpace(rolloutIdentity)
            ? $"legacy|{hardware.CpuName}|{hardware.PrimaryGpu?.Name}|{hardware.OsBuild}"
            : rolloutIdentity.Trim();
        // Including the rule ID and app version gives each rule an independent bucket and
        // reshuffles buckets when the app version changes.
        var source = $"{rule.Id}|{appVersion}|{hardwareIdentity}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        // Reads the first four hash bytes as an unsigned integer in platform byte order and takes
        // it modulo 100. For example, 1234567 gives bucket 67, which is admitted only when the
        // percentage exceeds 67.
        return (int)(BitConverter.ToUInt32(hash, 0) % 100);
    }
}
