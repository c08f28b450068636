using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Ralrorex.Note.App.Services;
using Ralrorex.Note.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Brush = System.Windows.Media.Brush;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Ralrorex.Note.App.UI;

/// <summary>
/// Ralrorex Note: a text editor that opens several files in one window as tabs, keeps notes
/// in a notes folder and restores the session.
/// </summary>
public partial class NoteWindow
{
    /// <summary>
    /// Every change restarts nothing here: the timer ticks on its own every 1.5 s once started, so
    /// a note kept in the folder reaches disk at most about 1.5 s after the last edit plus the time
    /// of one save.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };

    private readonly EditorBridge _editor;
    private NoteDocument? _active;
    private bool _ready;
    private bool _newNoteWhenReady;
    private bool _newNoteShotWhenReady;

    private static string NotesFolder => NoteModule.Settings.NotesFolderPath;

    /// <summary>
    /// True when this file lives inside the notes folder and the notes folder is in use.
    /// An untitled tab is kept there too: creating one goes straight into the folder.
    /// </summary>
    private static bool KeptInFolder(NoteDocument doc) =>
        NoteModule.Settings.KeepNotesInFolder &&
        (doc.IsUntitled || NoteLibrary.Contains(NotesFolder, doc.Path));

    /// <summary>
    /// Loads each word list for suggestions, downloading it once into the words folder when it is
    /// not there yet. A list that cannot be fetched or read is skipped and the others still go to
    /// the editor.
    /// </summary>
    private async Task LoadWordsAsync()
    {
        if (!NoteModule.Settings.WordSuggestions)
        {
            return;
        }
        var lists = new Dictionary<string, List<string>>();
        foreach (var (id, _, url) in WordLists.All)
        {
            var file = Path.Combine(NoteModule.WordsFolder, id + ".txt");
            try
            {
                if (!File.Exists(file))
                {
                    // The download and parse run off the UI thread; only the parsed list comes
                    // back, capped at 200000 entries by the second argument.
                    var list = await Task.Run(async () =>
                    {
                        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
                        client.DefaultRequestHeaders.UserAgent.ParseAdd("Ralrorex");
                        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                        response.EnsureSuccessStatusCode();
                        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
                        return WordLists.Parse(ReadLines(reader), 200000);
                    });
                    Directory.CreateDirectory(NoteModule.WordsFolder);
                    // Written to a .tmp file and moved over the real name, so a download cut short
                    // never leaves a half list that the File.Exists check above would then accept
                    // forever.
                    await File.WriteAllLinesAsync(file + ".tmp", list);
                    File.Move(file + ".tmp", file, true);
                    Log.Info($"Note word list {id} downloaded");
                }
                // Empty lines are dropped so the editor never gets an empty word.
                lists[id] = new List<string>(
                    (await File.ReadAllLinesAsync(file)).Where(l => l.Length > 0));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                Log.Info($"Note word list {id} not available: {e.Message}");
            }
        }
        // Nothing is posted when every list failed, so the editor keeps whatever it had.
        if (lists.Count > 0)
        {
            _editor.Post(new { type = "words", lists });
        }
    }

    /// <summary>
    /// Yields lines one at a time so the parser can stop at its cap without reading the whole
    /// response into memory.
    /// </summary>
    private static IEnumerable<string> ReadLines(StreamReader reader)
    {
        while (reader.ReadLine() is { } line)
        {
            yield return line;
        }
    }

    private bool _autoSaving;

    /// <summary>
    /// Writes the notes that live in the notes folder back where they are. The file is
    /// already its own save, so there is no "save?" question: writing, pausing to think,
    /// and coming back finds every note where it was left.
    /// </summary>
    private async Task AutoSaveAsync()
    {
        // A tick that comes while the previous round is still awaiting the editor is dropped
        // rather than starting a second round that would save the same notes twice.
        if (!_ready || _autoSaving)
        {
            return;
        }
        _autoSaving = true;
        try
        {
            // ToList takes a snapshot: a save or a tab closing during an await must not change the
            // collection being enumerated.
            foreach (var doc in _docs.Where(d => d.Dirty && KeptInFolder(d)).ToList())
            {
                await SaveIntoFolderAsync(doc);
            }
        }
        finally
        {
            _autoSaving = false;
        }
    }

