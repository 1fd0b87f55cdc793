/*
 * Defines the fixed string values an acceleration policy uses to name its action, so callers
 * compare against one shared spelling.
 */
namespace Lorsabex.Core.Acceleration
{
    public static class AccelerationPolicyActions
    {
        public const string Allow = "allow";
        public const string AllowBackend = "allowBackend";
        public const string DisableBackend = "disableBackend";
        public const string PreferCpu = "preferCpu";
    }
}
