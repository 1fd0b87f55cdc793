/*
 * Maps each acceleration field test profile to a fixed definition record. The record states which
 * kinds of work the profile may run, whether it needs advanced consent, and its default timeout in
 * seconds. Get builds a fresh record on every call from a switch. All calls Get once for each of
 * the six profiles during static initialization and keeps that list. The definitions have
 * init-only properties, so callers cannot change them after creation, and two definitions for the
 * same profile compare equal by value.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorsabex.Core.Acceleration.FieldEvidence;

/// <summary>
/// Named bounded test profiles for safe field-evidence collection.
/// </summary>
public sealed record AccelerationFieldTestProfileDefinition
{
    /// <summary>
    /// Echoes the enum value the definition was built for; Get sets it from its own argument.
    /// </summary>
    public required AccelerationFieldTestProfile Profile { get; init; }
    /// <summary>
    /// Stable lowercase hyphenated key for the profile, such as "short-benchmark", and distinct for
    /// each of the six profiles Get handles.
    /// </summary>
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// The three Can flags gate independent kinds of work, and a profile may allow any combination
    /// of them, from none for PassiveSnapshot to all three for HardwareMatrix.
    /// </summary>
    public required bool CanRunValidation { get; init; }
    public required bool CanRunBenchmark { get; init; }
    public required bool CanRunFallbackSimulation { get; init; }
    /// <summary>
    /// True only for FallbackSimulation and HardwareMatrix, which are also the only two profiles
    /// that allow fallback simulation.
    /// </summary>
    public required bool RequiresAdvancedConsent { get; init; }
    /// <summary>
    /// Timeout in seconds; Get uses values from 30 for PassiveSnapshot up to 600 for
    /// ComparativeBenchmark and HardwareMatrix.
    /// </summary>
    public required int DefaultTimeoutSeconds { get; init; }
}

public static class AccelerationFieldTestProfiles
{
    /// <summary>
    /// Returns a new definition on every call, so callers comparing results should rely on record
    /// value equality rather than reference identity. Any enum value outside the six handled cases,
    /// such as an out-of-range integer cast to the enum, throws ArgumentOutOfRangeException.
    /// </summary>
    public static AccelerationFieldTestProfileDefinition Get(
        AccelerationFieldTestProfile profile) => profile switch
    {
        AccelerationFieldTestProfile.PassiveSnapshot => new()
        {
            Profile = profile,
            Id = "passive-snapshot",
            DisplayName = "Passive snapshot",
            Description = "Collect current and cached acceleration diagnostics without running tests.",
            CanRunValidation = false,
            CanRunBenchmark = false,
            CanRunFallbackSimulation = false,
            RequiresAdvancedConsent = false,
            DefaultTimeoutSeconds = 30
        },
        AccelerationFieldTestProfile.SafeValidation => new()
        {
            Profile = profile,
            Id = "safe-validation",
            DisplayName = "Safe acceleration validation",
            Description = "Run bounded validation for supported production acceleration backends.",
            CanRunValidation = true,
            CanRunBenchmark = false,
            CanRunFallbackSimulation = false,
            RequiresAdvancedConsent = false,
            DefaultTimeoutSeconds = 120
        },
        AccelerationFieldTestProfile.ShortBenchmark => new()
        {
            Profile = profile,
            Id = "short-benchmark",
            DisplayName = "Short benchmark evidence",
            Description = "Run safe validation and the generated short acceleration benchmark.",
            CanRunValidation = true,
            CanRunBenchmark = true,
            CanRunFallbackSimulation = false,
            RequiresAdvancedConsent = false,
            DefaultTimeoutSeconds = 180
        },
        AccelerationFieldTestProfile.ComparativeBenchmark => new()
        {
            Profile = profile,
            Id = "comparative-benchmark",
            DisplayName = "Comparative benchmark evidence",
            Description = "Run safe validation and bounded generated-audio timings for CPU, the active accelerated backend, and Vulkan when present.",
            CanRunValidation = true,
            CanRunBenchmark = true,
            CanRunFallbackSimulation = false,
            RequiresAdvancedConsent = false,
            DefaultTimeoutSeconds = 600
        },
        AccelerationFieldTestProfile.FallbackSimulation => new()
        {
            Profile = profile,
            Id = "fallback-simulation",
            DisplayName = "Fallback simulation",
            Description = "Run non-destructive fallback simulations for policy, runtime, validation, and cooldown failures.",
            CanRunValidation = false,
            CanRunBenchmark = false,
            CanRunFallbackSimulation = true,
            RequiresAdvancedConsent = true,
            DefaultTimeoutSeconds = 120
        },
        AccelerationFieldTestProfile.HardwareMatrix => new()
        {
            Profile = profile,
            Id = "hardware-matrix",
            DisplayName = "Hardware-matrix validation",
            Description = "QA-only evidence collection for formal hardware-matrix validation. Requires explicit evidence for " +
                "lifecycle, provider-failure, power, correctness, and cache-invalidation scenarios.",
            CanRunValidation = true,
            CanRunBenchmark = true,
            CanRunFallbackSimulation = true,
            RequiresAdvancedConsent = true,
            DefaultTimeoutSeconds = 600
        },
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
    };

    /// <summary>
    /// Built once when the class is first initialized, ordered from passive snapshot to hardware
    /// matrix. Adding an entry here without a matching case in Get makes type initialization throw.
    /// </summary>
    public static IReadOnlyList<AccelerationFieldTestProfileDefinition> All { get; } =
    [
        Get(AccelerationFieldTestProfile.PassiveSnapshot),
        Get(AccelerationFieldTestProfile.SafeValidation),
        Get(AccelerationFieldTestProfile.ShortBenchmark),
        Get(AccelerationFieldTestProfile.ComparativeBenchmark),
        Get(AccelerationFieldTestProfile.FallbackSimulation),
        Get(AccelerationFieldTestProfile.HardwareMatrix)
    ];
}
