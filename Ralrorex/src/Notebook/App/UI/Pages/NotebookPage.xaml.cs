/*
 * The page keeps one open notebook in _notebook; every edit changes that object and then goes
 * through Save, which writes it to the store and rebuilds the lists through Show. Model work,
 * whether a question, a note or an audio overview, runs through RunAsync, which allows one at a
 * time, locks the Ask and Notes tabs meanwhile and saves afterward even on failure. Making and
 * reading aloud audio depend on Snap running; playing a saved file does not.
 */
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using Ralrorex.Chat.Core;
using Ralrorex.Notebook.Core;
using Ralrorex.Shared;
using Ralrorex.Shell;
using Ralrorex.Snap.App;

namespace Ralrorex.Notebook.App.UI.Pages;

/// <summary>
/// Ralrorex → Notebook: notebooks of sources, questions answered from the sources switched on
/// with numbered citations, and the notes made from them.
/// </summary>
public partial class NotebookPage : UserControl, IRefreshable
{
    private NotebookDocument? _notebook;

    /// <summary>Set while the model is answering, so one question or note runs at a time.</summary>
    private bool _busy;

    /// <summary>Plays an audio overview's file.</summary>
    private WaveOutEvent? _player;

    /// <summary>
    /// Assumes the module has loaded its settings before the page is used.
    /// </summary>
    private static NotebookSettings Settings => NotebookModule.Settings!;

    public NotebookPage()
    {
        InitializeComponent();
        SettingsPanel.DataContext = Settings;
        OnlineBox.Chosen += reference =>
        {
            Settings.OnlineModel = reference;
            ShowModel();
        };
        foreach (var (kind, title) in NotebookAssistant.NoteKinds)
        {
            var button = new Button { Content = "Make a " + title.ToLowerInvariant(), Margin = new Thickness(0, 0, 6, 6) };
            // The audio kind also records the script; if that fails, RunAsync reports it and the
            // note already made stays as text.
            button.Click += async (_, _) => await RunAsync("Writing the " + title.ToLowerInvariant(), async ct =>
            {
                var note = await NotebookAssistant.MakeNoteAsync(_notebook!, kind, Settings.Language, Settings.AudioMinutes, NotebookModule.CompleteAsync, ct);
                if (kind == "audio") await RecordAsync(note);
            });
            NoteButtons.Children.Add(button);
        }
    }

    /// <summary>Ralrorex's visit to this page: the notebooks from disk, the last one opened.</summary>
    public void Refresh()
    {
        // Skipped while the model is working, so a visit does not replace the lists under a
        // running answer.
        if (_busy) return;
        var all = NotebookModule.Store!.All();
        var id = _notebook?.Id ?? Settings.LastNotebook;
        NotebookList.ItemsSource = all;
        // The open notebook, else the one remembered, else the first; setting SelectedItem goes
        // through OnNotebookChosen to show it.
        NotebookList.SelectedItem = all.FirstOrDefault(n => n.Id == id) ?? all.FirstOrDefault();
        // With no notebooks nothing is selected, so the empty state is shown directly.
        if (NotebookList.SelectedItem is null) Show(null);
        OnlineBox.Reference = Settings.OnlineModel.Length > 0 ? Settings.OnlineModel : null;
        ShowModel();
    }

    private void Show(NotebookDocument? notebook)
    {
        _notebook = notebook;
        TitleBox.IsEnabled = SourcesTab.IsEnabled = AskTab.IsEnabled = NotesTab.IsEnabled = DeleteButton.IsEnabled = notebook is not null;
        TitleBox.Text = notebook?.Title ?? "Make a notebook to start";
        // Copies, so the lists show a snapshot; Save calls Show again to refresh them after each
        // change.
        SourceList.ItemsSource = notebook?.Sources.ToList();
        ChatList.ItemsSource = notebook?.Chat.ToList();
        NoteList.ItemsSource = notebook?.Notes.ToList();
        ChatScroll.ScrollToEnd();
        if (notebook is not null) Settings.LastNotebook = notebook.Id;
    }

    private void ShowModel()
    {
        var (_, name, problem) = NotebookModule.TextModel();
        ModelText.Text = problem ?? "Model: " + name;
    }

