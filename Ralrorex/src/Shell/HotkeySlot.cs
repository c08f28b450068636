using Ralrorex.Shared;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.Core.Settings;
using System.Reflection;

namespace Ralrorex.Shell;

/// <summary>
/// One global shortcut, with the same two jobs in every place it is shown: pressing it, and on screen.
/// The settings pages know how to register and re-register, how to tell you who else has it, and turn
/// the off switch off. The hub pages only need the shortcut - so there is one thing holding it, and
/// one list of what every shortcut in Ralrorex is, rather than the same list written three times.
/// </summary>
internal sealed class HotkeySlot : IDisposable
{
    /// <summary>
    /// The setting is read and written through these delegates where it lives, so Current and
    /// Enabled are always fresh and the slot keeps no copy.
    /// </summary>
    private readonly Func<GlobalHotkey> _get;
    private readonly Action<GlobalHotkey> _set;
    private readonly Func<bool> _enabled;
    private readonly Action<bool> _setEnabled;
    /// <summary>
    /// Each slot owns its own registration. Dispose releases it.
    /// </summary>
    private readonly HotkeyService _service = new();

    public HotkeySlot(string module, string action, string pageKey,
        Func<GlobalHotkey> get, Action<GlobalHotkey> set, Func<bool> enabled, Action<bool> setEnabled,
        GlobalHotkey defaultHotkey, Action pressed)
    {
        Module = module;
        Action = action;
        PageKey = pageKey;
        Default = defaultHotkey;
        _get = get;
        _set = set;
        _enabled = enabled;
        _setEnabled = setEnabled;
        // Subscribed for the slot's whole life. It goes away only with the service on Dispose.
        _service.Pressed += pressed;
    }

    public string Module { get; }
    public string Action { get; }
    /// <summary>Which settings page to press "Set it" on, from the search - Page.Snap, Page.Write, Page.Flow.</summary>
    public string PageKey { get; }
    public GlobalHotkey Default { get; }
    public GlobalHotkey Current => _get();
    public bool Enabled => _enabled();
    /// <summary>The current shortcut as it reads on screen.</summary>
    public string Text => Current.ToString();
    /// <summary>The shortcut for the hub's Shortcuts page - or null while it is off, so it stops being listed.</summary>
    public ShortcutInfo? Info => Enabled ? new ShortcutInfo(Module, Action, Current.Key, Current.Modifiers, Text, PageKey) : null;
    /// <summary>Register it now - called once when the hub opens. Null when it registered, or why it did not.</summary>
    public string? Register() => Enabled ? Try(Current) : null;
    /// <summary>
    /// Try a new shortcut, and only on success move the old one off and switch it on.
    /// A shortcut already somewhere else - by Windows, or by another app - is refused,
    /// and the old one keeps working.
    /// </summary>
    public string? Change(GlobalHotkey hotkey)
    {
        // On a refusal the stored shortcut is registered again, only if the slot is enabled, and
        // the refused one is never saved.
        if (Try(hotkey) is { } error) { Register(); return error; }
        _set(hotkey);
        // A successful change also switches on a slot that was off.
        _setEnabled(true);
        return null;
    }
    /// <summary>
    /// Switch it on or off without losing the shortcut - putting it back on gets it again,
    /// unless another program has taken it since.
    /// </summary>
    public string? SetEnabled(bool enabled)
    {
        // The on state is saved before registering, so a failed registration still leaves the slot
        // marked on and returns why.
        _setEnabled(enabled);
        if (!enabled) { _service.Unregister(); return null; }
        return Try(Current);
    }
    /// <summary>Give it up while recording a new one.</summary>
    public void Suspend() => _service.Unregister();
    /// <summary>
    /// Registers again only when enabled. Any error is dropped here.
    /// </summary>
    public void Resume() => Register();
    public void Dispose() => _service.Dispose();
    private string? Try(GlobalHotkey hotkey)
    {
        var error = _service.Register(ToSnap(hotkey));
        return error is null ? null : Action + " shortcut: " + error;
    }
    /// <summary>
    /// Each of the four modifiers maps flag by flag. Any other flag is lost, and the key passes
    /// through unchanged.
    /// </summary>
    public static HotkeyBinding ToSnap(GlobalHotkey hotkey)
    {
        var m = hotkey.Modifiers;
        var mods = (m.HasFlag(KeyModifiers.Control) ? HotkeyModifiers.Control : 0)
                 | (m.HasFlag(KeyModifiers.Shift) ? HotkeyModifiers.Shift : 0)
                 | (m.HasFlag(KeyModifiers.Alt) ? HotkeyModifiers.Alt : 0)
                 | (m.HasFlag(KeyModifiers.Win) ? HotkeyModifiers.Win : 0);
        return new(hotkey.Key, mods);
    }
    public static GlobalHotkey FromSnap(HotkeyBinding binding)
    {
        var m = binding.Modifiers;
        var mods = (m.HasFlag(HotkeyModifiers.Control) ? KeyModifiers.Control : 0)
                 | (m.HasFlag(HotkeyModifiers.Shift) ? KeyModifiers.Shift : 0)
                 | (m.HasFlag(HotkeyModifiers.Alt) ? KeyModifiers.Alt : 0)
                 | (m.HasFlag(HotkeyModifiers.Win) ? KeyModifiers.Win : 0);
        return new(binding.Key, mods);
    }
}
