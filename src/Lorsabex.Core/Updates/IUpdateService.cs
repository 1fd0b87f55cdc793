/*
 * Update contract with the current version, a support flag, an update check that can return null,
 * and apply or prepare operations that report integer progress.
 */
namespace Lorsabex.Core.Updates;

public interface IUpdateService
{
    Version CurrentVersion { get; }
    bool IsUpdateSupported { get; }
    Task<UpdateInfo?> CheckForUpdatesAsync();
    Task ApplyUpdateAsync(UpdateInfo update, IProgress<int>? progress = null);
    Task PrepareUpdateAsync(UpdateInfo update, IProgress<int>? progress = null);
    Task ApplyPreparedUpdateAsync(UpdateInfo update);
}
