using System.IO;
using System.Text.Json;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// JSON-backed feature-flag provider. Reads acceleration-flags.json from the app directory;
/// falls back to default flags when the file is missing or cannot be read.
/// </summary>
public sealed class LocalAccelerationFeatureFlagProvider : IAccelerationFeatureFlagProvider
{
    private readonly string _configPath;

    public LocalAccelerationFeatureFlagProvider(string? configPath = null)
    {
        _configPath = configPath ?? Path.Combine(
            AppContext.BaseDirectory,
            "acceleration-flags.json");
    }

    /// <summary>
    /// Reads the file again on every call, with no caching. A missing file, an unreadable file or
    /// malformed JSON all give default flags rather than an exception.
    /// </summary>
    public AccelerationFeatureFlags GetFlags()
    {
        try
        {
            if (!File.Exists(_configPath))
            {
                return new AccelerationFeatureFlags();
            }

            string json = File.ReadAllText(_configPath);
            AccelerationFeatureFlags? flags = JsonSerializer.Deserialize<AccelerationFeatureFlags>(json);
            // A file holding only the JSON literal null deserializes to null, so this also falls
            // back to defaults.
            return flags ?? new AccelerationFeatureFlags();
        }
        catch
        {
            return new AccelerationFeatureFlags();
        }
    }
}
