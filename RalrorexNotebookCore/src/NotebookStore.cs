using Ralrorex.Shared;

namespace Ralrorex.Notebook.Core;

/// <summary>Notebooks on disk: one <c>&lt;id&gt;.json</c> each in the Notebook folder.</summary>
public sealed class NotebookStore
{
    public NotebookStore(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
    }

    public string Folder { get; }

    /// <summary>Every notebook, the last changed first; a broken file is skipped.</summary>
    public IReadOnlyList<NotebookDocument> All()
    {
        Directory.CreateDirectory(Folder);
        return Directory.EnumerateFiles(Folder, "*.json")
            .Select(f => JsonFile.LoadOrDefault<NotebookDocument>(f, () => null!))
            .Where(n => n is not null)
            .OrderByDescending(n => n.Changed)
            .ToList();
    }

    public void Save(NotebookDocument notebook)
    {
        notebook.Changed = DateTime.Now;
        JsonFile.Save(Path.Combine(Folder, notebook.Id + ".json"), notebook);
    }

    public void Delete(NotebookDocument notebook) => File.Delete(Path.Combine(Folder, notebook.Id + ".json"));
}
