namespace Lorsabex.Core.Acceleration.FieldEvidence;

/// <summary>Canonical hardware matrix scenario ids.</summary>
public static class HardwareMatrixScenarioIds
{
    /// <summary>
    /// The id is the literal "cold-start", not the member name, so renaming the constant keeps the
    /// id while editing the literal changes it.
    /// </summary>
    public const string ColdStartup = "cold-start";
    public const string ActiveModelValidation = "active-model-validation";
    public const string CorrectnessCorpus = "correctness-corpus";
    public const string ForcedProviderFailure = "forced-provider-failure";
    /// <summary>
    /// AC and battery power are separate ids, and Required lists both.
    /// </summary>
    public const string AcPower = "ac-power";
    public const string BatteryPower = "battery-power";
    public const string SleepResume = "sleep-resume";
    /// <summary>
    /// Every constant here also appears in Required, in the same order; a new id left out of that
    /// list is not required.
    /// </summary>
    public const string DriverChangeCacheInvalidation = "driver-change-cache-invalidation";

    /// <summary>Full list of required scenarios for a passing Battery Engine Matrix run.</summary>
    public static IReadOnlyList<string> Required { get; } =
    [
        ColdStartup,
        ActiveModelValidation,
        CorrectnessCorpus,
        ForcedProviderFailure,
        AcPower,
        BatteryPower,
        SleepResume,
        DriverChangeCacheInvalidation
    ];
}

/// <summary>
/// Structured Battery Engine Matrix evidence document.
/// </summary>
public sealed record HardwareMatrixEvidence
{
    /// <summary>Stable matrix run identifier.</summary>
    public required string MatrixRunId { get; init; }

    /// <summary>Version of the test plan the matrix ran against.</summary>
    public required string TestPlanVersion { get; init; }

    /// <summary>Matrix start timestamp (UTC).</summary>
    public required DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>Matrix completion timestamp (UTC).</summary>
    public required DateTimeOffset CompletedAtUtc { get; init; }

    /// <summary>passed, blocked, partial, or failed.</summary>
    public required string CompletionState { get; init; }

    /// <summary>Scenario outcomes in matrix order.</summary>
    public IReadOnlyList<HardwareMatrixScenarioEvidence> Scenarios { get; init; } = [];
}
