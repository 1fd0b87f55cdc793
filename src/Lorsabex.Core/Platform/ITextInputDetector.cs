namespace Lorsabex.Core.Platform;

public interface ITextInputDetector
{
    /// <summary>
    /// Determines whether the user's focus currently rests inside an editable,
    /// caret-bearing text segment of the active application.
    /// </summary>
    bool IsEditableTextFocused();
}
