using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Lorsabex.App.Windows.Controls;

/// <summary>
/// Retrieves the parent of a dependency object, whether it is a visual or a logical-only node.
/// </summary>
internal static class DependencyObjectParents
{
    public static DependencyObject? GetParent(DependencyObject child)
    {
        // The visual parent is tried first, then the logical one. Content elements expose only a
        // logical parent.
        return child switch
        {
            Visual or Visual3D => VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child),
            FrameworkContentElement fce => fce.Parent ?? LogicalTreeHelper.GetParent(fce),
            _ => LogicalTreeHelper.GetParent(child),
        };
    }
}
