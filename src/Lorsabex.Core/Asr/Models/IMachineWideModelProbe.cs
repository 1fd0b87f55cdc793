/*
 * Returns a validated machine-wide path for a model, or null when there is none.
 */
namespace Lorsabex.Core.Asr.Models;

public interface IMachineWideModelProbe
{
    string? GetValidatedModelPath(ModelMetadata model);
}
