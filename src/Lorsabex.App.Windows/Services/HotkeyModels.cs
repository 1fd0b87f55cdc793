/*
 * Models a global shortcut as a modifier set plus an optional key, decides whether it may be used,
 * and turns it into display and screen-reader text. AppHotkeys builds the dictation shortcut from
 * AppSettings and falls back to a fixed default when HotkeyValidator rejects it. HotkeyValidator
 * normalizes modifiers first, then applies hard rejections in Validate and separate advisory
 * warnings in GetWarning. HotkeyFormatter lists parts in a fixed order, Control, Alt, Shift,
 * Windows, then the key, and HotkeyShortcut joins those parts into its text properties.
 */
using System.Windows.Input;

namespace Lorsabex.App.Windows.Services;

public static class AppHotkeys
{
    public static readonly HotkeyShortcut DefaultDictation = new(ModifierKeys.Control, Key.Space);

    /// <summary>Resolves the user-configured dictation shortcut, falling back to the default when unset/invalid.</summary>
    public static HotkeyShortcut ResolveDictation(AppSettings settings)
    {
        // Checks the stored modifier and key as one pair, so a valid key with invalid modifiers
        // still falls back to Control plus Space.
        var candidate = new HotkeyShortcut(
            settings.ActivationHotkeyModifiers,
            settings.ActivationHotkeyKey);

        return HotkeyValidator.Validate(candidate).IsValid
            ? candidate
            : DefaultDictation;
    }
}

/// <summary>
/// Value-equal record, so two shortcuts with the same modifiers and key compare equal; Key.None
/// marks a modifier-only shortcut.
/// </summary>
public sealed record HotkeyShortcut(ModifierKeys Modifiers, Key Key)
{
    public IReadOnlyList<string> DisplayParts => HotkeyFormatter.GetDisplayParts(this);

    /// <summary>
    /// Drops the last display part, which is the key when one is set: Control plus Space gives
    /// parts "Strg" and "Space", so this returns "Strg" while DisplayText returns "Strg + Space".
    /// With Key.None every part is a modifier, so all are kept.
    /// </summary>
    public string ModifierDisplayText => Key == Key.None
        ? string.Join(" + ", DisplayParts)
        : string.Join(" + ", DisplayParts.Take(System.Math.Max(0, DisplayParts.Count - 1)));

    public string KeyDisplayText => HotkeyFormatter.GetKeyDisplayText(Key);

    public string DisplayText => string.Join(" + ", DisplayParts);

    /// <summary>
    /// Uses full names joined by the word "plus", so Control plus Space reads "Control plus Space".
    /// </summary>
    public string AccessibilityText => string.Join(" plus ", HotkeyFormatter.GetAccessibilityParts(this));
}

public sealed record HotkeyValidationResult(bool IsValid, string? Message)
{
    public static readonly HotkeyValidationResult Valid = new(true, null);
}

public sealed record HotkeyWarning(string Message);

public static class HotkeyValidator
{
    /// <summary>
    /// Keys refused as the non-modifier key of a shortcut: the left and right modifier keys
    /// themselves, Escape, and several special keys.
    /// </summary>
    private static readonly HashSet<Key> UnsupportedKeys =
    [
        Key.System,
        Key.ImeProcessed,
        Key.DeadCharProcessed,
        Key.Apps,
        Key.Sleep,
        Key.Escape,
        Key.LeftCtrl,
        Key.RightCtrl,
        Key.LeftAlt,
        Key.RightAlt,
        Key.LeftShift,
        Key.RightShift,
        Key.LWin,
        Key.RWin
    ];

    /// <summary>
    /// Checks run in order and the first failure wins: no modifier after normalization, a
    /// modifier-only shortcut with fewer than two modifiers, an unsupported key, then a reserved
    /// combination. For example, Control + Alt with Key.None passes, Shift alone with Key.None
    /// fails, and Alt + F4 fails as reserved.
    /// </summary>
    public static HotkeyValidationResult Validate(HotkeyShortcut shortcut)
    {
        var modifiers = NormalizeModifiers(shortcut.Modifiers);
        if (modifiers == ModifierKeys.None)
        {
            return Invalid("Use at least one modifier key such as Control, Alt, Shift, or Windows.");
        }

        if (shortcut.Key == Key.None)
        {
            return CountModifiers(modifiers) >= 2
                ? HotkeyValidationResult.Valid
                : Invalid("A shortcut without another key must use at least two modifiers, such as Control + Alt.");
        }

        if (UnsupportedKeys.Contains(shortcut.Key))
        {
            return Invalid("Choose a non-modifier key such as Space, a letter, number, or function key together with one or more modifiers.");
        }

        return IsReservedShortcut(shortcut)
            ? Invalid("That shortcut is reserved by Windows or Lorsabex. Choose a different combination.")
            : HotkeyValidationResult.Valid;
    }

    public static bool IsModifierKey(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
    }

