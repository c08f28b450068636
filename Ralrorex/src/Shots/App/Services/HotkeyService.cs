using System.Windows.Interop;
using Ralrorex.Shots.App.Native;
using Ralrorex.Shots.Core.Settings;

namespace Ralrorex.Shots.App.Services;

/// <summary>
/// The two global hotkeys of Ralrorex Shot, held by a message-only window. <see cref="Pressed"/>
/// reports the id: 21075 is the capture, 21076 the quick shot.
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    private const int CaptureId = 21075;
    private const int QuickId = 21076;

    public static HotkeyService? Current { get; set; }

    private readonly HwndSource _window;

    public HotkeyService()
    {
        // HWND_MESSAGE (-3): a window that is never shown and only receives messages.
        _window = new HwndSource(new HwndSourceParameters("Ralrorex Shot hotkeys") { ParentWindow = new IntPtr(-3) });
        _window.AddHook(OnMessage);
    }

    public event Action<int>? Pressed;

    /// <summary>Registers both hotkeys again from the settings; returns the keys texts that are
    /// not valid or that another program holds.</summary>
    public IReadOnlyList<string> RegisterFromSettings(ShotSettings settings)
    {
        Suspend();
        var missed = new List<string>();
        foreach (var (id, text) in new[] { (CaptureId, settings.CaptureHotkey), (QuickId, settings.QuickHotkey) })
        {
            if (!HotkeyBinding.TryParse(text, out var binding)
                || !NativeMethods.RegisterHotKey(_window.Handle, id, (uint)binding.Modifiers | NativeMethods.MOD_NOREPEAT, (uint)binding.Key))
                missed.Add(text);
        }
        return missed;
    }

    /// <summary>Lets go of both hotkeys, e.g. while a new one is being typed;
    /// <see cref="RegisterFromSettings"/> takes them again.</summary>
    public void Suspend()
    {
        NativeMethods.UnregisterHotKey(_window.Handle, CaptureId);
        NativeMethods.UnregisterHotKey(_window.Handle, QuickId);
    }

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY)
        {
            handled = true;
            Pressed?.Invoke(wParam.ToInt32());
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        Suspend();
        _window.Dispose();
    }
}
