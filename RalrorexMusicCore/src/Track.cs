namespace Ralrorex.Music.Core;

/// <summary>One song made, as tracks.json keeps it.</summary>
public sealed class Track
{
   public string Path { get; set; } = string.Empty;
   public string Title { get; set; } = string.Empty;
   public string Style { get; set; } = string.Empty;

   /// <summary>Empty for an instrumental.</summary>
   public string Lyrics { get; set; } = string.Empty;
   public string Language { get; set; } = string.Empty;
   public string Model { get; set; } = string.Empty;
   public double Seconds { get; set; }
   public double Bpm { get; set; }
   public string Key { get; set; } = string.Empty;
   public System.DateTime Created { get; set; } = System.DateTime.Now;
}

/// <summary>
/// What to make: the style, the lyrics (none for an instrumental), the language, the length, the tempo (0 lets
/// the engine choose), the seed (-1 for a new one) and how many versions.
/// </summary>
public sealed record SongRequest(string Style, string Lyrics, bool Instrumental, string Language, int Seconds, int Bpm,
   long Seed, int Count);
