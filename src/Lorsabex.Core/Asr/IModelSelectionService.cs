/*
 * Turns a model selection request into a selection decision.
 */
namespace Lorsabex.Core.Asr;

public interface IModelSelectionService
{
    ModelSelectionDecision Select(ModelSelectionRequest request);
}
