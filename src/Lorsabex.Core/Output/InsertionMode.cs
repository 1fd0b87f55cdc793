namespace Lorsabex.Core.Output;

/// <summary>
/// Defines how text is inserted into the active application.
/// </summary>
public enum InsertionMode
{
    /// <summary>
    /// Automatically attempts to paste, falls back to clipboard on failure.
    /// </summary>
    Auto,

    /// <summary>
    /// Puts text on the clipboard, pastes, and restores the prior clipboard when unchanged.
    /// </summary>
    PasteOnly,

    /// <summary>
    /// Simulates per-character keyboard input, bypassing the clipboard entirely.
    /// </summary>
    TypeOnly,

    /// <summary>
    /// Copies the recognized text to the clipboard without attempting an insertion.
    /// </summary>
    ClipboardOnly
}
