namespace Lorsabex.Core.Usage;

/// <summary>
/// A calibrated point on a normative speaking-speed curve.
/// </summary>
/// <param name="WordsPerMinute">
/// Speaking speed in words per minute.
/// </param>
/// <param name="Percentile">
/// The percentage of the normative population estimated to speak at or below
/// this speed.
/// </param>
public sealed record SpeakingSpeedBenchmarkAnchor(
    double WordsPerMinute,
    double Percentile);

/// <summary>
/// A calibrated descriptive band for a speaking-speed curve.
/// </summary>
/// <param name="UpperExclusiveWordsPerMinute">
/// The exclusive upper bound of this band. Use positive infinity for the final
/// open-ended band.
/// </param>
/// <param name="Label">
/// The descriptive label for speeds below
/// <paramref name="UpperExclusiveWordsPerMinute"/>.
/// </param>
public sealed record SpeakingSpeedBand(
    double UpperExclusiveWordsPerMinute,
    string Label);

/// <summary>
/// A versioned speaking-speed benchmark used by local usage analytics.
/// </summary>
/// <param name="Version">
/// A stable version identifier for the benchmark data.
/// </param>
/// <param name="PercentileAnchors">
/// The calibrated measured points that define the WPM/percentile curve.
/// </param>
/// <param name="Bands">
/// Descriptive bands sorted by increasing upper bound, ending with an
/// open-ended band.
/// </param>
/// <param name="MinimumDisplayedPercentile">
/// The lowest percentile that may be displayed.
/// </param>
/// <param name="MaximumDisplayedPercentile">
/// The highest percentile that may be displayed.
/// </param>
public sealed record SpeakingSpeedBenchmarkModel(
    string Version,
    IReadOnlyList<SpeakingSpeedBenchmarkAnchor> PercentileAnchors,
    IReadOnlyList<SpeakingSpeedBand> Bands,
    double MinimumDisplayedPercentile = 1,
    double MaximumDisplayedPercentile = 99)
{
    /// <summary>
    /// The initial versioned typical-dictation benchmark.
    /// </summary>
    public static SpeakingSpeedBenchmarkModel TypicalDictationV1 { get; } = new(
        Version: "typical-dictation-v1",
        PercentileAnchors:
        [
            new SpeakingSpeedBenchmarkAnchor(80, 5),
            new SpeakingSpeedBenchmarkAnchor(100, 15),
            new SpeakingSpeedBenchmarkAnchor(110, 25),
            new SpeakingSpeedBenchmarkAnchor(130, 45),
            new SpeakingSpeedBenchmarkAnchor(150, 65),
            new SpeakingSpeedBenchmarkAnchor(170, 80),
            new SpeakingSpeedBenchmarkAnchor(180, 85),
            new SpeakingSpeedBenchmarkAnchor(190, 90),
            new SpeakingSpeedBenchmarkAnchor(210, 96),
            new SpeakingSpeedBenchmarkAnchor(240, 99)
        ],
        Bands:
        [
            new SpeakingSpeedBand(110, "Relaxed speaking pace"),
            new SpeakingSpeedBand(151, "Moderate speaking pace"),
            new SpeakingSpeedBand(191, "Fast speaking pace"),
            new SpeakingSpeedBand(
                double.PositiveInfinity,
                "Very fast speaking pace")
        ]);
}
