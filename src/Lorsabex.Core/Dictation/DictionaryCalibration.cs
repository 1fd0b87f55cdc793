/*
 * Records for dictionary calibration: a sample holds one transcript with an optional chosen
 * phrase, boundary transcripts and expected text. A candidate counts how often a spoken form was
 * observed and from which sample kinds.
 */
using System.Text.Json.Serialization;

namespace Lorsabex.Core.Dictation;

public sealed record DictionaryCalibrationSample(
    DictionaryCalibrationSampleKind Kind,
    string Transcript,
    string? SelectedPhrase = null,
    IReadOnlyList<CalibrationBoundaryTranscript>? BoundaryTranscripts = null,
    int SampleIndex = -1,
    string? ExpectedText = null);

public sealed record DictionaryCalibrationCandidate(
    string SpokenForm,
    int ObservationCount,
    IReadOnlySet<DictionaryCalibrationSampleKind> Sources,
    bool IsSelectedByDefault)
{
    public int IndependentCaptureCount => ObservationCount;
    /// <summary>
    /// This defaults to ObservationCount unless an initializer sets it, while
    /// IndependentCaptureCount always equals ObservationCount.
    /// </summary>
    public int BoundaryObservationCount { get; init; } = ObservationCount;
    public IReadOnlySet<int> SourceSampleIds { get; init; } = new HashSet<int>();
    /// <summary>
    /// Profile identifiers ignore case, so "A" and "a" count once.
    /// </summary>
    public IReadOnlySet<string> BoundaryProfileIds { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
