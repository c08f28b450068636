namespace Ralrorex.Flow.Core.Hotkeys;

/// <summary>
/// Where the hold-to-record gesture currently stands.
/// </summary>
/// <remarks>
/// Three states rather than a boolean, because recording must not start for a press that turned
/// out to be part of a keyboard shortcut.
/// </remarks>
public enum PushToTalkState
{
    /// <summary>Nothing pressed that could matter.</summary>
    Idle,

    /// <summary>The modifiers went down but the activation delay has not elapsed. Releasing now produces no recording at all, which is what lets ordinary ctrl+shift+C and ctrl+shift+V shortcuts pass through untouched.</summary>
    Pending,

    /// <summary>The delay elapsed and recording has been signalled to start.</summary>
    Active
}
