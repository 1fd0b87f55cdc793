/*
 * Supplies the current set of acceleration feature flags.
 */
namespace Lorsabex.Core.Acceleration
{
    public interface IAccelerationFeatureFlagProvider
    {
        AccelerationFeatureFlags GetFlags();
    }
}
