namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Safe aggregate power/thermal state. Timestamps, user names, and device instance paths stay in
/// the low-level diagnostics context rather than this public model.
/// </summary>
public sealed record PowerThermalDiagnosticsSummary
{
    public required bool OnAcPower { get; init; }

    public required bool BatterySaverEnabled { get; init; }

    public required string PowerSource { get; init; }

    public required string PowerProfile { get; init; }

    /// <summary>
    /// Check ThermalSensorDataAvailable before treating this as measured sensor data.
    /// </summary>
    public required string ThermalProxy { get; init; }

    public required bool ThermalSensorDataAvailable { get; init; }

    /// <summary>
    /// Names where these power values were read from.
    /// </summary>
    public required string SignalSource { get; init; }
}
