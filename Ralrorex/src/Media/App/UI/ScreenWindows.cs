using System.Windows;
using System.Windows.Interop;

namespace Ralrorex.Media.App.UI;

/// <summary>
/// The behaviour every transparent window that floats over the screen has to have.
/// </summary>
internal static class ScreenWindows
{
    /// <summary>Leaves the window out of what is captured.</summary>
    private const uint doNotCapture = 0x11;

    private const int gwlExStyle = -20;
    /// <summary>
    /// Lets mouse input fall through to the windows underneath.
    /// </summary>
    private const int wsExTransparent = 0x20;
    /// <summary>
    /// Keeps the window off the taskbar and out of Alt+Tab.
    /// </summary>
    private const int wsExToolWindow = 0x80;
    /// <summary>
    /// Keeps a click or showing the window from taking focus away from the app below.
    /// </summary>
    private const int wsExNoActivate = 0x08000000;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    /// <summary>Leaves the window out of every capture, so the frame does not show up in what is recorded.</summary>
    public static void HideFromCapture(Window window) => _ = SetWindowDisplayAffinity(Handle(window), doNotCapture);

    /// <summary>
    /// Lets presses pass through to what is under them, without the window taking focus.
    /// </summary>
    public static void ClickThrough(Window window)
    {
        var hwnd = Handle(window);
        var style = GetWindowLongPtr(hwnd, gwlExStyle).ToInt64();
        // The existing extended style is kept and these bits are only added, so whatever WPF set
        // stays in place.
        _ = SetWindowLongPtr(hwnd, gwlExStyle, new IntPtr(style | wsExTransparent | wsExToolWindow | wsExNoActivate));
    }

    /// <summary>
    /// Puts the window exactly where it should go, above anything else that is up there.
    /// WPF's positioning is in device-independent pixels, and on a screen scaled to 110% or
    /// 125% that is a different number from the screen's, so the frame came out bigger than
    /// its screen and hung off the edge by however much that was.
    /// </summary>
    public static void Place(Window window, System.Drawing.Rectangle bounds, bool size = true) => _ = SetWindowPos(
        Handle(window), new IntPtr(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height,
        (size ? 0u : 0x1u) | 0x0010 /*don't activate*/ | 0x0040 /*show*/);

    /// <summary>
    /// EnsureHandle creates the handle if the window has none yet, so this also works before the
    /// window is shown.
    /// </summary>
    public static nint Handle(Window window) => new WindowInteropHelper(window).EnsureHandle();
}
