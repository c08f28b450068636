using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;


namespace Ralrorex.Music.Core;

/// <summary>
/// The JSON the music engine (ace-server) speaks: the body of /lm, which turns the request into the song's recipe,
/// the body of /synth, which makes the sound from the recipes, and the reading of its answers.
/// </summary>
public static class AceProtocol
{
   /// <summary>The /lm body: what the recipe is written from, one recipe a version.</summary>
   public static JsonNode Lm(SongRequest song, MusicModel model)
   {
      var body = new JsonObject
      {
         ["caption"] = song.Style,
         // ACE-Step takes this tag as "no vocals".
         ["lyrics"] = song.Instrumental ? "[Instrumental]" : song.Lyrics.Trim(),
         ["duration"] = song.Seconds,
         ["seed"] = song.Seed,
         ["lm_batch_size"] = song.Count,
         ["lm_model"] = model.Lm,
      };

      // A tempo of 0 and an empty language are left for the engine to choose.
      if (song.Bpm > 0)
      {
         body["bpm"] = song.Bpm;
      }

      if (!song.Instrumental && song.Language.Length > 0)
      {
         body["vocal_language"] = song.Language;
      }

      return body;
   }


   /// <summary>The /synth body: the recipes /lm wrote, each with the weights and steps of the sound.</summary>
   public static JsonNode Synth(JsonArray lmResults, MusicModel model)
   {
      var requests = new JsonArray();

      foreach (var result in lmResults)
      {
         if (result?.DeepClone() is not JsonObject recipe)
         {
            continue;
         }

         recipe["synth_model"] = model.Dit;
         recipe["inference_steps"] = model.Steps;
         requests.Add(recipe);
      }

      return requests;
   }


   /// <summary>The song as one recipe describes it; what is missing stays empty or 0.</summary>
   public static SongInfo Info(JsonObject recipe) => new(
      Text(recipe, "lyrics"),
      Text(recipe, "caption"),
      Number(recipe, "bpm"),
      Text(recipe, "keyscale"),
      Number(recipe, "duration"),
      Text(recipe, "vocal_language"));


   /// <summary>The error an answer carries, nothing when it is not such an answer.</summary>
   public static string? Error(string body) => Field(body, "error");


   /// <summary>The job number a new job is answered with.</summary>
   public static string? JobId(string body) => Field(body, "id");


   /// <summary>Where a job is: "done", "failed", "cancelled" or still on its way (anything else).</summary>
   public static string Status(string body) => Field(body, "status")?.ToLowerInvariant() ?? string.Empty;


   private static string Text(JsonObject o, string name) =>
      o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : string.Empty;


   private static double Number(JsonObject o, string name)
   {
      if (o[name] is not JsonValue v)
      {
         return 0;
      }

      // The engine may write a number as text ("120").
      if (v.TryGetValue<double>(out var d))
      {
         return d;
      }

      return v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
   }


   /// <summary>A top-level field as text (a number is written out), nothing when the body is not a JSON object.</summary>
   private static string? Field(string body, string name)
   {
      try
      {
         return JsonNode.Parse(body) is JsonObject o && o[name] is JsonValue v
            ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString()
            : null;
      }
      catch (JsonException)
      {
         return null;
      }
   }
}
