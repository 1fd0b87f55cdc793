/*
 * Lists the user-visible stages of a dictation, from idle through inserted, error or cancelled.
 */
namespace Lorsabex.Core;

public enum DictationState
{
    Idle,
    Starting,
    Listening,
    Transcribing,
    Pasting,
    Inserted,
    Error,
    Cancelled
}
