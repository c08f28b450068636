namespace Ralrorex.Shots.Core.Library;

/// <summary>Whether a shot is a screen capture or a written note.</summary>
public enum ShotKind
{
    /// <summary>
    /// A capture read from an image file.
    /// </summary>
    Image = 0,
    Note = 1,
}