    /// <summary>
    /// Saves a note into the notes folder under its own name, keeping the previous
    /// version beside it. A note started here gets a name from its first words, or the
    /// one the user chose for it.
    /// </summary>
    private async Task<bool> SaveIntoFolderAsync(NoteDocument doc, bool userAsked = false)
    {
        string? text;
        try
        {
            // GetTextAsync can throw TimeoutException; that is treated as a failed save, not an
            // error shown to the user.
            text = await _editor.GetTextAsync(doc.Id);
        }
        catch (TimeoutException)
        {
            return false;   // The editor is not there.
        }
        // The tab may have closed while the text was being fetched; a closed tab is not written.
        if (text is null || !_docs.Contains(doc))
        {
            return false;
        }

        // An untitled tab that is still empty has nothing to put in the folder yet: it is
        // written the moment there is something in it, so an empty note never appears.
        if (doc.IsUntitled && text.Trim().Length == 0)
        {
            // Returns true so a close treats the empty note as handled and does not ask about it.
            return true;
        }

        // A note changed on disk by another program is not overwritten by the autosave;
        // a save the user asked for still writes it.
        if (!doc.IsUntitled && !userAsked && (doc.ChangedOnDisk || doc.ChangedSinceStamp()))
        {
            // The banner and log message are raised only the first time; later ticks return
            // quietly while the flag stays set.
            if (!doc.ChangedOnDisk)
            {
                Log.Info("Note autosave skipped: the file changed on disk");
                doc.ChangedOnDisk = true;
                if (doc == _active)
                {
                    UpdateChrome();
                }
            }
            return false;
        }

        try
        {
            Directory.CreateDirectory(NotesFolder);
            // An untitled note gets its path here, on its first non-empty save, and from then on
            // is an ordinary file in the folder.
            if (doc.IsUntitled)
            {
                // What the user typed wins; otherwise a name from the first words.
                var basic = doc.NameChosen ? NoteLibrary.SafeName(doc.UntitledName) : NoteLibrary.NameFor(text, DateTime.Now);
                // A chosen name that SafeName reduces to nothing falls back to the first-words
                // name; FreePath picks a name not already taken so no existing note is
                // overwritten.
                doc.Path = NoteLibrary.FreePath(NotesFolder,
                    basic.Length > 0 ? basic : NoteLibrary.NameFor(text, DateTime.Now), ".txt");
                doc.Encoding = TextEncoding.Utf8;
                NoteModule.Settings.AddRecent(doc.Path);
            }
            else
            {
                // Before overwriting an existing note, the current file is kept as a dated
                // version; the date is today's, which gives at most one kept copy per day per
                // note.
                NoteLibrary.KeepVersion(NotesFolder, doc.Path, DateTime.Today);
            }

            // A note typed into can hold characters it was opened without.
            if (!TextFile.CanEncode(text, doc.Encoding))
            {
                // Switches silently to UTF-8 instead of asking as SaveAsync does, since the
                // autosave runs without the user present.
                doc.Encoding = TextEncoding.Utf8;
            }

            // Recorded before writing and again after: the watcher reports even the first
            // write of a created file, and it can arrive one tick after this method returns.
            doc.LastSavedUtc = DateTime.UtcNow;
            TextFile.Save(doc.Path, text, doc.Encoding, doc.LineEnding);
            doc.LastSavedUtc = DateTime.UtcNow;
            doc.StampDisk();
            doc.ChangedOnDisk = false;
            doc.FormatChanged = false;
            // Passing the text lets the editor compare against exactly what was written; edits
            // made during this save still count as unsaved.
            _editor.Post(new { type = "markSaved", id = doc.Id, text });
            AfterSave(doc, text);
            if (doc == _active)
            {
                UpdateChrome();
            }
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("Saving a note into the notes folder failed", e);
            ShowMessage("Could not save into the notes folder: " + e.Message);
            return false;
        }
    }

    private void OnRename(object sender, RoutedEventArgs e) => Rename(_active);

    private void OnTabMenuRename(object sender, RoutedEventArgs e) => Rename(DocOf(sender));

