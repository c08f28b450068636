namespace Ralrorex.Shots.Core.Settings;

/// <summary>
/// First-party theme preference.
/// </summary>
public enum ThemePreference
{
    /// <summary>
    /// System follows the operating system's theme.
    /// </summary>
    Dark,
    Light,
    System,
}
