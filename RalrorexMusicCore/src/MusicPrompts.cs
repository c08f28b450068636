using System.IO;
using System.Linq;

using Ralrorex.Flow.Core.Ai;


namespace Ralrorex.Music.Core;

/// <summary>
/// The LLM side of the song flow: the lyrics of the song with their [Verse]/[Chorus]/... marks
/// ACE-Step builds the music on, their clean-up and a song title.
/// </summary>
public static class MusicPrompts
{
   /// <summary>The prompt asking for the song lyrics out of the idea and the style.</summary>
   public static LlmPrompt Lyrics(string idea, string style, string language, int seconds)
   {
      var langName = language switch
      {
         "ar" => "Arabic (simple, singable; Levantine dialect if the idea is in dialect)",
         "de" => "German",
         "en" => "English",
         "fr" => "French",
         "tr" => "Turkish",
         "es" => "Spanish",
         _ => "the language of the idea",
      };

      // 60 seconds or less gets one verse and chorus, up to 150 gets two verses and a bridge,
      // longer gets three verses.
      var structure = seconds <= 60
         ? "one verse and one chorus"
         : seconds <= 150
            ? "two verses, a chorus after each and a short bridge"
            : "three verses, choruses and a bridge";

      var system =
         $"You write song lyrics in {langName}. Structure: {structure}. Mark each section on its " +
         "own line as [Verse], [Chorus], [Bridge], [Outro]. " +
         "Short lines that rhyme and fit a melody; the chorus is catchy and repeats. " +
         "No explanations, no title, only the lyrics with the section marks.";

      var user = $"Song idea: {idea.Trim()}\nMusic style: {style.Trim()}";

      return new LlmPrompt([new LlmMessage("system", system), new LlmMessage("user", user)],
         MaxTokens: 900, Temperature: 0.8);
   }


   /// <summary>Removes a possible code fence around the lyrics and the model's introduction.</summary>
   public static string CleanLyrics(string answer)
   {
      // Line ends become plain LF, so CRLF answers split the same way.
      var lines = answer.Replace("\r", string.Empty).Split('\n')
         .Select(line => line.TrimEnd()).ToList();

      // models often put a short introduction before the first section mark
      var firstSection = lines.FindIndex(line => line.TrimStart().StartsWith('['));

      // At zero the lyrics already start with a mark, and -1 means no mark at all; both keep every
      // line.
      if (firstSection > 0)
      {
         lines = lines.Skip(firstSection).ToList();
      }

      // Fence lines are dropped wherever they sit, including a closing fence after the last
      // section.
      return string.Join("\n", lines.Where(line => !line.StartsWith("```", System.StringComparison.Ordinal)))
         .Trim();
   }


   /// <summary>
   /// The title of the song: the first short line of the chorus - the part of the
   /// song people remember - or the style words when the lyrics carry no chorus at all.
   /// </summary>
   public static string Title(string style, string lyrics)
   {
      // With no chorus mark SkipWhile skips every line, so the style becomes the title.
      var afterChorus = lyrics.Replace("\r", string.Empty).Split('\n')
         .SkipWhile(line => !line.Contains("[Chorus]", System.StringComparison.OrdinalIgnoreCase))
         .Skip(1);

      var title = (afterChorus.FirstOrDefault(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('['))
         ?? style).Trim();

      var cut = title.IndexOfAny([',', '.', '،', '!', '?', ';']);

      // Only cuts leaving more than three characters apply, so "Oh, love" stays whole.
      if (cut > 3)
      {
         title = title.Substring(0, cut);
      }

      if (title.Length > 48)
      {
         // 48 characters keeps a file name short; TrimEnd drops a space left by the cut.
         title = title.Substring(0, 48).TrimEnd();
      }

      var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();

      var clean = new string(title.Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray()).Trim();

      // When every character was removed the title falls back to "Song", so a file name is never
      // empty.
      return clean.Length > 0 ? clean : "Song";
   }
}
