namespace Ralrorex.Flow.Core.Hotkeys;

/// <summary>
/// Why a gesture produced no recording, reported back through <see cref="PushToTalkTracker.Cancelled"/>.
/// </summary>
public enum CancelReason
{
    /// <summary>Released before the minimum duration, so the keystroke was most likely a shortcut for something else.</summary>
    TooShort,

    /// <summary>Another name for <see cref="TooShort"/>.</summary>
    SuspiciouslyShort = TooShort,

    /// <summary>A non-modifier key went down while the push-to-talk modifiers were held.</summary>
    OtherKeyPressed,

    /// <summary>Disabled, or the detector was torn down, while a gesture was in progress.</summary>
    Aborted,

    /// <summary>The microphone could not start, so there is nothing to record.</summary>
    RecordingFailed
}
