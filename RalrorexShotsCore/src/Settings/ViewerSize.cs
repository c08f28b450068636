namespace Ralrorex.Shots.Core.Settings;

/// <summary>
/// The viewer/browse window's size preset.
/// </summary>
public enum ViewerSize
{
    Small,
    Medium,
    Large,
    /// <summary>
    /// Fit sizes the viewer to its content rather than a preset.
    /// </summary>
    Fit,
    Full = Fit,
}
