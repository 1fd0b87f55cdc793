/*
 * Delivers prepared dictation output using the requested insertion mode and returns a receipt for
 * the delivery, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Output;

namespace Lorsabex.Core.Destinations;

public interface IDictationDeliveryCoordinator
{
    Task<OutputDeliveryReceipt> DeliverAsync(
        PreparedDictationOutput output,
        InsertionMode insertionMode,
        CancellationToken cancellationToken = default);
}
