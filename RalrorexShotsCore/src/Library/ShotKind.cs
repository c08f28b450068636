namespace Ralrorex.Shots.Core.Library;

/// <summary>Whether a shot is a screen capture or a written note.</summary>
public enum ShotKind
{
    /// <summary>
    /// A capture read from an image file.
    /// </summary>
    Image = 0,
    /// <summary>Other names the app uses for a capture.</summary>
    Screenshot = Image,
    Capture = Image,
    Note = 1,
}
