using System.Drawing;

namespace Ralrorex.Shots.App.UI;

/// <summary>
/// Carries the result of a region/full-screen overlay selection.
/// </summary>
internal sealed record OverlayResult(
    Rectangle Region,
    bool FullScreen,
    string Subject,
    string Note = "",
    ShotInk? Ink = null
);
