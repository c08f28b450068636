using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Ralrorex.Shared;

/// <summary>Gives every window's title bar the theme's colours (DWM's immersive dark mode).</summary>
public static class WindowFrame
{
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    static bool _registered;

    /// <summary>Applies the frame to each window as it appears, for the whole app.</summary>
    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply((Window)sender)));
    }

    /// <summary>Sets the title bar to dark or light; a window without a handle yet is left alone.</summary>
    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        int dark = ThemeManager.IsDark ? 1 : 0;
        try { DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
