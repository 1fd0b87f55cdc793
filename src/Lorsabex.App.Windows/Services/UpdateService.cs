/*
 * Wraps Velopack's UpdateManager behind IUpdateService. The manager exists only when a feed URL is
 * given and construction succeeds; otherwise checks return null and prepare or apply throw.
 * CheckForUpdatesAsync must run first, because it stores the Velopack result. Prepare and apply
 * look up that stored result and refuse unless its version still matches the one the caller
 * passes.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Lorsabex.Core.Updates;
using Velopack;
using Velopack.Exceptions;

namespace Lorsabex.App.Windows.Services;

public enum AppControlActionOutcome
{
    NoAction,
    OpenedExternalAction,
    AppliedInPlaceUpdate
}

/// <summary>
/// Updates the installed app through Velopack's <see cref="UpdateManager"/>. The release feed is a
/// setting (LORSABEX_UPDATE_FEED_URL); without it, or when the app is not a Velopack install,
/// in-app updates are unsupported and callers fall back to the changelog.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    public const string FeedEnvironmentVariable = "LORSABEX_UPDATE_FEED_URL";

    private readonly UpdateManager? _manager;
    private Velopack.UpdateInfo? _pendingUpdate;

    public VelopackUpdateService()
        : this(Environment.GetEnvironmentVariable(FeedEnvironmentVariable))
    {
    }

    public VelopackUpdateService(string? feedUrl)
    {
        // Leaves _manager null, so IsUpdateSupported is false and CurrentVersion falls back to
        // ApplicationVersionInfo.
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            return;
        }

        try
        {
            _manager = new UpdateManager(feedUrl);
        }
        catch (Exception ex)
        {
            Lorsabex.Core.Diagnostics.DebugLog.Log("[Update] Update manager unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Velopack's version is cut to major.minor.patch, dropping prerelease tags, so 1.4.2-beta
    /// becomes 1.4.2.
    /// </summary>
    public Version CurrentVersion => _manager?.CurrentVersion is { } version
        ? new Version(version.Major, version.Minor, version.Patch)
        : ApplicationVersionInfo.GetVersion();

    public bool IsUpdateSupported => _manager?.IsInstalled == true;

    public async Task<Lorsabex.Core.Updates.UpdateInfo?> CheckForUpdatesAsync()
    {
        if (!IsUpdateSupported)
        {
            return null;
        }

        var update = await _manager!.CheckForUpdatesAsync().ConfigureAwait(false);
        // This is stored even when null, so a check that finds nothing clears an earlier pending
        // update, and later prepare or apply calls throw.
        _pendingUpdate = update;
        if (update is null)
        {
            return null;
        }

        var target = update.TargetFullRelease;
        // The reported size is the sum of the delta packages when any exist, else the full package
        // size. For example, deltas of 3 MB and 5 MB report 8 MB.
        var isDelta = update.DeltasToTarget.Length > 0;
        return new Lorsabex.Core.Updates.UpdateInfo(
            new Version(target.Version.Major, target.Version.Minor, target.Version.Patch),
            target.NotesMarkdown ?? string.Empty,
            isDelta ? update.DeltasToTarget.Sum(delta => delta.Size) : target.Size,
            isDelta);
    }

    public async Task ApplyUpdateAsync(Lorsabex.Core.Updates.UpdateInfo update, IProgress<int>? progress = null)
    {
        await PrepareUpdateAsync(update, progress).ConfigureAwait(false);
        await ApplyPreparedUpdateAsync(update).ConfigureAwait(false);
    }

    public async Task PrepareUpdateAsync(Lorsabex.Core.Updates.UpdateInfo update, IProgress<int>? progress = null)
    {
        var pending = RequirePending(update);
        await _manager!.DownloadUpdatesAsync(pending, percent => progress?.Report(percent)).ConfigureAwait(false);
    }

    public Task ApplyPreparedUpdateAsync(Lorsabex.Core.Updates.UpdateInfo update)
    {
        var pending = RequirePending(update);
        // The call is synchronous, hence the already completed task.
        _manager!.ApplyUpdatesAndRestart(pending.TargetFullRelease);
        return Task.CompletedTask;
    }

    private Velopack.UpdateInfo RequirePending(Lorsabex.Core.Updates.UpdateInfo update)
    {
        ArgumentNullException.ThrowIfNull(update);
        var pending = _pendingUpdate;
        if (_manager is null || pending is null)
        {
            throw new InvalidOperationException("No update has been found to install. Check for updates first.");
        }

        var target = pending.TargetFullRelease.Version;
        // Only major.minor.patch are compared, matching how UpdateInfo versions are built. A
        // mismatch means a later check replaced the pending release after the caller received its
        // UpdateInfo.
        if (new Version(target.Major, target.Minor, target.Patch) != update.NewVersion)
        {
            throw new InvalidOperationException($"Update {update.NewVersion} is no longer the available release.");
        }

        return pending;
    }
}
