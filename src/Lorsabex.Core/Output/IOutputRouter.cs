using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Output;

public interface IOutputRouter
{
    Task<bool> InsertTextAsync(string text, InsertionMode mode, CancellationToken ct = default);

    Task PreWarmClipboardAsync(CancellationToken ct = default);

    /// <summary>
    /// Correlation identifier for the application that received the most recent
    /// successful insertion. The default implementation returns null.
    /// </summary>
    string? LastTargetApplicationId => null;

    /// <summary>
    /// Delivers a stateless utterance snapshot with identity-scoped results.
    /// The default implementation forwards the text to <see cref="InsertTextAsync"/>
    /// without target verification and reports whether that insertion succeeded.
    /// Production routers override it with real validation, target verification,
    /// and delivery.
    /// </summary>
    async Task<OutputDeliveryReceipt> DeliverAsync(
        OutputInsertionRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var inserted = await InsertTextAsync(
            request.Text,
            request.InsertionMode,
            ct).ConfigureAwait(false);
        return new OutputDeliveryReceipt
        {
            OperationId = request.OperationId,
            SessionId = request.SessionId,
            Target = request.ExpectedTarget,
            Transport = OutputTransport.None,
            Outcome = inserted
                ? OutputDeliveryOutcome.ConfirmedByAdapter
                : OutputDeliveryOutcome.NotDispatched,
            Reason = OutputDeliveryReason.None,
            ClipboardWriteSucceeded = false,
            InputMayHaveBeenDispatched = inserted
        };
    }
}
