/*
 * Immutable result record for one output delivery, holding the transport, outcome, reason,
 * clipboard success and whether input may have gone out.
 */
namespace Lorsabex.Core.Output;

public sealed record OutputDeliveryReceipt
{
    public required string OperationId { get; init; }
    public string? SessionId { get; init; }
    public OutputTargetBinding? Target { get; init; }
    public required OutputTransport Transport { get; init; }
    public required OutputDeliveryOutcome Outcome { get; init; }
    public required OutputDeliveryReason Reason { get; init; }
    public required bool ClipboardWriteSucceeded { get; init; }
    public required bool InputMayHaveBeenDispatched { get; init; }

    /// <summary>
    /// True for three outcomes: adapter-confirmed, dispatched but unconfirmed, or copied only;
    /// every other outcome gives false.
    /// </summary>
    public bool HasUsableOutput =>
        Outcome is
            OutputDeliveryOutcome.ConfirmedByAdapter or
            OutputDeliveryOutcome.DispatchedUnconfirmed or
            OutputDeliveryOutcome.CopiedOnly;
}