    // Double-click a tab to rename it.
    private void OnTabDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && DocOf(sender) is { } doc)
        {
            e.Handled = true;
            Rename(doc);
        }
    }

    /// <summary>
    /// Renames a note on disk and keeps everything that refers to it: the recent list, the
    /// tab and its versions. A note the user never saved gets a name of their own in place
    /// of the one its first words would have given it. A file name never carries a
    /// character Windows would refuse, and an existing file is never overwritten.
    /// </summary>
    private void Rename(NoteDocument? doc)
    {
        if (doc is null)
        {
            return;
        }

        var current = doc.IsUntitled
            ? doc.UntitledName
            : Path.GetFileNameWithoutExtension(doc.Path!);
        var asked = AskName(current);
        if (asked is null)
        {
            return;
        }
        var name = NoteLibrary.SafeName(asked);
        // Cancel, a name SafeName empties, or the same name all leave the note untouched.
        if (name.Length == 0 || name == current)
        {
            return;
        }

        // An untitled note has no file yet: only its name changes, and NameChosen makes
        // SaveIntoFolderAsync use it over the first-words name.
        if (doc.IsUntitled)
        {
            doc.UntitledName = name;
            doc.NameChosen = true;
            UpdateChrome();
            return;
        }

        var oldPath = doc.Path!;
        var extension = Path.HasExtension(name) && Path.GetExtension(name).Length <= 6
            ? string.Empty
            : Path.GetExtension(oldPath);
        var newPath = Path.Combine(Path.GetDirectoryName(oldPath)!, name + extension);
        // Renaming to the same file with only a case change is allowed; any other existing file
        // blocks the rename.
        if (File.Exists(newPath) && !string.Equals(newPath, oldPath, StringComparison.OrdinalIgnoreCase))
        {
            RalrorexDialog.Show(this, "A file named " + Path.GetFileName(newPath) + " already exists here.",
                "Ralrorex Note", icon: MessageBoxImage.Information);
            return;
        }

        try
        {
            // The watcher may report this rename: mark the file as written first.
            doc.LastSavedUtc = DateTime.UtcNow;
            // A file already gone from disk is not moved, but the tab still takes the new path so
            // its next save writes there.
            if (File.Exists(oldPath))
            {
                File.Move(oldPath, newPath);
                // The note's previous versions move with the note.
                if (NoteLibrary.Contains(NotesFolder, oldPath))
                {
                    NoteLibrary.MoveVersions(NotesFolder, oldPath, newPath);
                }
            }
            doc.Path = newPath;
            Shots.App.ShotsModule.NoteMoved(oldPath, newPath);
            // The old recent entry is found case-insensitively, as Windows paths are compared,
            // before the new path is added.
            var recent = NoteModule.Settings.RecentFiles
                .FirstOrDefault(p => string.Equals(p, oldPath, StringComparison.OrdinalIgnoreCase));
            if (recent is not null)
            {
                NoteModule.Settings.RecentFiles.Remove(recent);
            }
            NoteModule.Settings.AddRecent(newPath);
            ShowMessage("Renamed to " + Path.GetFileName(newPath));
            UpdateChrome();
        }
        catch (Exception e)
        {
            RalrorexDialog.Show(this, "Could not rename " + Path.GetFileName(oldPath) + ":\n" + e.Message,
                "Ralrorex Note", icon: MessageBoxImage.Warning);
        }
    }

    private string? AskName(string current)
    {
        var box = new System.Windows.Controls.TextBox { Text = current, Padding = new Thickness(6, 4, 6, 4), MinWidth = 320 };
        // The text box's direction follows its own text through the TextDirection converter, so a
        // right-to-left name is typed right to left.
        box.SetBinding(System.Windows.Controls.TextBox.FlowDirectionProperty,
            new System.Windows.Data.Binding("Text") { Source = box, Converter = TryFindResource("TextDirection") as System.Windows.Data.IValueConverter });
        var ok = new System.Windows.Controls.Button { Content = UiText.T("Rename"), IsDefault = true, MinWidth = 90,
            Margin = new Thickness(0, 0, 8, 0), Style = TryFindResource("AccentButton") as Style };
        var cancel = new System.Windows.Controls.Button { Content = UiText.T("Cancel"), IsCancel = true, MinWidth = 90,
            Style = TryFindResource("PlainButton") as Style };
        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = UiText.T("Name"), Margin = new Thickness(0, 0, 0, 6), Foreground = (Brush)FindResource("RfTextMuted") });
        panel.Children.Add(box);
        panel.Children.Add(buttons);
        var dialog = new Window { Title = UiText.T("Rename — Ralrorex Note"), Content = panel, Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Background = Background, Foreground = Foreground, FontFamily = FontFamily, FontSize = FontSize };
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dialog.ShowDialog() == true ? box.Text : null;
    }

    private void OnNotesMenuOpened(object sender, RoutedEventArgs e)
    {
        NotesMenu.Items.Clear();

        var newNote = new MenuItem { Header = "_New note", InputGestureText = "Ctrl+N" };
        newNote.Click += (_, _) => NewDocument();
        NotesMenu.Items.Add(newNote);

        if (Shots.App.ShotsModule.IsRunning)
        {
            var shot = new MenuItem { Header = UiText.T("New note _shot") };
            shot.Click += (_, _) => NewNoteShot();
            NotesMenu.Items.Add(shot);

            var make = new MenuItem { Header = _active?.IsNoteShot == true
                ? "Stop being a Note shot…" : "Make this a Note _shot",
                IsEnabled = _active is not null };
            make.Click += async (_, _) => await ToggleNoteShotAsync(_active);
            NotesMenu.Items.Add(make);

            var open = new MenuItem { Header = UiText.T("Open Ralrorex Shot — Note shots") };
            open.Click += (_, _) => Shots.App.ShotsModule.Open("notes");
            NotesMenu.Items.Add(open);
        }

        var rename = new MenuItem { Header = "_Rename…", InputGestureText = "F2", IsEnabled = _active is not null };
        rename.Click += OnRename;
        NotesMenu.Items.Add(rename);

        NotesMenu.Items.Add(new Separator());

        if (!NoteModule.Settings.KeepNotesInFolder)
        {
            NotesMenu.Items.Add(new MenuItem
            {
                Header = UiText.T("Turn on “Keep my notes in the notes folder” in Ralrorex → Note to save notes by themselves."),
                IsEnabled = false
            });
        }

        var notes = NoteLibrary.List(NotesFolder);
        if (notes.Count == 0)
        {
            NotesMenu.Items.Add(new MenuItem { Header = UiText.T("(no notes yet)"), IsEnabled = false });
        }
        // At most 40 notes are listed; the rest are counted in a disabled item below.
        foreach (var note in notes.Take(40))
        {
            var opened = _docs.Any(d => string.Equals(d.Path, note.FullName, StringComparison.OrdinalIgnoreCase));
            var item = new MenuItem
            {
                Header = Path.GetFileNameWithoutExtension(note.Name).Replace("_", "__"),
                InputGestureText = note.LastWriteTime.ToString("g"),
                IsChecked = opened
            };
            var path = note.FullName;
            item.Click += (_, _) => OpenFile(path);
            NotesMenu.Items.Add(item);
        }
        if (notes.Count > 40)
        {
            NotesMenu.Items.Add(new MenuItem { Header = $"… and {notes.Count - 40} more in the folder", IsEnabled = false });
        }

        NotesMenu.Items.Add(new Separator());
        var folder = new MenuItem { Header = UiText.T("Open the notes _folder") };
        folder.Click += (_, _) =>
        {
            Directory.CreateDirectory(NotesFolder);
            Process.Start("explorer.exe", "\"" + NotesFolder + "\"");
        };
        NotesMenu.Items.Add(folder);

        var activePath = _active?.Path;
        if (activePath is not null && Directory.Exists(NoteLibrary.VersionsFolder(NotesFolder, activePath)))
        {
            var versions = new MenuItem { Header = UiText.T("Earlier copies of this note (one per day)…") };
            versions.Click += (_, _) => Process.Start("explorer.exe", "\"" + NoteLibrary.VersionsFolder(NotesFolder, activePath) + "\"");
            NotesMenu.Items.Add(versions);
        }
    }

    private void OnSpellingMessage(string type, System.Text.Json.Nodes.JsonObject message)
    {
        var spell = NoteModule.Spelling;
        // A message without a word gives the empty string, which every case below passes on as it
        // is.
        var word = message["word"]?.GetValue<string>() ?? string.Empty;
        switch (type)
        {
            case "spell":
                var results = new Dictionary<string, bool>();
                foreach (var checkedWord in (message["words"] as System.Text.Json.Nodes.JsonArray ?? [])
                    .Select(n => n?.GetValue<string>()).OfType<string>())
                {
                    // With no spelling service, every word counts as correct, so nothing is
                    // underlined.
                    results[checkedWord] = spell?.IsCorrect(checkedWord) != false;
                }
                _editor.Post(new { type = "spellResult", words = results });
                break;
            case "suggest":
                _editor.Post(new
                {
                    type = "suggestions",
                    ask = message["ask"]?.GetValue<string>(),
                    words = spell?.Suggest(word, 6) ?? Array.Empty<string>()
                });
                break;
            case "spellAdd":
                spell?.Add(word);
                ShowMessage("“" + word + "” added to your Windows dictionary");
                break;
            case "spellIgnore":
                spell?.Ignore(word);
                break;
        }
    }

    private static bool SpellingOn => NoteModule.Settings.SpellCheck && NoteModule.Spelling is { Languages.Count: > 0 };

    internal void NewNoteShot()
    {
        // Before the editor is ready there is no tab to mark; StartAsync opens the note shot once
        // loading ends.
        if (!_ready)
        {
            _newNoteShotWhenReady = true;
            return;
        }
        NewDocument();
        var doc = _active;
        if (doc is not null)
        {
            // The shot itself is made in AfterSave on the first save, once the note has a file for
            // it to point at.
            doc.PendingNoteShot = true;
            UpdateNoteShot(doc);
            ShowMessage("New note shot: write it here — it appears in Ralrorex Shot and on your phone, and follows every edit.");
        }
        _editor.FocusEditor();
    }

    /// <summary>
    /// A saved note is pushed to Ralrorex Shot if it is one. A note made from here gets its
    /// Note shot on its first save, because until then it has no file for the shot to
    /// point at.
    /// </summary>
    private void AfterSave(NoteDocument doc, string text)
    {
        if (doc.Path is null || !Shots.App.ShotsModule.IsRunning)
        {
            return;
        }
        if (doc.PendingNoteShot)
        {
            doc.PendingNoteShot = false;
            Shots.App.ShotsModule.MakeNoteShot(doc.Path, text);
        }
        else
        {
            Shots.App.ShotsModule.NoteSaved(doc.Path, text);
        }
        UpdateNoteShot(doc);
    }

    private void UpdateNoteShot(NoteDocument? doc)
    {
        if (doc is null)
        {
            return;
        }
        // A pending shot counts as a shot already so the button shows it as on before the first
        // save.
        doc.IsNoteShot = doc.PendingNoteShot || Shots.App.ShotsModule.NoteShotFor(doc.Path) is not null;
        // Only the active tab's state is shown in the button; other tabs just keep their flag.
        if (doc != _active)
        {
            return;
        }
        NoteShotButton.Visibility = Shots.App.ShotsModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;
        NoteShotText.Text = UiText.T(doc.IsNoteShot ? "Note shot ✓" : "Note shot");
        NoteShotButton.ToolTip = UiText.T(doc.IsNoteShot
            ? "This note is a Note shot in Ralrorex Shot: every save updates it there and on your phone. Click to stop."
            : "Make this note a Note shot: it appears in Ralrorex Shot and on your phone, is reviewed easy / medium / hard, and follows every edit.");
        NoteShotButton.Tag = doc.IsNoteShot ? "on" : null;
    }

    private async void OnNoteShot(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
        {
            await ToggleNoteShotAsync(_active);
        }
    }

    private async Task ToggleNoteShotAsync(NoteDocument? doc)
    {
        if (doc is null)
        {
            return;
        }
        if (!Shots.App.ShotsModule.IsRunning)
        {
            RalrorexDialog.Show(this, "Turn on Ralrorex Shot under Ralrorex → General to make Note shots.", "Ralrorex Note",
                icon: MessageBoxImage.Information);
            return;
        }

        if (doc.IsNoteShot)
        {
            // A pending shot exists only in this window, so stopping it needs no question and
            // touches nothing in Ralrorex Shot.
            if (doc.PendingNoteShot)
            {
                // Never saved: there is no Note shot to stop.
                doc.PendingNoteShot = false;
                UpdateNoteShot(doc);
                return;
            }
            var remove = RalrorexDialog.Show(this,
                "Stop making this note a Note shot?\n\nYes: also delete the Note shot from Ralrorex Shot and your phone.\nNo: keep the Note shot as it is now; this note no longer changes it.",
                "Ralrorex Note", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (remove == MessageBoxResult.Cancel)
            {
                return;
            }
            Shots.App.ShotsModule.StopNoteShot(doc.Path!, remove == MessageBoxResult.Yes);
            UpdateNoteShot(doc);
            ShowMessage(remove == MessageBoxResult.Yes ? "The Note shot was deleted." : "This note is no longer a Note shot.");
            return;
        }

        var text = await _editor.GetTextAsync(doc.Id) ?? string.Empty;
        if (doc.Path is null)
        {
            // An untitled tab in the notes folder becomes a Note shot straight from its
            // first words; the note appears where it is written, never with a dialog.
            if (text.Trim().Length == 0 && KeptInFolder(doc))
            {
                doc.PendingNoteShot = true;
                UpdateNoteShot(doc);
                ShowMessage("This note becomes a Note shot as soon as you write.");
                return;
            }
            doc.PendingNoteShot = true;
            // Any other untitled note is saved first, which may ask for a place; if that save is
            // cancelled or fails, the pending flag is dropped again.
            if (!await SaveAsync(doc))
            {
                doc.PendingNoteShot = false;
            }
            UpdateNoteShot(doc);
            return;
        }
        Shots.App.ShotsModule.MakeNoteShot(doc.Path, text);
        UpdateNoteShot(doc);
        ShowMessage("This note is now a Note shot in Ralrorex Shot: every save updates it there and on your phone.");
    }

    /// <summary>True once the window is closing for real.</summary>
    internal bool IsClosing => _closingForReal;
}
