/*
 * Selects whether a hero icon is drawn in outline or solid style.
 */
namespace Lorsabex.App.Windows.Controls;

public enum HeroIconVariant
{
    Outline,
    Solid
}
