/*
 * Picks the full or the compact layout of the transcription language selector.
 */
namespace Lorsabex.App.Windows.Controls;

public enum TranscriptionLanguageSelectVariant
{
    Full,
    Compact
}
