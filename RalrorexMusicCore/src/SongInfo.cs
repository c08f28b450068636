using System.Collections.Generic;


namespace Ralrorex.Music.Core;

/// <summary>
/// The song description ACE-Step generates the music from: lyrics with their [Verse]/[Chorus]/...
/// marks, a style caption, the perceived BPM, the key, the target length and the vocal language.
/// </summary>
public sealed record SongInfo(
   string Lyrics,
   string Caption,
   double Bpm,
   string Key,
   double Seconds,
   string Language
);

/// <summary>One part of a multipart/mixed body: its headers and its raw content.</summary>
public sealed record MultipartPart(
   IReadOnlyDictionary<string, string> Headers,
   byte[] Body
)
{
   /// <summary>The Content-Type of the part; empty when none was declared.</summary>
   public string ContentType =>
      Headers.TryGetValue("content-type", out var type) ? type : string.Empty;
}
