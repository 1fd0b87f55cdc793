namespace Lorsabex.Core.Platform;

/// <summary>
/// Identity-only subset of ForegroundWindowInfo. It omits Title and IsElevated, so code that binds
/// to a target does not depend on them.
/// </summary>
public record ForegroundTargetInfo
{
    public nint Handle { get; init; }
    public string ProcessName { get; init; } = string.Empty;
    public int ProcessId { get; init; }
    /// <summary>
    /// Null when the start time is unavailable, as in ForegroundWindowInfo.
    /// </summary>
    public long? ProcessStartTimeUtcTicks { get; init; }
    public bool IsConsole { get; init; }
}

public record ForegroundWindowInfo
{
    public nint Handle { get; init; }
    public string Title { get; init; } = string.Empty;
    public string ProcessName { get; init; } = string.Empty;
    public int ProcessId { get; init; }

    /// <summary>
    /// Start time in UTC ticks, or null when the platform cannot supply it
    /// (process not found, permission denied, or an implausible timestamp).
    /// </summary>
    public long? ProcessStartTimeUtcTicks { get; init; }

    /// <summary>
    /// True when the window belongs to a console application (conhost.exe or
    /// OpenConsole.exe on Windows). Native console hosts intercept or bypass
    /// clipboard paste shortcuts.
    /// </summary>
    public bool IsConsole { get; init; }

    /// <summary>
    /// True when the foreground process is running at a higher integrity level
    /// than Lorsabex itself (e.g. an administrator application).  Injecting input
    /// into an elevated window from a non-elevated process is blocked by Windows
    /// UIPI.
    /// </summary>
    public bool IsElevated { get; init; }
}

public interface IForegroundWindowService
{
    ForegroundWindowInfo GetForegroundWindowInfo();

    /// <summary>
    /// Narrow target-binding snapshot. Platform implementations should override this
    /// to avoid querying non-identity fields such as the window title. The fallback
    /// is only for lightweight test doubles that implement the wider inspection
    /// method; production platform services override it.
    /// </summary>
    ForegroundTargetInfo GetForegroundTargetInfo()
    {
        // The default still performs the full window query, including the title, and then drops
        // Title and IsElevated. A null start time is copied through unchanged.
        var window = GetForegroundWindowInfo();
        return new ForegroundTargetInfo
        {
            Handle = window.Handle,
            ProcessName = window.ProcessName,
            ProcessId = window.ProcessId,
            ProcessStartTimeUtcTicks = window.ProcessStartTimeUtcTicks,
            IsConsole = window.IsConsole
        };
    }
}
