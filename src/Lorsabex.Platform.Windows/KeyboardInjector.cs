using System.Runtime.InteropServices;

namespace Lorsabex.Platform.Windows;

/// <summary>Synthesizes keyboard input through Win32 SendInput.</summary>
public partial class KeyboardInjector
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VirtualKeyControl = 0x11;
    private const ushort VirtualKeyV = 0x56;

    /// <summary>Sends Ctrl+V; true when Windows accepted all four key events.</summary>
    public virtual bool SendCtrlV()
    {
        Span<Input> inputs =
        [
            Key(VirtualKeyControl, 0, 0),
            Key(VirtualKeyV, 0, 0),
            Key(VirtualKeyV, 0, KeyEventKeyUp),
            Key(VirtualKeyControl, 0, KeyEventKeyUp),
        ];
        return Send(inputs);
    }

    /// <summary>Types one UTF-16 code unit as a Unicode key press and release.</summary>
    public virtual bool SendUnicodeChar(char character)
    {
        Span<Input> inputs =
        [
            Key(0, character, KeyEventUnicode),
            Key(0, character, KeyEventUnicode | KeyEventKeyUp),
        ];
        return Send(inputs);
    }

    private static unsafe bool Send(Span<Input> inputs)
    {
        fixed (Input* pointer = inputs)
            return SendInput((uint)inputs.Length, pointer, sizeof(Input)) == (uint)inputs.Length;
    }

    private static Input Key(ushort virtualKey, ushort scanCode, uint flags) =>
        new()
        {
            Type = InputKeyboard,
            Data = new InputUnion
            {
                Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = scanCode, Flags = flags },
            },
        };

    [LibraryImport("user32.dll", SetLastError = true)]
    private static unsafe partial uint SendInput(uint count, Input* inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }
}
