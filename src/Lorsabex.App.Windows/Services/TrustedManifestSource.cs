namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Where a trusted manifest was loaded from: the bundle, a remote source or the cache.
/// </summary>
internal enum TrustedManifestSource
{
    Bundled,
    Remote,
    Cache
}
