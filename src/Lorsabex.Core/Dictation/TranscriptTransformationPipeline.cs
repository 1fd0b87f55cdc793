/*
 * Trims a transcript and runs it through a personal dictionary matcher, timing the work. Transform
 * first normalizes the text: null, whitespace-only text or the blank-audio marker becomes empty,
 * and that returns success with zero rules without calling the matcher. Any exception from the
 * matcher is caught and reported as a failed result carrying the normalized text. The pass-through
 * pipeline applies only the same normalization, reporting zero rules and zero duration.
 */
using System.Diagnostics;
using System.Globalization;

namespace Lorsabex.Core.Dictation;

public sealed record TranscriptTransformationRequest(
    string Text,
    string LanguageCode,
    DateTimeOffset LocalNow,
    CultureInfo Culture,
    string? EngineId = null,
    string? ModelId = null);

public sealed record TranscriptTransformationResult(
    string Text,
    int AppliedRuleCount,
    TimeSpan Duration,
    bool Succeeded,
    IReadOnlyList<TranscriptTextRange>? AppliedRanges = null);

public sealed class TranscriptTransformationPipeline : ITranscriptTransformationPipeline
{
    private readonly IPersonalDictionaryMatcher _matcher;

    public TranscriptTransformationPipeline(IPersonalDictionaryMatcher matcher)
    {
        _matcher = matcher;
    }

    public TranscriptTransformationResult Transform(TranscriptTransformationRequest request)
    {
        var stopwatch = Stopwatch.StartNew();
        var normalized = Normalize(request.Text);
        if (normalized.Length == 0)
        {
            // Elapsed is read while the stopwatch is still running, which is harmless because it
            // is not reused.
            return new TranscriptTransformationResult(normalized, 0, stopwatch.Elapsed, true);
        }

        try
        {
            var result = _matcher.Apply(
                normalized,
                request.LanguageCode,
                request.EngineId,
                request.ModelId,
                request.LocalNow,
                request.Culture);
            stopwatch.Stop();
            return new TranscriptTransformationResult(
                result.Text, result.AppliedRuleCount, stopwatch.Elapsed, true, result.AppliedRanges);
        }
        catch
        {
            // A failed result carries the untransformed normalized text, zero rules and no applied
            // ranges.
            stopwatch.Stop();
            return new TranscriptTransformationResult(
                normalized,
                0,
                stopwatch.Elapsed,
                false);
        }
    }

    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var trimmed = text.Trim();
        // The marker is matched against the trimmed text and ignores case, so "  [blank_audio] "
        // also becomes empty.
        return string.Equals(trimmed, "[BLANK_AUDIO]", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : trimmed;
    }
}

public sealed class PassThroughTranscriptTransformationPipeline : ITranscriptTransformationPipeline
{
    /// <summary>
    /// The constructor is private, so this shared instance is the only one.
    /// </summary>
    public static readonly PassThroughTranscriptTransformationPipeline Instance = new();

    private PassThroughTranscriptTransformationPipeline()
    {
    }

    public TranscriptTransformationResult Transform(TranscriptTransformationRequest request) =>
        new(TranscriptTransformationPipeline.Normalize(request.Text), 0, TimeSpan.Zero, true);
}
