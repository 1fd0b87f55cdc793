/*
 * Chooses between automatic language detection and a fixed language.
 */
namespace Lorsabex.Core.Asr.Languages;

public enum LanguageSelectionMode
{
    Auto,
    Fixed
}
