namespace Lorsabex.Core.Licensing;

public interface IAppControlService
{
    Task<AppControlResult> CheckStatusAsync(
        AppControlCheckContext checkContext = AppControlCheckContext.Startup,
        CancellationToken cancellationToken = default);

    Task<AppControlResult> CheckLocalStartupStatusAsync(
        CancellationToken cancellationToken = default);
}

public enum AppControlCheckContext
{
    Startup,
    Background
}

/// <summary>
/// Remote policy state used to determine whether the app may continue.
/// </summary>
public enum AppControlStatus
{
    /// <summary>The installed version is supported under the active policy.</summary>
    Allowed,

    /// <summary>The installed version is supported while a newer update is available.</summary>
    UpdateRecommended,

    /// <summary>Usage may continue until the next restart; a staged update is ready.</summary>
    UpdateRequiredOnRestart,

    /// <summary>The installed version must be replaced before normal startup continues.</summary>
    MandatoryUpdateRequired,

    /// <summary>The signed policy's absolute expiry has been reached.</summary>
    Expired,

    /// <summary>The active policy withdraws usage access for this installed version.</summary>
    AccessDenied,

    /// <summary>An early-access trial licence is active.</summary>
    ActiveTrial,

    /// <summary>A paid early-access licence is active.</summary>
    ActivePaid
}

public enum AppControlEnforcementLevel
{
    None,
    Recommended,
    RequiredOnRestart,
    RequiredImmediately
}

public enum AppControlVersionState
{
    Supported,
    Deprecated,
    Unsupported
}
