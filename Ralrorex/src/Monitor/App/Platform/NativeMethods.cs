using System.Runtime.InteropServices;

namespace Ralrorex.Monitor.Core.Platform;

/// <summary>The Windows calls of the Monitor's windows: program icons, and the overlay's window styles.</summary>
internal static class NativeMethods
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TRANSPARENT = 0x20;
    private const long WS_EX_TOOLWINDOW = 0x80;
    private const long WS_EX_LAYERED = 0x80000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint ExtractIconEx(string file, int index, nint large, out IntPtr small, uint count);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(IntPtr hwnd, int index, nint value);

    /// <summary>Keeps the window out of Alt+Tab.</summary>
    public static void SetToolWindow(IntPtr hwnd) => SetExStyle(hwnd, WS_EX_TOOLWINDOW, true);

    /// <summary>Lets clicks pass through the window to what is below. Off keeps it layered: WPF's
    /// transparent windows are layered themselves.</summary>
    public static void SetClickThrough(IntPtr hwnd, bool on) => SetExStyle(hwnd, on ? WS_EX_TRANSPARENT | WS_EX_LAYERED : WS_EX_TRANSPARENT, on);

    private static void SetExStyle(IntPtr hwnd, long bits, bool on)
    {
        long style = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)(on ? style | bits : style & ~bits));
    }
}
