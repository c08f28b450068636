namespace Ralrorex.Shots.Core.Library;

/// <summary>
/// Shot counts per filter (all, due, new, easy, medium, hard).
/// </summary>
public sealed record LibraryStats(int Total, int Due, int New, int Easy, int Medium, int Hard)
{
    /// <summary>
    /// Any filter not listed, including All, gives the total.
    /// </summary>
    public int Count(ShotFilter filter) => filter switch
    {
        ShotFilter.Due => Due,
        ShotFilter.New => New,
        ShotFilter.Easy => Easy,
        ShotFilter.Medium => Medium,
        ShotFilter.Hard => Hard,
        _ => Total,
    };
}
