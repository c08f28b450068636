/*
 * Keeps conversations as JSON files in one folder, each named by its id. Each attached image goes
 * into a subfolder with the same id. Every write re-creates the folder in case it was removed. All
 * loads each file and sorts the chats by last save, newest first. SaveImage returns the stored
 * file name for the caller to keep.
 */
using Ralrorex.Shared;

namespace Ralrorex.Chat.Core;

/// <summary>Conversations on disk — one <c>&lt;id&gt;.json</c> per chat plus a <c>&lt;id&gt;/</c> folder with the attached files.</summary>
public sealed class ChatStore
{
    public ChatStore(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
    }

    public string Folder { get; }

    public string FilesOf(Conversation c) => Path.Combine(Folder, c.Id);

    public IReadOnlyList<Conversation> All()
    {
        Directory.CreateDirectory(Folder);
        var list = new List<Conversation>();
        foreach (var f in Directory.EnumerateFiles(Folder, "*.json"))
        {
            // The fallback yields null, so any file JsonFile falls back on is skipped rather than
            // added.
            var c = JsonFile.LoadOrDefault<Conversation>(f, () => null!);
            if (c is not null) list.Add(c);
        }
        return [.. list.OrderByDescending(c => c.Updated)];
    }

    public void Save(Conversation c)
    {
        Directory.CreateDirectory(Folder);
        // Updated is stamped on every save, which sets the order All returns.
        c.Updated = DateTime.Now;
        JsonFile.Save(Path.Combine(Folder, c.Id + ".json"), c);
    }

    public void Delete(Conversation c)
    {
        File.Delete(Path.Combine(Folder, c.Id + ".json"));
        if (Directory.Exists(FilesOf(c))) Directory.Delete(FilesOf(c), recursive: true);
    }

    public string SaveImage(Conversation c, byte[] png)
    {
        Directory.CreateDirectory(FilesOf(c));
        // The time and four GUID characters keep several images saved in the same second apart.
        var name = $"image-{DateTime.Now:HHmmss}-{Guid.NewGuid().ToString("N")[..4]}.png";
        File.WriteAllBytes(Path.Combine(FilesOf(c), name), png);
        return name;
    }
}
