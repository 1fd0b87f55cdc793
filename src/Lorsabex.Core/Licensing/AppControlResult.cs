/*
 * Immutable result of an app control check that carries a status plus an optional message, action
 * URL, enforcement level, version data, refresh interval, cache flag and acceleration policy,
 * where every member but Status has a default.
 */
using System;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Core.Licensing;

public record AppControlResult(
    AppControlStatus Status,
    string? Message = null,
    string? ActionUrl = null,
    AppControlEnforcementLevel EnforcementLevel = AppControlEnforcementLevel.None,
    AppControlVersionState VersionState = AppControlVersionState.Supported,
    System.Version? LatestVersion = null,
    System.Version? MinimumSupportedVersion = null,
    TimeSpan? PolicyRefreshInterval = null,
    bool WasCachedPolicyUsed = false,
    AccelerationCompatibilityPolicy? AccelerationPolicy = null,
    AccelerationPolicyProvenance? AccelerationPolicyProvenance = null);
