using System.Diagnostics;
using System.Runtime.InteropServices;
using Lorsabex.Core.Platform;

namespace Lorsabex.Platform.Windows;

/// <summary>Reads the Win32 foreground window and the identity of its process.</summary>
public sealed partial class ForegroundWindowService : IForegroundWindowService
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenElevationClass = 20;

    private static readonly Lazy<bool> CurrentProcessElevated = new(() => IsElevated(Process.GetCurrentProcess().Id));

    public ForegroundWindowInfo GetForegroundWindowInfo()
    {
        var target = GetForegroundTargetInfo();
        if (target.Handle == IntPtr.Zero)
            return new ForegroundWindowInfo();

        return new ForegroundWindowInfo
        {
            Handle = target.Handle,
            Title = GetTitle(target.Handle),
            ProcessName = target.ProcessName,
            ProcessId = target.ProcessId,
            ProcessStartTimeUtcTicks = target.ProcessStartTimeUtcTicks,
            IsConsole = target.IsConsole,
            IsElevated = target.ProcessId > 0 && !CurrentProcessElevated.Value && IsElevated(target.ProcessId),
        };
    }

    public ForegroundTargetInfo GetForegroundTargetInfo()
    {
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero)
            return new ForegroundTargetInfo();

        GetWindowThreadProcessId(window, out var processId);
        var processName = string.Empty;
        long? processStart = null;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            processName = process.ProcessName;
            var startTicks = process.StartTime.ToUniversalTime().Ticks;
            processStart = startTicks > 0 && startTicks <= DateTime.UtcNow.Ticks ? startTicks : null;
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }

        return new ForegroundTargetInfo
        {
            Handle = window,
            ProcessName = processName,
            ProcessId = (int)processId,
            ProcessStartTimeUtcTicks = processStart,
            IsConsole = IsConsoleWindow(window, processName),
        };
    }

    private static bool IsConsoleWindow(IntPtr window, string processName)
    {
        if (processName.Equals("conhost", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("OpenConsole", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var buffer = new char[64];
        int length;
        unsafe
        {
            fixed (char* pointer = buffer)
                length = GetClassNameW(window, pointer, buffer.Length);
        }

        return length > 0 && buffer.AsSpan(0, length).SequenceEqual("ConsoleWindowClass");
    }

    private static string GetTitle(IntPtr window)
    {
        var length = GetWindowTextLengthW(window);
        if (length <= 0)
            return string.Empty;

        var buffer = new char[length + 1];
        int copied;
        unsafe
        {
            fixed (char* pointer = buffer)
                copied = GetWindowTextW(window, pointer, buffer.Length);
        }

        return new string(buffer, 0, Math.Max(0, copied));
    }

    private static bool IsElevated(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);
        if (process == IntPtr.Zero)
            return false;

        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token))
                return false;

            try
            {
                return GetTokenInformation(token, TokenElevationClass, out var elevation, sizeof(int), out _)
                    && elevation != 0;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [LibraryImport("user32.dll")]
    private static partial IntPtr GetForegroundWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [LibraryImport("user32.dll")]
    private static partial int GetWindowTextLengthW(IntPtr window);

    [LibraryImport("user32.dll")]
    private static unsafe partial int GetWindowTextW(IntPtr window, char* text, int maxCount);

    [LibraryImport("user32.dll")]
    private static unsafe partial int GetClassNameW(IntPtr window, char* className, int maxCount);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetTokenInformation(IntPtr token, int informationClass, out int information, int length, out int returnLength);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(IntPtr handle);
}
