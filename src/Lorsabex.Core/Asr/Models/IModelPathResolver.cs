/*
 * Resolves where a model's files are located.
 */
namespace Lorsabex.Core.Asr.Models;

public interface IModelPathResolver
{
    ModelPathResolution Resolve(ModelMetadata model);
}
