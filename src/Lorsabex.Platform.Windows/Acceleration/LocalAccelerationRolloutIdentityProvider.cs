using System.IO;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Supplies one minted, persisted identity to a whole rollout/start-cycle.
/// An existing valid identity file is reused; otherwise a new identity is minted
/// and written.  If the identity cannot be read or written, the caller receives
/// a random lowercase hex fallback.
/// </summary>
public sealed class LocalAccelerationRolloutIdentityProvider : IAccelerationRolloutIdentityProvider
{
    private readonly string _identityPath;

    public LocalAccelerationRolloutIdentityProvider(string? identityPath = null)
    {
        _identityPath = identityPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lorsabex", "Acceleration", "rollout-id");
    }

    public string GetRolloutIdentity()
    {
        // Minted up front so it can be returned when the persisted file exists but holds no valid
        // identity.
        var value = Guid.NewGuid().ToString("N");
        try
        {
            if (File.Exists(_identityPath))
            {
                string existing = File.ReadAllText(_identityPath).Trim();
                // Only a 32-hex-digit "N" GUID is reused. An unparseable file is never
                // overwritten: CreateNew fails on it, and the fresh value is returned without
                // being persisted.
                if (Guid.TryParseExact(existing, "N", out _))
                    return existing;
            }
            var parent = Path.GetDirectoryName(_identityPath);
            if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
            try
            {
                // Exclusive creation is the single-instance gate for first-boot races;
                // if another copy wins, it shares the identity it published.
                using var stream = new FileStream(
                    _identityPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream);
                writer.Write(value);
                return value;
            }
            catch (IOException) when (File.Exists(_identityPath))
            {
                string persisted = File.ReadAllText(_identityPath).Trim();
                return Guid.TryParseExact(persisted, "N", out _) ? persisted : value;
            }
        }
        catch
        {
            // Same 32-character lowercase hex shape as an "N" GUID, but never persisted, so each
            // failing call yields a different identity.
            return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
