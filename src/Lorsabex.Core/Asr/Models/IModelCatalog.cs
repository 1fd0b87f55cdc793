/*
 * Enumerates the catalog's models and looks one up by id, returning null when the id is not found.
 */
using System.Collections.Generic;

namespace Lorsabex.Core.Asr.Models;

public interface IModelCatalog
{
    IEnumerable<ModelMetadata> GetModels();

    ModelMetadata? GetModelById(string id);
}
