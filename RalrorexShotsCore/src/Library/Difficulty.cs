namespace Ralrorex.Shots.Core.Library;

/// <summary>How hard a shot was to recall at its last review.</summary>
public enum Difficulty
{
    /// <summary>
    /// A shot that has not yet been rated.
    /// </summary>
    New = 0,
    Easy = 1,
    Medium = 2,
    Hard = 3,
}