    private void Save()
    {
        if (_notebook is null) return;
        NotebookModule.Store!.Save(_notebook);
        // Makes the list pick up a changed title.
        NotebookList.Items.Refresh();
        Show(_notebook);
    }

    private void OnNotebookChosen(object sender, SelectionChangedEventArgs e)
    {
        if (NotebookList.SelectedItem is NotebookDocument notebook && notebook != _notebook) Show(notebook);
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        // Numbered after the count: with two notebooks the new one is "Notebook 3".
        var notebook = new NotebookDocument { Title = "Notebook " + (NotebookList.Items.Count + 1) };
        NotebookModule.Store!.Save(notebook);
        // Set before Refresh so Refresh selects the new notebook by its id.
        _notebook = notebook;
        Refresh();
        TitleBox.Focus();
        TitleBox.SelectAll();
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (_notebook is null || RalrorexDialog.Show(Window.GetWindow(this), $"Delete the notebook \"{_notebook.Title}\" with its sources and notes?",
                "Ralrorex Notebook", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        NotebookModule.Store!.Delete(_notebook);
        _notebook = null;
        // Cleared so Refresh falls back to the first notebook left.
        Settings.LastNotebook = string.Empty;
        Refresh();
    }

    private void OnTitleChanged(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text.Trim();
        // Blank or unchanged titles are not saved.
        if (_notebook is null || title.Length == 0 || title == _notebook.Title) return;
        _notebook.Title = title;
        Save();
    }

    private void OnAddFile(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add sources",
            Multiselect = true,
            Filter = "Documents|*.pdf;*.docx;*.txt;*.md;*.csv;*.json;*.xml;*.html;*.htm;*.log;*.srt;*.vtt|All files|*.*",
        };
        if (_notebook is null || dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var problems = new List<string>();
        // A file that cannot be read is listed in the status while the others are still added; the
        // notebook is saved once at the end.
        foreach (var path in dialog.FileNames)
        {
            // The same reader as Chat's attachments: text, PDF and Word.
            try
            {
                var attachment = AttachmentReader.Read(path);
                _notebook.Sources.Add(new NotebookSource { Kind = "file", Title = attachment.Name, Origin = path, Text = attachment.Text! });
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
            {
                problems.Add(System.IO.Path.GetFileName(path) + ": " + ex.Message);
            }
        }
        Save();
        // An empty join clears an earlier message.
        StatusText.Text = string.Join("\n", problems);
    }

    private async void OnAddPage(object sender, RoutedEventArgs e)
    {
        var address = AddressBox.Text.Trim();
        if (_notebook is null || address.Length == 0) return;
        StatusText.Text = "Fetching the page…";
        try
        {
            await WebPage.AddAsync(_notebook, address, CancellationToken.None);
            AddressBox.Clear();
            StatusText.Text = string.Empty;
            // Saved only when the page was added; a failure leaves the address in the box.
            Save();
        }
        catch (Exception ex) when (ex is ArgumentException or HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            StatusText.Text = address + ": " + ex.Message;
        }
    }

    private void OnAddText(object sender, RoutedEventArgs e)
    {
        var text = PasteBox.Text.Trim();
        if (_notebook is null || text.Length == 0) return;
        var title = PasteTitleBox.Text.Trim();
        if (title.Length == 0)
        {
            // The first line names an untitled paste.
            title = text.Split('\n')[0].Trim();
            // A longer first line keeps its first 48 characters, trailing spaces trimmed, plus an
            // ellipsis; Trim above also drops a \r from Windows line ends.
            if (title.Length > 48) title = title[..48].TrimEnd() + "…";
        }
        _notebook.Sources.Add(new NotebookSource { Kind = "text", Title = title, Text = text });
        PasteBox.Clear();
        PasteTitleBox.Clear();
        Save();
    }

    // The check box has already switched the source through its binding.
    private void OnSourceSwitched(object sender, RoutedEventArgs e) => Save();

    private void OnRemoveSource(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not NotebookSource source || _notebook is null) return;
        _notebook.Sources.Remove(source);
        Save();
    }

    private async void OnAsk(object sender, RoutedEventArgs e)
    {
        var question = QuestionBox.Text.Trim();
        if (question.Length == 0) return;
        // The question is cleared only when the answer came back.
        if (await RunAsync("Looking through the sources", ct =>
                NotebookAssistant.AskAsync(_notebook!, question, Settings.Language, NotebookModule.CompleteAsync, ct)))
            QuestionBox.Clear();
    }

    /// <summary>Runs one question or note with the model, then saves the notebook; false when it failed.</summary>
    private async Task<bool> RunAsync(string doing, Func<CancellationToken, Task> work)
    {
        // Returns false without running or saving when work is already running or no notebook is
        // open; the ! on _notebook inside callers' work relies on this check.
        if (_busy || _notebook is null) return false;
        _busy = true;
        AskTab.IsEnabled = NotesTab.IsEnabled = false;
        StatusText.Text = doing + "…";
        try
        {
            await work(CancellationToken.None);
            StatusText.Text = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Notebook: the model or the voice failed", ex);
            // Every exception ends here as the status text, RecordAsync's included.
            StatusText.Text = ex.Message;
            return false;
        }
        finally
        {
            _busy = false;
            AskTab.IsEnabled = NotesTab.IsEnabled = true;
            // The question stays in the chat even when the answer failed.
            Save();
        }
    }

    /// <summary>
    /// Synthesizes an audio overview's script into a file in the notebook's folder with Snap's voices;
    /// throws, the script kept as text, when it cannot.
    /// </summary>
    private async Task RecordAsync(NotebookNote note)
    {
        if (!SnapModule.IsRunning)
            throw new InvalidOperationException("The script is kept as text: its audio is made with Snap's voices. Turn Snap on under Ralrorex → General.");
        StatusText.Text = "Recording the audio overview…";
        // Named after the notebook and note ids in the store's folder, so each note has its own
        // file.
        var path = System.IO.Path.Combine(NotebookModule.Store!.Folder, _notebook!.Id + "-" + note.Id + ".wav");
        // "auto" is passed as no language; SaveAsync gives back a problem text, or null when the
        // file was made.
        if (await SnapModule.Host.Speech.SaveAsync(note.Text, Settings.Language == "auto" ? null : Settings.Language, path) is { } problem)
            throw new InvalidOperationException("The script is kept as text. " + problem);
        // Set only after a successful save, so OnListen speaks a note that has no file.
        note.AudioPath = path;
    }

    private void OnDeleteNote(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not NotebookNote note || _notebook is null) return;
        _notebook.Notes.Remove(note);
        Save();
    }

    /// <summary>Plays a note's audio file, or reads it aloud through Snap's speech; stops either when it is already playing.</summary>
    private async void OnListen(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not NotebookNote note) return;
        if (_player?.PlaybackState == PlaybackState.Playing)
        {
            _player.Stop();
            return;
        }
        // File.Exists is false for a null path, so notes without audio go on to speech.
        if (File.Exists(note.AudioPath))
        {
            var reader = new WaveFileReader(note.AudioPath);
            var player = _player = new WaveOutEvent();
            player.Init(reader);
            // Captures its own player and reader, so an older playback's stop never disposes a
            // later _player.
            player.PlaybackStopped += (_, _) =>
            {
                player.Dispose();
                reader.Dispose();
            };
            player.Play();
            StatusText.Text = "Playing “" + note.Title + "”. Listen again to stop.";
            return;
        }
        if (!SnapModule.IsRunning)
        {
            StatusText.Text = "Reading aloud uses Snap's voices. Turn Snap on under Ralrorex → General.";
            return;
        }
        var speech = SnapModule.Host.Speech;
        if (speech.IsSpeaking)
        {
            speech.Stop();
            return;
        }
        // SpeakAsync gives back a problem text or null; null shows the reading message instead.
        StatusText.Text = await speech.SpeakAsync(note.Text, Settings.Language == "auto" ? null : Settings.Language)
            ?? "Reading “" + note.Title + "” aloud. Listen again to stop.";
    }

    private void OnWriteModel(object sender, RoutedEventArgs e)
    {
        // With the online model cleared, NotebookModule.TextModel decides the model shown below.
        Settings.OnlineModel = string.Empty;
        OnlineBox.Reference = null;
        ShowModel();
    }
}
