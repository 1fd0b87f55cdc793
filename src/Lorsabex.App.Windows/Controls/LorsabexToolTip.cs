using System.Windows;
using System.Windows.Controls;

namespace Lorsabex.App.Windows.Controls;

/// <summary>The tooltip timing every element of the app shares.</summary>
internal static class LorsabexToolTip
{
    private static int _isConfigured;

    public static void ConfigureGlobalTiming()
    {
        if (Interlocked.Exchange(ref _isConfigured, 1) != 0)
            return;

        ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(400));
        ToolTipService.BetweenShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(100));
    }
}
