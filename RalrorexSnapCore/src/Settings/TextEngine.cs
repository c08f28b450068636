namespace Ralrorex.Snap.Core.Settings;

/// <summary>What reads the text off a snap.</summary>
public enum TextEngine
{
    /// <summary>The AI model when one can answer, otherwise Windows OCR.</summary>
    Automatic,
    /// <summary>Windows' own OCR.</summary>
    WindowsOcr,
    /// <summary>The vision model (local or online).</summary>
    Ai,
    // The name the settings choices use for Windows OCR.
    Platform = WindowsOcr,
}
