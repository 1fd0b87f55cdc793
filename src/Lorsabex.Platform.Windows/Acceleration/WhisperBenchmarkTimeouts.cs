/*
 * Holds two timeout durations, one for the whole campaign and one for each fixture.
 */
namespace Lorsabex.Platform.Windows.Acceleration;

internal sealed class WhisperBenchmarkTimeouts
{
    public WhisperBenchmarkTimeouts(TimeSpan globalCampaign, TimeSpan perFixture)
    {
        // Zero and negative spans throw here, so both get-only properties stay strictly positive
        // for the object's life.
        if (globalCampaign <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(globalCampaign));
        if (perFixture <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(perFixture));
        GlobalCampaign = globalCampaign;
        PerFixture = perFixture;
    }
    public TimeSpan GlobalCampaign { get; }
    public TimeSpan PerFixture { get; }
}
