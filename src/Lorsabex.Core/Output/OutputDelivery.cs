/*
 * Enumerations for text output delivery: which transport was used, what outcome resulted, and what
 * reason explains that outcome.
 */
namespace Lorsabex.Core.Output;

public enum OutputTransport
{
    None,
    ClipboardOnly,
    ClipboardPaste,
    CharacterTyping
}

public enum OutputDeliveryOutcome
{
    CopiedOnly,
    /// <summary>
    /// Sent without adapter confirmation, unlike ConfirmedByAdapter.
    /// </summary>
    DispatchedUnconfirmed,
    ConfirmedByAdapter,
    NotDispatched,
    TargetChanged,
    Blocked,
    CancelledBeforeDispatch,
    Indeterminate
}

public enum OutputDeliveryReason
{
    None,
    EmptyText,
    NoForegroundTarget,
    ClipboardWriteFailed,
    ClipboardChanged,
    TargetChanged,
    Cancelled,
    MultilineTypingUnsupported,
    InputDispatchFailed,
    TypingInterrupted,
    UnsupportedMode
}
