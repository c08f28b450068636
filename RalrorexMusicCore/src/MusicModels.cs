using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Ralrorex.Shared.Models;


namespace Ralrorex.Music.Core;

/// <summary>
/// One model level of the music engine: the language model that writes the song's recipe (lyrics, tempo, key),
/// and the weights shared by every level that make the sound. All files go into one folder the engine reads.
/// </summary>
public sealed record MusicModel(string Id, string Name, string Description, IReadOnlyList<PackFile> Files, string Lm, string Dit,
   int Steps)
{
   public long ApproxBytes => Files.Sum(f => f.ApproxBytes);
}

public static class MusicModels
{
   private const string Weights = "https://huggingface.co/Serveurperso/ACE-Step-1.5-GGUF/resolve/main/";
   private const string Release = "https://github.com/ace-step/acestep.cpp/releases/latest/download/";

   /// <summary>
   /// The engine: ace-server.exe, which the release publishes in one Windows archive with the libraries it loads. The
   /// pack's one file is that archive, named for the ace-server.exe that tells it is installed (see <see cref="Unpack"/>).
   /// </summary>
   public static Pack Engine { get; } = new("engine", "ACE-Step engine (acestep.cpp)",
      "Makes the sound on the graphics card (Vulkan) or the processor.", "MIT",
      [new(Release + "acestep-windows-x64.zip", "ace-server.exe", 70_000_000)]);

   private static readonly PackFile Dit = new(Weights + "acestep-v15-turbo-Q8_0.gguf", "acestep-v15-turbo-Q8_0.gguf", 2_600_000_000);
   private static readonly PackFile TextEncoder = new(Weights + "Qwen3-Embedding-0.6B-Q8_0.gguf", "Qwen3-Embedding-0.6B-Q8_0.gguf", 640_000_000);
   private static readonly PackFile Vae = new(Weights + "vae-BF16.gguf", "vae-BF16.gguf", 340_000_000);

   private static MusicModel Level(string id, string name, string description, string lm, long lmBytes) =>
      new(id, name, description, [new(Weights + lm, lm, lmBytes), Dit, TextEncoder, Vae], lm, Dit.Name, 8);

   public static MusicModel Light { get; } = Level("light", "Light",
      "The smallest song writer; for little graphics memory or the processor.", "acestep-5Hz-lm-0.6B-Q8_0.gguf", 640_000_000);

   public static MusicModel Standard { get; } = Level("standard", "Standard",
      "Good songs with a few gigabytes of graphics memory.", "acestep-5Hz-lm-1.7B-Q8_0.gguf", 1_800_000_000);

   public static MusicModel Best { get; } = Level("best", "Best",
      "The best lyrics and structure; needs a large graphics card.", "acestep-5Hz-lm-4B-Q8_0.gguf", 4_300_000_000);

   public static IReadOnlyList<MusicModel> All { get; } = [Light, Standard, Best];

   /// <summary>The level with this id; an unknown id gives Standard.</summary>
   public static MusicModel Find(string id) => All.FirstOrDefault(m => m.Id == id) ?? Standard;

   /// <summary>Unpacks the engine's archive, ace-server.exe with its DLLs, into the engine folder, then deletes the archive.</summary>
   public static void Unpack(string zip, string folder)
   {
      using (var archive = ZipFile.OpenRead(zip))
      {
         // Files in a folder inside the archive go straight into the engine folder, beside ace-server.exe.
         foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
         {
            entry.ExtractToFile(Path.Combine(folder, entry.Name), overwrite: true);
         }
      }

      File.Delete(zip);
   }

   /// <summary>The model's files not yet in the folder.</summary>
   public static IReadOnlyList<PackFile> Missing(MusicModel model, string folder) =>
      model.Files.Where(f => !File.Exists(Path.Combine(folder, f.Name))).ToList();
}
