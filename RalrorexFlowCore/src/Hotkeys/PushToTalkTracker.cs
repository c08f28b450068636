using Ralrorex.Flow.Core.Settings;

namespace Ralrorex.Flow.Core.Hotkeys;

/// <summary>
/// The hold-to-talk gesture as a pure state machine, fed key events and clock ticks in
/// milliseconds. A profile's trigger going down with exactly its modifiers held arms it
/// (Pending: the recording may start); held for <see cref="MinHoldMs"/> it activates; releasing the
/// trigger completes it. Releasing earlier, or pressing any other non-modifier key, cancels it, so
/// ordinary shortcuts pass through. Pressing a modifier during the gesture moves it to the profile
/// with the larger combination on the same trigger.
/// </summary>
public sealed class PushToTalkTracker
{
    private readonly HashSet<int> _held = [];
    private List<DictationProfile> _profiles = [];
    private long _pressedAt;

    public int MinHoldMs { get; set; } = 250;
    public PushToTalkState State { get; private set; }
    public DictationProfile? Current { get; private set; }

    public event Action<DictationProfile>? Armed;
    public event Action<DictationProfile>? Activated;
    public event Action<DictationProfile>? ProfileChanged;
    public event Action<DictationProfile>? Completed;
    public event Action<DictationProfile, CancelReason>? Cancelled;

    public void SetProfiles(IEnumerable<DictationProfile> profiles) =>
        _profiles = profiles.Where(p => p.Enabled && p.Hotkey.IsValid).ToList();

    public void KeyDown(int vk, long ms)
    {
        // Auto-repeat sends the held key again and again; only the first press counts.
        if (!_held.Add(vk)) return;

        if (State == PushToTalkState.Idle)
        {
            if (Match(vk) is not { } profile) return;
            Current = profile;
            State = PushToTalkState.Pending;
            _pressedAt = ms;
            Armed?.Invoke(profile);
            return;
        }

        if (HotkeyBinding.ModifierOf(vk) == ModifierSet.None)
        {
            Cancel(CancelReason.OtherKeyPressed);
            return;
        }

        if (Match(Current!.Hotkey.TriggerKey) is { } other && other != Current)
        {
            Current = other;
            ProfileChanged?.Invoke(other);
        }
    }

    public void KeyUp(int vk, long ms)
    {
        _held.Remove(vk);
        if (State == PushToTalkState.Idle || vk != Current!.Hotkey.TriggerKey) return;

        // A release that beat the tick past the hold time still counts as a hold.
        Tick(ms);
        if (State == PushToTalkState.Pending)
        {
            Cancel(CancelReason.TooShort);
            return;
        }

        var profile = Current;
        State = PushToTalkState.Idle;
        Current = null;
        Completed?.Invoke(profile);
    }

    public void Tick(long ms)
    {
        if (State != PushToTalkState.Pending || ms - _pressedAt < MinHoldMs) return;
        State = PushToTalkState.Active;
        Activated?.Invoke(Current!);
    }

    /// <summary>Releases a key whose key-up never arrived.</summary>
    public void ForceRelease(int vk, long ms) => KeyUp(vk, ms);

    public void Cancel(CancelReason reason)
    {
        if (State == PushToTalkState.Idle) return;
        var profile = Current!;
        State = PushToTalkState.Idle;
        Current = null;
        Cancelled?.Invoke(profile, reason);
    }

    /// <summary>Forgets every held key; a gesture in progress is aborted.</summary>
    public void ClearKeys()
    {
        _held.Clear();
        Cancel(CancelReason.Aborted);
    }

    /// <summary>The profile whose trigger is <paramref name="trigger"/> and whose modifiers are exactly the other keys held.</summary>
    private DictationProfile? Match(int trigger)
    {
        var modifiers = ModifierSet.None;
        foreach (var key in _held)
            if (key != trigger) modifiers |= HotkeyBinding.ModifierOf(key);
        return _profiles.FirstOrDefault(p => p.Hotkey.TriggerKey == trigger && p.Hotkey.Modifiers == modifiers);
    }
}
