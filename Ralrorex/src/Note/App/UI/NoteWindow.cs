namespace Ralrorex.Note.App.UI;

public partial class NoteWindow
{
    /// <summary>
    /// Starts what runs once the editor is ready: the autosave of the notes kept in the
    /// notes folder and the word lists for suggestions.
    /// </summary>
    private void StartNotes()
    {
        // Attached here and not in the constructor, so the handler is only added once the editor
        // has started.
        _autoSaveTimer.Tick += async (_, _) => await AutoSaveAsync();
        _autoSaveTimer.Start();
        // Fire and forget: failures are logged inside and never reach the start-up path.
        _ = LoadWordsAsync();
    }
}
