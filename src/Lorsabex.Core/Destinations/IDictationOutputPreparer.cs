/*
 * Turns an output preparation request into prepared dictation output, the same type the delivery
 * coordinator takes as input.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Destinations;

public interface IDictationOutputPreparer
{
    Task<PreparedDictationOutput> PrepareAsync(
        DictationOutputPreparationRequest request,
        CancellationToken cancellationToken = default);
}
