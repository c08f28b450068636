namespace Ralrorex.Shots.Core.Library;

/// <summary>Which shots a library query keeps.</summary>
public enum ShotFilter
{
    /// <summary>
    /// Keeps every live shot.
    /// </summary>
    All = 0,
    Due = 1,
    New = 2,
    Easy = 3,
    Medium = 4,
    Hard = 5,
}
