using Ralrorex.Shell.Native;

namespace Ralrorex.Flow.App.Native;

/// <summary>
/// Push-to-talk's view of the keyboard: every physical key going down or up, system wide, through
/// Ralrorex's one shared low-level hook. Keys are only watched, never swallowed, and keystrokes
/// that programs inject (Talk Flow's own paste included) are left out. The events fire on the
/// hook thread, so handlers must return quickly.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    private IDisposable? _subscription;

    public event Action<int>? KeyDown;
    public event Action<int>? KeyUp;

    public void Install() => _subscription ??= KeyboardHookHost.Subscribe(OnKey);

    private bool OnKey(HookKey key)
    {
        if (key.Injected) return false;
        (key.Down ? KeyDown : KeyUp)?.Invoke(key.Vk);
        return false;
    }

    public void Dispose()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
