using System.Windows.Automation;
using Lorsabex.Core.Platform;

namespace Lorsabex.Platform.Windows;

public sealed class UiAutomationTextInputDetector : ITextInputDetector
{
    public bool IsEditableTextFocused()
    {
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused == null)
                return false;

            var current = focused.Current;
            // Password fields are never reported as editable text input.
            if (!current.IsEnabled || !current.IsKeyboardFocusable || current.IsPassword)
                return false;

            // When a value pattern exists, its read-only flag decides, ahead of the text-pattern
            // and control-type checks.
            if (focused.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePattern))
            {
                var pattern = (ValuePattern)valuePattern;
                return !pattern.Current.IsReadOnly;
            }

            if (focused.TryGetCurrentPattern(TextPattern.Pattern, out _))
                return true;

            var controlType = current.ControlType;
            return controlType == ControlType.Edit
                   || controlType == ControlType.Document
                   || controlType == ControlType.ComboBox;
        }
        catch (ElementNotAvailableException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
