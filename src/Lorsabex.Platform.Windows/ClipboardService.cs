using System.Runtime.InteropServices;

namespace Lorsabex.Platform.Windows;

/// <summary>Result of a clipboard text write with the clipboard sequence number that followed it.</summary>
public readonly record struct ClipboardWriteResult(bool Succeeded, uint? SequenceNumber);

/// <summary>
/// Win32 clipboard access on a dedicated STA thread (<see cref="StaDispatcher"/>).
/// </summary>
public partial class ClipboardService : IDisposable
{
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    private const int OpenAttempts = 10;
    private const int OpenRetryDelayMs = 10;

    private readonly Lazy<StaDispatcher> _dispatcher = new(() => new StaDispatcher());

    /// <summary>Reads the current clipboard text on the STA thread (also starts that thread).</summary>
    public virtual Task<string?> CaptureAsync(CancellationToken ct = default)
        => _dispatcher.Value.InvokeAsync(ReadText, ct);

    public virtual Task<ClipboardWriteResult> SetTextWithSequenceAsync(string text, CancellationToken ct = default)
        => _dispatcher.Value.InvokeAsync(() => WriteText(text), ct);

    public virtual Task<uint?> GetSequenceNumberAsync(CancellationToken ct = default)
        => _dispatcher.Value.InvokeAsync<uint?>(() => GetClipboardSequenceNumber() is var sequence and not 0 ? sequence : null, ct);

    public void Dispose()
    {
        if (_dispatcher.IsValueCreated)
            _dispatcher.Value.Dispose();
    }

    private static string? ReadText()
    {
        if (!IsClipboardFormatAvailable(CfUnicodeText) || !TryOpenClipboard())
            return null;

        try
        {
            var handle = GetClipboardData(CfUnicodeText);
            if (handle == IntPtr.Zero)
                return null;

            var pointer = GlobalLock(handle);
            if (pointer == IntPtr.Zero)
                return null;

            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static ClipboardWriteResult WriteText(string text)
    {
        if (!TryOpenClipboard())
            return new ClipboardWriteResult(false, null);

        try
        {
            if (!EmptyClipboard())
                return new ClipboardWriteResult(false, null);

            var bytes = (text.Length + 1) * sizeof(char);
            var handle = GlobalAlloc(GmemMoveable, (nuint)bytes);
            if (handle == IntPtr.Zero)
                return new ClipboardWriteResult(false, null);

            var pointer = GlobalLock(handle);
            if (pointer == IntPtr.Zero)
            {
                GlobalFree(handle);
                return new ClipboardWriteResult(false, null);
            }

            Marshal.Copy(text.ToCharArray(), 0, pointer, text.Length);
            Marshal.WriteInt16(pointer, text.Length * sizeof(char), 0);
            GlobalUnlock(handle);

            if (SetClipboardData(CfUnicodeText, handle) == IntPtr.Zero)
            {
                GlobalFree(handle);
                return new ClipboardWriteResult(false, null);
            }
        }
        finally
        {
            CloseClipboard();
        }

        var sequence = GetClipboardSequenceNumber();
        return new ClipboardWriteResult(true, sequence == 0 ? null : sequence);
    }

    private static bool TryOpenClipboard()
    {
        for (var attempt = 0; attempt < OpenAttempts; attempt++)
        {
            if (OpenClipboard(IntPtr.Zero))
                return true;
            Thread.Sleep(OpenRetryDelayMs);
        }

        return false;
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenClipboard(IntPtr newOwner);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseClipboard();

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EmptyClipboard();

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsClipboardFormatAvailable(uint format);

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial IntPtr GetClipboardData(uint format);

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial IntPtr SetClipboardData(uint format, IntPtr memory);

    [LibraryImport("user32.dll")]
    private static partial uint GetClipboardSequenceNumber();

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial IntPtr GlobalAlloc(uint flags, nuint bytes);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial IntPtr GlobalFree(IntPtr memory);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial IntPtr GlobalLock(IntPtr memory);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalUnlock(IntPtr memory);
}
