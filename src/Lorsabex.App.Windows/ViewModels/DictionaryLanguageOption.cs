/*
 * Pairs a language code with the name shown for it in lists.
 */
namespace Lorsabex.App.Windows.ViewModels;

public sealed record DictionaryLanguageOption(string Code, string DisplayName)
{
    public override string ToString() => DisplayName;
}
