namespace Ralrorex.Shared;

/// <summary>The app's folders, all under one root: one folder a module, the shared models and the logs.</summary>
public sealed class RalrorexPaths
{
    /// <summary>The folders under the user's local application data.</summary>
    public static RalrorexPaths Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralrorex"));

    public RalrorexPaths(string root) => Root = root;

    public string Root { get; }
    public string LogsDir => Path.Combine(Root, "logs");
    public string ModelsDir => Path.Combine(Root, "models");
    public string FlowDir => Path.Combine(Root, "flow");
    public string SnapDir => Path.Combine(Root, "snap");
    public string WriteDir => Path.Combine(Root, "write");
    public string NoteDir => Path.Combine(Root, "note");
    public string LettersDir => Path.Combine(Root, "letters");
    public string CallsDir => Path.Combine(Root, "calls");
    public string MediaDir => Path.Combine(Root, "media");
    public string PdfDir => Path.Combine(Root, "pdf");
    public string ImageDir => Path.Combine(Root, "image");
    public string ChatDir => Path.Combine(Root, "chat");
    public string MusicDir => Path.Combine(Root, "music");
    public string ShotDir => Path.Combine(Root, "shots");

    /// <summary>Creates every folder that is not there yet.</summary>
    public void EnsureCreated()
    {
        foreach (var dir in new[] { Root, LogsDir, ModelsDir, FlowDir, SnapDir, WriteDir, NoteDir, LettersDir,
                                    CallsDir, MediaDir, PdfDir, ImageDir, ChatDir, MusicDir, ShotDir })
            Directory.CreateDirectory(dir);
    }
}
