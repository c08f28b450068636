namespace Ralrorex.Flow.Core.Settings;

/// <summary>The user's colour-scheme preference, mirroring Windows' own Light, Dark and Auto choice.</summary>
public enum ThemePreference
{
    /// <summary>Always use the dark palette.</summary>
    Dark,

    /// <summary>Always use the light palette.</summary>
    Light,

    /// <summary>Follow the system's own theme setting.</summary>
    System,

    /// <summary>Another name for <see cref="System"/>.</summary>
    FollowSystem = System
}
