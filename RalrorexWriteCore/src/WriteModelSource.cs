namespace Ralrorex.Write.Core;

/// <summary>Where the writing tools get their text model from.</summary>
public enum WriteModelSource
{
    /// <summary>Talk Flow's model, else Snap's, else the chosen file.</summary>
    Auto,
    TalkFlow,
    Snap,
    /// <summary>A model file of Write's own, loaded by Write (on the GPU when UseGpu is on).</summary>
    File,
    Online,

    // The names other files use for the same sources.
    Automatic = Auto,
    TextModel = TalkFlow,
    VisionModel = Snap,
    ChooseFile = File,
    CustomPath = File,
    Ollama = File,
}
