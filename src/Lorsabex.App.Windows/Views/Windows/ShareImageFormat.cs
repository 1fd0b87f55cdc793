namespace Lorsabex.App.Windows.Views.Windows;

/// <summary>
/// Output size for a share image: square, story or landscape.
/// </summary>
internal enum ShareImageFormat
{
    Square,
    Story,
    Landscape
}
