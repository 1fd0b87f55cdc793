/*
 * Init-only record holding a model selection outcome: the recommended and selected models, the
 * required action, reasons, ranked candidate scores and fallback models.
 */
namespace Lorsabex.Core.Asr;

public sealed record ModelSelectionDecision
{
    public Models.ModelMetadata? RecommendedModel { get; init; }

    public Models.ModelMetadata? SelectedModel { get; init; }

    public ModelSelectionAction RequiredAction { get; init; }

    /// <summary>
    /// This and the other lists default to empty arrays when not set.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();

    public IReadOnlyList<ModelCandidateScore> RankedCandidates { get; init; } = Array.Empty<ModelCandidateScore>();

    public IReadOnlyList<Models.ModelMetadata> Fallbacks { get; init; } = Array.Empty<Models.ModelMetadata>();
}
