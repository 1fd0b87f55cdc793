using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Lorsabex.Core.Platform;

namespace Lorsabex.Platform.Windows;

/// <summary>
/// Global hotkeys through a low-level keyboard hook (WH_KEYBOARD_LL) on its own message-loop thread,
/// so both the press and the release of a registered key combination are reported.
/// A press handler that sets <see cref="HotkeyPressedEventArgs.SuppressKeyPress"/> swallows the key
/// (its repeats and its release too) so the focused application does not receive it.
/// </summary>
public sealed partial class HotkeyService : IHotkeyService
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const uint WmQuit = 0x0012;
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;

    private readonly object _sync = new();
    private readonly Dictionary<int, (ModifierKeys Modifiers, int VirtualKey)> _registrations = [];
    private readonly Dictionary<int, (int VirtualKey, long PressedAt, bool Suppressed)> _held = [];
    private LowLevelKeyboardProc? _hookProc;
    private Thread? _hookThread;
    private uint _hookThreadId;
    private IntPtr _hook;
    private bool _disposed;

    public event EventHandler<HotkeyPressedEventArgs>? HotkeyPressed;
    public event EventHandler<HotkeyReleasedEventArgs>? HotkeyReleased;

    public bool Register(int id, ModifierKeys modifiers, Key key)
    {
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0)
            return false;

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            foreach (var (otherId, other) in _registrations)
            {
                if (otherId != id && other.Modifiers == modifiers && other.VirtualKey == virtualKey)
                    return false;
            }

            if (!EnsureHook())
                return false;

            _registrations[id] = (modifiers, virtualKey);
            _held.Remove(id);
            return true;
        }
    }

    public void Unregister(int id)
    {
        lock (_sync)
        {
            _registrations.Remove(id);
            _held.Remove(id);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _registrations.Clear();
            _held.Clear();
        }

        if (_hookThread is not null)
        {
            PostThreadMessageW(_hookThreadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
            _hookThread.Join(TimeSpan.FromSeconds(1));
        }
    }

    private bool EnsureHook()
    {
        if (_hookThread is not null)
            return _hook != IntPtr.Zero;

        using var installed = new ManualResetEventSlim();
        _hookProc = HookCallback;
        _hookThread = new Thread(() =>
        {
            _hookThreadId = GetCurrentThreadId();
            _hook = SetWindowsHookExW(WhKeyboardLl, _hookProc, GetModuleHandleW(null), 0);
            installed.Set();
            if (_hook == IntPtr.Zero)
                return;

            while (GetMessageW(out var message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(in message);
                DispatchMessageW(in message);
            }

            UnhookWindowsHookEx(_hook);
        })
        {
            IsBackground = true,
            Name = "Lorsabex-Hotkey-Hook",
        };
        _hookThread.Start();
        installed.Wait(TimeSpan.FromSeconds(5));
        return _hook != IntPtr.Zero;
    }

    private IntPtr HookCallback(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0 && HandleKey((int)message, Marshal.ReadInt32(data)))
            return 1;

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private bool HandleKey(int message, int virtualKey)
    {
        var isDown = message is WmKeyDown or WmSysKeyDown;
        var isUp = message is WmKeyUp or WmSysKeyUp;
        if (!isDown && !isUp)
            return false;

        int? id = null;
        var suppressed = false;
        long pressedAt = 0;
        lock (_sync)
        {
            foreach (var (heldId, held) in _held)
            {
                if (held.VirtualKey != virtualKey)
                    continue;
                if (isDown)
                    return held.Suppressed;

                _held.Remove(heldId);
                id = heldId;
                suppressed = held.Suppressed;
                pressedAt = held.PressedAt;
                break;
            }

            if (isDown)
            {
                var modifiers = CurrentModifiers();
                foreach (var (registeredId, registration) in _registrations)
                {
                    if (registration.VirtualKey == virtualKey && registration.Modifiers == modifiers)
                    {
                        id = registeredId;
                        break;
                    }
                }
            }
        }

        if (id is null)
            return false;

        if (isUp)
        {
            HotkeyReleased?.Invoke(this, new HotkeyReleasedEventArgs
            {
                HotkeyId = id.Value,
                HeldDuration = Stopwatch.GetElapsedTime(pressedAt),
            });
            return suppressed;
        }

        var args = new HotkeyPressedEventArgs { HotkeyId = id.Value };
        var timestamp = Stopwatch.GetTimestamp();
        HotkeyPressed?.Invoke(this, args);
        lock (_sync)
        {
            if (_registrations.ContainsKey(id.Value))
                _held[id.Value] = (virtualKey, timestamp, args.SuppressKeyPress);
        }

        return args.SuppressKeyPress;
    }

    private static ModifierKeys CurrentModifiers()
    {
        var modifiers = ModifierKeys.None;
        if (IsDown(VkShift))
            modifiers |= ModifierKeys.Shift;
        if (IsDown(VkControl))
            modifiers |= ModifierKeys.Control;
        if (IsDown(VkMenu))
            modifiers |= ModifierKeys.Alt;
        if (IsDown(VkLWin) || IsDown(VkRWin))
            modifiers |= ModifierKeys.Windows;
        return modifiers;
    }

    private static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookExW(int hookId, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool UnhookWindowsHookEx(IntPtr hook);

    [LibraryImport("user32.dll")]
    private static partial IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [LibraryImport("user32.dll")]
    private static partial int GetMessageW(out Msg message, IntPtr window, uint filterMin, uint filterMax);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool TranslateMessage(in Msg message);

    [LibraryImport("user32.dll")]
    private static partial IntPtr DispatchMessageW(in Msg message);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PostThreadMessageW(uint threadId, uint message, IntPtr wParam, IntPtr lParam);

    [LibraryImport("user32.dll")]
    private static partial short GetAsyncKeyState(int virtualKey);

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial IntPtr GetModuleHandleW(string? moduleName);

    [LibraryImport("kernel32.dll")]
    private static partial uint GetCurrentThreadId();
}
