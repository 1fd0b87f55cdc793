/*
 * Setting option sets for the usage recap period, the weekly goal mode and the transcription
 * overlay style.
 */
namespace Lorsabex.App.Windows.Services
{
    public enum UsageRecapType
    {
        Weekly,
        Monthly
    }

    public enum WeeklyGoalMode
    {
        Automatic,
        Custom
    }

    public enum TranscriptionOverlayStyle
    {
        /// <summary>
        /// Numbering continues from -1, so Circular is 0, ParticleOrb3D 1, Pill 2 and ThinkingOrb
        /// 3; removing or reordering a member changes the numbers of those after it.
        /// </summary>
        Unset = -1,
        [Obsolete("Retained only to migrate settings saved by older Lorsabex versions.")]
        Circular,
        ParticleOrb3D,
        [Obsolete("Retained only to migrate the former standalone compact pill to the unified activity tab.")]
        Pill,
        ThinkingOrb
    }
}
