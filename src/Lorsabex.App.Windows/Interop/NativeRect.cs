/*
 * Four 32-bit edges in Win32 RECT order; C# structs default to sequential layout, so reordering
 * these fields changes the memory layout.
 */
namespace Lorsabex.App.Windows.Interop;

internal struct NativeRect
{
    internal int Left;
    internal int Top;
    internal int Right;
    internal int Bottom;
}
