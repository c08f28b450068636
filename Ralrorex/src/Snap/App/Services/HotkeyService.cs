using System;
using System.Windows.Input;
using System.Windows.Interop;
using Ralrorex.Shell.Native;
using Ralrorex.Shared;
using Ralrorex.Snap.App.Native;
using Ralrorex.Snap.Core.Settings;

namespace Ralrorex.Snap.App.Services;

/// <summary>
/// The one global shortcut that fires the capture. RegisterHotKey needs a window; we register
/// against a hidden message-only-ish window so the shortcut works from any app.
///
/// Print Screen is special: Windows reserves it (the Settings app toggle, Xbox Game Bar,
/// OneDrive and Lightshot all compete for it), and RegisterHotKey then fails.
/// In that case we fall back to a low-level keyboard hook that eats the bare key and posts the
/// capture back to the window's thread.
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// Identifies this registration in WM_HOTKEY and UnregisterHotKey; it must lie in the
    /// application range 0x0000–0xBFFF.
    /// </summary>
    private const int HotkeyId = 0x5241;
    private readonly HwndSource _window;
    private bool _registered;
    private IDisposable _hook;
    /// <summary>
    /// Volatile because the hook callback writes it while other threads may read it.
    /// </summary>
    private volatile bool _printDown;

    public HotkeyService()
    {
        // A zero-size, style-less window gives RegisterHotKey a handle and a message loop without
        // showing anything.
        _window = new HwndSource(new HwndSourceParameters("RalrorexSnapHotkey")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        });
        _window.AddHook(WndProc);
    }

    public event Action Pressed;

    /// <summary>The binding actually in effect (after any fallback), for UI display.</summary>
    public Ralrorex.Snap.Core.Settings.HotkeyBinding Current { get; private set; }

    /// <summary>True when the keyboard hook carries the binding instead of RegisterHotKey.</summary>
    public bool UsingHook => _hook is not null;

    public string Register(Ralrorex.Snap.Core.Settings.HotkeyBinding binding)
    {
        // Clears both the registered key and any hook, so switching bindings never leaves the old
        // one firing too.
        Unregister();
        if (!binding.IsValid)
        {
            return "The shortcut needs at least one of Ctrl, Alt, Shift or Win " +
                "(only Print Screen, Pause, Scroll Lock and F13–F24 work alone).";
        }
        // MOD_NOREPEAT keeps a held key from firing the capture over and over.
        uint mods = NativeMethods.MOD_NOREPEAT;
        if (binding.Modifiers.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Alt))
        {
            mods |= NativeMethods.MOD_ALT;
        }
        if (binding.Modifiers.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Control))
        {
            mods |= NativeMethods.MOD_CONTROL;
        }
        if (binding.Modifiers.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Shift))
        {
            mods |= NativeMethods.MOD_SHIFT;
        }
        if (binding.Modifiers.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Win))
        {
            mods |= NativeMethods.MOD_WIN;
        }
        if (!NativeMethods.RegisterHotKey(_window.Handle, HotkeyId, mods, (uint)binding.Key))
        {
            int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            Log.Warn($"RegisterHotKey failed for {binding} (error {error})");
            // The hook is tried only for the default binding; for any other binding a failure is
            // reported to the user.
            if (binding == Ralrorex.Snap.Core.Settings.HotkeyBinding.Default && InstallPrintScreenHook())
            {
                // Print Screen is often claimed by another app, so RegisterHotKey cannot win.
                // The low-level hook is the fallback: it eats the bare key and fires the capture
                // without being a chord.
                Current = binding;
                Log.Info("Print Screen is owned by another app; using the keyboard hook instead");
                return null;
            }
            if (binding.Key == NativeMethods.VK_SNAPSHOT)
            {
                return "Print Screen is used by another app. Close Lightshot (or turn off its " +
                    "Print Screen key), and in Windows Settings → Accessibility → Keyboard turn " +
                    "off \"Use the Print screen key to open screen capture\". OneDrive and " +
                    "Dropbox can also take it.";
            }
            // A null return means success; any string is the message to show.
            return $"{binding} is already used by Windows or another app. Choose a different shortcut.";
        }
        _registered = true;
        Current = binding;
        Log.Info($"Hotkey registered: {binding}");
        return null;
    }

    public void Unregister()
    {
        _hook?.Dispose();
        _hook = null;
        if (_registered)
        {
            NativeMethods.UnregisterHotKey(_window.Handle, HotkeyId);
            _registered = false;
        }
    }

    public void Dispose()
    {
        Unregister();
        _window.Dispose();
    }

    private bool InstallPrintScreenHook()
    {
        _hook = KeyboardHookHost.Subscribe(OnKey);
        return true;
    }

    private bool OnKey(HookKey key)
    {
        // Returning false passes the key on, so chords with a modifier and injected keystrokes
        // reach other apps untouched.
        if (key.Vk != NativeMethods.VK_SNAPSHOT || key.Injected || AnyModifierDown())
        {
            return false;
        }
        // The capture fires once per press: auto-repeat down events are ignored until the key-up
        // clears _printDown.
        if (key.Down)
        {
            if (!_printDown)
            {
                _printDown = true;
                // The hook runs outside the window's dispatcher, so the event is marshalled to
                // that thread to match the RegisterHotKey path.
                _window.Dispatcher.BeginInvoke(() => Pressed?.Invoke());
            }
        }
        else
        {
            _printDown = false;
        }
        // True eats both the down and up of a bare Print Screen, so the app that claimed it never
        // sees the press.
        return true;
    }

    private static bool AnyModifierDown()
    {
        return NativeMethods.IsDown(NativeMethods.VK_CONTROL) || NativeMethods.IsDown(NativeMethods.VK_MENU) ||
               NativeMethods.IsDown(NativeMethods.VK_SHIFT) || NativeMethods.IsDown(NativeMethods.VK_LWIN) ||
               NativeMethods.IsDown(NativeMethods.VK_RWIN);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Checking the id ignores hotkey messages that are not this registration's.
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            Pressed?.Invoke();
        }
        return IntPtr.Zero;
    }
}