    /// <summary>
    /// Masks to the four flags so the equality comparisons elsewhere are not thrown off by any
    /// other bits.
    /// </summary>
    public static ModifierKeys NormalizeModifiers(ModifierKeys modifiers)
    {
        return modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows);
    }

    /// <summary>
    /// Warnings are advisory and independent of Validate, and null means none applies. A
    /// modifier-only shortcut always gets a warning, with a specific one for exactly Control + Alt.
    /// </summary>
    public static HotkeyWarning? GetWarning(HotkeyShortcut shortcut)
    {
        var modifiers = NormalizeModifiers(shortcut.Modifiers);

        if (shortcut.Key == Key.None)
        {
            return modifiers == (ModifierKeys.Control | ModifierKeys.Alt)
                ? new HotkeyWarning("Control + Alt can act as AltGr on some keyboard layouts and may affect character input.")
                : new HotkeyWarning("Modifier-only shortcuts can also be handled by other apps, so they may cause both actions to run.");
        }

        // Matches only Control alone with one of the listed letters, so Control + Shift + C, for
        // example, gets no warning here.
        var isControlOnlyCommonShortcut = modifiers == ModifierKeys.Control && shortcut.Key is Key.C or Key.X or Key.V or Key.Z or Key.S or Key.O or Key.N or Key.F or Key.P or Key.W or Key.A or Key.Y;
        if (isControlOnlyCommonShortcut)
        {
            return new HotkeyWarning($"{shortcut.DisplayText} is a common application shortcut and may no longer perform its usual action while Lorsabex is running.");
        }

        var isCommonWindowsShortcut = (modifiers == ModifierKeys.Alt && shortcut.Key == Key.Space) ||
                                      (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && shortcut.Key == Key.Escape);
        return isCommonWindowsShortcut
            ? new HotkeyWarning($"{shortcut.DisplayText} is a common Windows shortcut and may no longer perform its usual action while Lorsabex is running.")
            : null;
    }

    /// <summary>
    /// The Alt, Control and Control + Alt checks need those exact modifiers, so Control + Alt +
    /// Shift + Delete is not reserved. Any combination that includes Windows is reserved for the
    /// listed keys, so Windows + Shift + S and Windows + Space both are.
    /// </summary>
    private static bool IsReservedShortcut(HotkeyShortcut shortcut)
    {
        var modifiers = NormalizeModifiers(shortcut.Modifiers);
        var key = shortcut.Key;

        if (modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && key == Key.Delete)
        {
            return true;
        }

        if (modifiers == ModifierKeys.Alt && key is Key.Tab or Key.Escape or Key.F4)
        {
            return true;
        }

        if (modifiers == ModifierKeys.Control && key == Key.Escape)
        {
            return true;
        }

        if (!modifiers.HasFlag(ModifierKeys.Windows))
        {
            return false;
        }

        return key is Key.Tab or Key.Space or Key.A or Key.D or Key.E or Key.H or Key.I or Key.L or Key.M or Key.P or Key.R or Key.S or Key.U or Key.X;
    }

    /// <summary>
    /// Counts the four flags separately; only the two-modifier rule in Validate uses it.
    /// </summary>
    private static int CountModifiers(ModifierKeys modifiers)
    {
        var count = 0;
        if (modifiers.HasFlag(ModifierKeys.Control)) count++;
        if (modifiers.HasFlag(ModifierKeys.Alt)) count++;
        if (modifiers.HasFlag(ModifierKeys.Shift)) count++;
        if (modifiers.HasFlag(ModifierKeys.Windows)) count++;
        return count;
    }

    private static HotkeyValidationResult Invalid(string message)
    {
        return new HotkeyValidationResult(false, message);
    }
}

public static class HotkeyFormatter
{
    /// <summary>
    /// Control is labeled "Strg" here but "Control" in GetAccessibilityParts, and the key part is
    /// added only when Key is not None.
    /// </summary>
    public static IReadOnlyList<string> GetDisplayParts(HotkeyShortcut shortcut)
    {
        var parts = new List<string>();
        var modifiers = HotkeyValidator.NormalizeModifiers(shortcut.Modifiers);

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Strg");
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        if (shortcut.Key != Key.None)
        {
            parts.Add(GetKeyDisplayText(shortcut.Key));
        }

        return parts;
    }

    public static IReadOnlyList<string> GetAccessibilityParts(HotkeyShortcut shortcut)
    {
        var parts = new List<string>();
        var modifiers = HotkeyValidator.NormalizeModifiers(shortcut.Modifiers);

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Control");
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Windows");
        }

        if (shortcut.Key != Key.None)
        {
            parts.Add(GetKeyAccessibilityText(shortcut.Key));
        }

        return parts;
    }

    /// <summary>
    /// Digit and numpad names come from offsets within their enum ranges, so Key.D7 gives "7" and
    /// Key.NumPad3 gives "Num 3". Key.None gives an empty string, and unlisted keys use the enum
    /// name, so Key.F5 gives "F5".
    /// </summary>
    public static string GetKeyDisplayText(Key key)
    {
        return key switch
        {
            >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => $"Num {(int)key - (int)Key.NumPad0}",
            Key.OemPlus => "+",
            Key.OemMinus => "-",
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemQuestion => "/",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemBackslash => "\\",
            Key.OemTilde => "`",
            Key.Space => "Space",
            Key.Enter => "Enter",
            Key.Back => "Backspace",
            Key.Delete => "Del",
            Key.Insert => "Ins",
            Key.PageUp => "Page Up",
            Key.PageDown => "Page Down",
            Key.None => string.Empty,
            _ => key.ToString()
        };
    }

    /// <summary>
    /// The listed keys get spelled-out names, and everything else uses GetKeyDisplayText, so Delete
    /// is read as "Del".
    /// </summary>
    private static string GetKeyAccessibilityText(Key key)
    {
        return key switch
        {
            Key.Space => "Space",
            Key.Enter => "Enter",
            Key.Back => "Backspace",
            Key.PageUp => "Page Up",
            Key.PageDown => "Page Down",
            _ => GetKeyDisplayText(key)
        };
    }
}
