using Ralrorex.Shared;

namespace Ralrorex.Calls.Core;

/// <summary>Past calls on disk: one <c>&lt;id&gt;.json</c> per call, and its <c>&lt;id&gt;.md</c> once opened.</summary>
public sealed class CallStore
{
    public CallStore(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
    }

    public string Folder { get; }

    /// <summary>Saving again (with a summary) replaces the call.</summary>
    public void Save(CallTranscript call) => JsonFile.Save(Path.Combine(Folder, call.Id + ".json"), call);

    /// <summary>Newest first; a broken file is skipped.</summary>
    public IReadOnlyList<CallTranscript> All()
    {
        Directory.CreateDirectory(Folder);
        return Directory.EnumerateFiles(Folder, "*.json")
            .Select(f => JsonFile.LoadOrDefault<CallTranscript>(f, () => null!))
            .OfType<CallTranscript>()
            .OrderByDescending(c => c.Started)
            .ToList();
    }

    public string MarkdownPath(CallTranscript call) => Path.Combine(Folder, call.Id + ".md");

    public void Delete(CallTranscript call)
    {
        File.Delete(Path.Combine(Folder, call.Id + ".json"));
        File.Delete(MarkdownPath(call));
    }

    public void DeleteAll()
    {
        foreach (var f in Directory.EnumerateFiles(Folder).Where(f => f.EndsWith(".json") || f.EndsWith(".md")))
            File.Delete(f);
    }
}
