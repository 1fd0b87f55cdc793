using Lorsabex.App.Windows.Services;

namespace Lorsabex.Tests;

public class MicrophoneOnboardingTests
{
    /// <summary>
    /// Covers the empty-span early return and the cap: 32767 and -32768 give RMS above 16384, so
    /// both clamp to 1.
    /// </summary>
    [Theory]
    [InlineData(new short[] { }, 0f)]
    [InlineData(new short[] { 0, 0 }, 0f)]
    [InlineData(new short[] { 16384, 16384 }, 1f)]
    [InlineData(new short[] { 32767, 32767 }, 1f)]
    [InlineData(new short[] { -32768, -32768 }, 1f)]
    public void SignalMeterMapsPcmSamplesToZeroThroughOne(short[] samples, float expected)
    {
        // precision: 3 compares after rounding to three decimals, so float rounding in the
        // division cannot fail the 1f cases.
        Assert.Equal(expected, MicrophoneTestService.CalculateRmsLevel(samples), precision: 3);
    }
}
