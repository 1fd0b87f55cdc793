/*
 * Pairs a transcript text range with the corrected text that replaces it.
 */
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Controls;

public sealed record DictionaryCorrectionRequest(
    TranscriptTextRange Range,
    string CorrectedText)
{
}
