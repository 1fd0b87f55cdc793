namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Resolves the bounded identifier used for deterministic rollout selection.
/// Implementations must not expose raw user or installation identifiers.
/// </summary>
public interface IAccelerationRolloutIdentityProvider
{
    /// <summary>
    /// Rollout selection is deterministic in this value, so a changed identity can change the
    /// selection.
    /// </summary>
    string GetRolloutIdentity();
}
