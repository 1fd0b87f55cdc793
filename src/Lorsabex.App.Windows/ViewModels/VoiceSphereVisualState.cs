using Lorsabex.Core.Asr.Models;
using Lorsabex.App.Windows.Controls;
using System.Windows;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Output;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// States the voice sphere can show: listening and processing, then success, error or cancelled.
/// </summary>
public enum VoiceSphereVisualState
{
    Listening,
    Processing,
    Success,
    Error,
    Cancelled
}
