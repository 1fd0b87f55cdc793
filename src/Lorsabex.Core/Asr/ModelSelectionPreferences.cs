/*
 * Chooses between automatic and manual model selection.
 */
namespace Lorsabex.Core.Asr;

public enum ModelSelectionMode
{
    Auto,
    Manual
}
