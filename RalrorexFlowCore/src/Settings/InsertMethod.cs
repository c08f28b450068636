namespace Ralrorex.Flow.Core.Settings;

/// <summary>
/// How the transcribed text reaches the focused window.
/// </summary>
public enum InsertMethod
{
    /// <summary>Writes the text to the clipboard and sends the platform paste chord, then restores the previous clipboard. Fast and Unicode-safe, but a password manager that watches the clipboard sees a momentary copy.</summary>
    Paste,

    /// <summary>Sends the text as synthetic keystrokes. Never touches the clipboard; slower for long dictations and less reliable in some applications.</summary>
    Type
}
