/*
 * Hosts the note editor: a list of NoteDocument tabs on the WPF side, mirrored by a web editor in
 * WebView2 reached through EditorBridge. Posts go out as small objects tagged by a type, and
 * replies come back as JSON messages. Nothing reaches the editor until StartAsync has initialized
 * it and set _ready. Files and new-note requests made earlier are queued and handled then, after
 * the last session's tabs are restored. A backup timer then regularly writes the session and the
 * text of unsaved tabs to the notes folder, which RestoreTab reads on the next start. Closing
 * happens in two phases: OnClosing cancels, awaits PrepareToCloseAsync, and CloseForReal closes
 * again behind a flag that lets it through.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ralrorex.Note.App.Services;
using Ralrorex.Note.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Ralrorex.Note.App.UI;

public partial class NoteWindow
{
    /// <summary>
    /// Bound as the tab strip's ItemsSource, so adding or removing here adds or removes tabs, and
    /// list order is tab order.
    /// </summary>
    private readonly ObservableCollection<NoteDocument> _docs = new();
    private readonly DispatcherTimer _backupTimer = new();
    /// <summary>
    /// Paths of closed file tabs with the newest on top, used by Reopen.
    /// </summary>
    private readonly Stack<string> _closed = new();
    /// <summary>
    /// Paths asked for before _ready. StartAsync opens them in order and then clears the list.
    /// </summary>
    private readonly List<string> _pendingFiles = new();
    /// <summary>
    /// Replaced by the loaded session in RestoreSession. BackupAsync overwrites its tabs and active
    /// id before each save.
    /// </summary>
    private NoteSession _session = new();
    /// <summary>
    /// Kept as fields so OnClosed can unsubscribe the same delegate instances.
    /// </summary>
    private readonly PropertyChangedEventHandler _onSettings, _onTheme;

    public NoteWindow()
    {
        InitializeComponent();
        TabStrip.ItemsSource = _docs;

        _editor = new EditorBridge(Web);
        _editor.Message += OnEditorMessage;
        // Dropped files go through OpenFile like any other open.
        _editor.FilesDropped += files => files.ToList().ForEach(OpenFile);

        // The interval is read once here, so a later change of BackupSeconds does not reach this
        // timer.
        _backupTimer.Interval = TimeSpan.FromSeconds(NoteModule.Settings.BackupSeconds);
        _backupTimer.Tick += async (_, _) => await BackupAsync();

        // Only the listed setting names matter to the editor; other settings changes are ignored.
        // Turning word suggestions on after start-up also loads the word lists at that point.
        _onSettings = (_, e) =>
        {
            if (e.PropertyName is "WordWrap" or "FontSize" or "ShowWhitespace" or "LineNumbers" or "TabSize"
                or "FontFamily" or "SpellCheck" or "WordSuggestions")      // A toggle in the menu must reach the editor.
            {
                SendOptions();
            }
            if (e.PropertyName == "WordSuggestions" && NoteModule.Settings.WordSuggestions && _ready)
            {
                _ = LoadWordsAsync();
            }
        };
        NoteModule.Settings.PropertyChanged += _onSettings;
        // The editor colours itself from the app's own variables, so it follows the theme.
        _onTheme = (_, e) =>
        {
            if (e.PropertyName == nameof(RalrorexSettings.Theme))
            {
                // Queued on the window's dispatcher, so SendOptions runs on the UI thread and
                // reads ThemeManager.IsDark after the theme change has been handled.
                Dispatcher.BeginInvoke(SendOptions);
            }
        };
        RalrorexApp.Settings.PropertyChanged += _onTheme;

        Loaded += async (_, _) => await StartAsync();
        // On activation, focus goes back to the editor only when nothing, a button or the WebView
        // itself holds focus, so a focused text box or other control keeps it.
        Activated += (_, _) =>
        {
            if (_ready && (FocusManager.GetFocusedElement(this) is null
                or System.Windows.Controls.Primitives.ButtonBase
                or Microsoft.Web.WebView2.Wpf.WebView2))
            {
                _editor.FocusEditor();
            }
        };
    }

    /// <summary>
    /// A failure to start the editor shows the MissingRuntime panel and returns with _ready still
    /// false. The timers then never start, and OpenFile keeps queueing.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            await _editor.InitializeAsync(NoteModule.WebViewFolder);
            await _editor.Ready;
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException e)
        {
            Log.Warn("WebView2 runtime missing", e); MissingRuntime.Visibility = Visibility.Visible; return;
        }
        catch (Exception e)
        {
            Log.Error("Ralrorex Note editor failed to start", e); MissingRuntime.Visibility = Visibility.Visible; return;
        }

        // Set before SendOptions, RestoreSession and OpenFile, because each of them returns early
        // or queues while _ready is false.
        _ready = true;
        SendOptions();
        RestoreSession();
        foreach (var file in _pendingFiles)
        {
            OpenFile(file);
        }
        _pendingFiles.Clear();
        // A pending note shot is handled first. Otherwise a new note is made when no tab came back
        // from the session or one was asked for during loading.
        if (_newNoteShotWhenReady)
        {
            _newNoteShotWhenReady = false;
            NewNoteShot();
        }
        else if (_docs.Count == 0 || _newNoteWhenReady)
        {
            // Nothing came from the session, or a new note was asked for while the editor
            // was still loading.
            _newNoteWhenReady = false;
            NewNoteFromShortcut();
        }

        // The timers start only after the session has been restored, so the first backup sees the
        // restored tabs.
        _backupTimer.Start();
        StartNotes();
        _editor.Command("focus");
    }

    private bool _closingForReal;
    private bool _preparingToClose;

    /// <summary>
    /// The first await returns control to WPF, so e.Cancel is set before it and the real close
    /// happens later through CloseForReal. A second close request while preparing is cancelled and
    /// ignored. The user is asked about unsaved files only when session restore is off; otherwise
    /// their text goes into the final backup.
    /// </summary>
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_closingForReal)
        {
            base.OnClosing(e);
            return;
        }
        e.Cancel = true;
        if (_preparingToClose)
        {
            return;
        }
        _preparingToClose = true;
        bool close;
        try
        {
            close = await PrepareToCloseAsync(!NoteModule.Settings.RestoreSession);
        }
        catch (Exception ex)
        {
            // A faulted close cancels every close that comes after it; closing is saying yes.
            Log.Error("Preparing Ralrorex Note to close failed", ex);
            close = true;
        }
        finally
        {
            _preparingToClose = false;
        }
        if (close)
        {
            CloseForReal();
        }
    }

    /// <summary>
    /// Closes the window again after the unsaved-file question was answered. Dispatched so
    /// it runs once the closing that triggered this has unwound.
    /// </summary>
    private void CloseForReal()
    {
        _closingForReal = true;
        Dispatcher.BeginInvoke(() =>
        {
            // If the window is no longer loaded or visible, Close is skipped.
            if (IsLoaded || IsVisible)
            {
                Close();
            }
        });
    }

    /// <summary>
    /// This window's part of closing the program for real (Ralrorex's Exit item): the save and
    /// the backup are finished like any other close, then the window really goes.
    /// </summary>
    internal async Task CloseForExitAsync()
    {
        // Ends a close that is already under way for real. Unsaved files are not asked about
        // (false), and their text goes into the final backup. Setting the flag before Close lets
        // OnClosing pass straight through, and an InvalidOperationException from Close is ignored.
        if (_closingForReal)
        {
            return;
        }
        await PrepareToCloseAsync(false);
        _closingForReal = true;
        try
        {
            Close();
        }
        catch (InvalidOperationException)
        {
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The settings handlers are let go, so the settings keep no closed window alive; a closed
        // window no longer posts to its editor.
        NoteModule.Settings.PropertyChanged -= _onSettings;
        RalrorexApp.Settings.PropertyChanged -= _onTheme;
        // With _ready false, later SendOptions, BackupAsync, PrepareToCloseAsync and OpenFile
        // calls return early or queue.
        _ready = false;
        _backupTimer.Stop();
        _autoSaveTimer.Stop();
        foreach (var doc in _docs)
        {
            doc.Dispose();
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// Everything a window does while it closes: the notes that live in the notes folder are
    /// saved first (they are their own save, no question is asked about them), and the
    /// backup runs before they leave the window's list.
    /// </summary>
    private async Task<bool> PrepareToCloseAsync(bool askForUnsaved)
    {
        // Returns false only when a save question does not end in a completed save or a No;
        // otherwise it returns true. Before the editor is ready nothing was loaded, so closing
        // goes ahead at once. Dirty notes kept in the notes folder are saved without asking, and
        // every other modified tab is brought to the front and asked about in turn.
        if (!_ready)
        {
            return true;
        }
        foreach (var doc in _docs.Where(d => d.Dirty && KeptInFolder(d)).ToList())
        {
            await SaveIntoFolderAsync(doc);
        }
        if (askForUnsaved)
        {
            foreach (var doc in _docs.Where(d => d.IsModified && !KeptInFolder(d)).ToList())
            {
                Activate(doc);
                if (!await ConfirmCloseAsync(doc))
                {
                    return false;
                }
            }
        }
        // Before the tabs leave the list: what was saved a moment ago must be on disk.
        await BackupAsync(final: true);
        return true;
    }

    private void RestoreSession()
    {
        // The session is loaded even when restoring is off, so later backups write into it; its
        // tab list is just emptied.
        _session = NoteSession.Load(NoteModule.Folder);
        if (!NoteModule.Settings.RestoreSession)
        {
            _session.Tabs.Clear();
            return;
        }
        // Each tab is restored inside its own try, so one bad tab does not stop the rest.
        // AddDocument activates every tab it adds, so when the stored active id matches none of
        // them, the last restored tab stays in front.
        var restoring = _session.Tabs.ToList();
        var activeId = _session.ActiveId;
        foreach (var tab in restoring)
        {
            try
            {
                RestoreTab(tab);
            }
            catch (Exception e)
            {
                Log.Warn("Could not restore a tab", e);
            }
        }
        var active = _docs.FirstOrDefault(d => d.Id == activeId);
        if (active is not null)
        {
            Activate(active);
        }
    }

    private void RestoreTab(SessionTab tab)
    {
        // Three cases follow, chosen by path: an untitled tab, a file that is missing, and a file
        // that exists. Backup text is read only for a tab that was saved as Dirty.
        var backup = tab.Dirty ? NoteSession.ReadBackup(NoteModule.Folder, tab.BackupFile) : null;

        if (tab.Path is null)
        {
            if (backup is null)
            {
                return;   // An empty untitled note came back from last time; nothing to show.
            }
            var untitled = new NoteDocument(tab.Id, null, tab.Title)
            {
                Language = Languages.FromId(tab.Language),
                Dirty = true,
                NameChosen = tab.NameChosen,
                PendingNoteShot = tab.PendingNoteShot,
                IsNoteShot = tab.PendingNoteShot
            };
            AddDocument(untitled, backup, savedText: string.Empty);
            return;
        }

        if (!File.Exists(tab.Path))
        {
            if (backup is not null)
            {
                // The file is gone but the window was closed with unsaved changes: keep
                // the work and remember where it belonged.
                var gone = new NoteDocument(tab.Id, tab.Path, Path.GetFileName(tab.Path))
                {
                    Language = Languages.FromId(tab.Language),
                    Dirty = true
                };
                AddDocument(gone, backup, string.Empty);
            }
            return;
        }

        // With a backup, the editor gets the backup as its text and the disk text as its saved
        // baseline, and the encoding and line ending chosen last session are kept. Without one, it
        // gets the disk text and the detected format, and a null savedText sends hasSaved false.
        var loaded = TextFile.Load(tab.Path);
        var doc = new NoteDocument(tab.Id, tab.Path, Path.GetFileName(tab.Path))
        {
            Language = Languages.FromId(tab.Language),
            Encoding = backup is null ? loaded.Encoding : TextEncoding.FromId(tab.Encoding),
            LineEnding = backup is null ? loaded.LineEnding : tab.LineEnding,
            Dirty = backup is not null
        };
        AddDocument(doc, backup ?? loaded.Text, savedText: backup is null ? null : loaded.Text);
    }

    /// <summary>
    /// Writes one SessionTab for each file tab and for each untitled tab whose text was backed up.
    /// A tab with no path and no backup is left out. Unmodified tabs keep only their details,
    /// without text. When final is set, CleanBackups also runs after the session is saved.
    /// </summary>
    private async Task BackupAsync(bool final = false)
    {
        if (!_ready)
        {
            return;
        }
        var tabs = new List<SessionTab>();
        // A copy: tabs may open or close while the editor's text is awaited.
        foreach (var doc in _docs.ToList())
        {
            var tab = new SessionTab
            {
                Id = doc.Id,
                Path = doc.Path,
                Title = doc.UntitledName,
                NameChosen = doc.NameChosen,
                Language = doc.Language.Id,
                Encoding = doc.Encoding.Id,
                LineEnding = doc.LineEnding,
                Dirty = doc.IsModified,
                PendingNoteShot = doc.IsUntitled && doc.PendingNoteShot
            };
            if (doc.IsModified)
            {
                // What the editor holds may not have been synced yet; a missed tab must
                // not abort the rest of the backup.
                try
                {
                    var text = await _editor.GetTextAsync(doc.Id);
                    if (text is not null)
                    {
                        tab.BackupFile = NoteSession.WriteBackup(NoteModule.Folder, doc.Id, text);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("Backup of an unsaved tab failed", e);
                }
            }
            // A modified untitled tab whose text could not be read or written is dropped here,
            // since it has neither a path nor a backup file.
            if (doc.Path is not null || tab.BackupFile is not null)
            {
                tabs.Add(tab);
            }
        }
        _session.Tabs = tabs;
        // ActiveId may name a tab left out above; RestoreSession then simply finds no match.
        _session.ActiveId = _active?.Id;
        try
        {
            _session.Save(NoteModule.Folder);
            if (final)
            {
                _session.CleanBackups(NoteModule.Folder);
            }
        }
        catch (Exception e)
        {
            Log.Warn("Saving the Note session failed", e);
        }
    }

    // Files asked for before the editor has loaded wait until it is ready.
    internal void OpenFile(string path)
    {
        if (!_ready)
        {
            _pendingFiles.Add(path);
            return;
        }
        // GetFullPath makes a relative path absolute, so the case-insensitive match below finds a
        // file that is already open, and that file is only activated.
        path = Path.GetFullPath(path);

        var existing = _docs.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            Activate(existing);
            return;
        }

        LoadedText loaded;
        try
        {
            loaded = TextFile.Load(path);
        }
        catch (Exception e)
        {
            RalrorexDialog.Show(this, "Cannot open " + Path.GetFileName(path) + ":\n" + e.Message,
                "Ralrorex Note", icon: MessageBoxImage.Warning);
            return;
        }

        // Replace a single empty untitled tab instead of leaving it behind.
        if (_docs.Count == 1 && _docs[0] is { IsUntitled: true, IsModified: false } blank)
        {
            // A single tab that is untitled and unmodified is removed, so it does not sit next to
            // the opened file.
            RemoveDocument(blank);
        }

        // The language comes from the file name through ForFile; the encoding and line ending are
        // as detected on load.
        var doc = new NoteDocument(Guid.NewGuid().ToString("N"), path, Path.GetFileName(path))
        {
            Language = Languages.ForFile(path),
            Encoding = loaded.Encoding,
            LineEnding = loaded.LineEnding
        };
        AddDocument(doc, loaded.Text);
        NoteModule.Settings.AddRecent(path);
        ShowMessage($"Opened {Path.GetFileName(path)} · {loaded.Encoding.Name} · {TextFile.Label(loaded.LineEnding)}");
    }

    private void NewDocument()
    {
        // UntitledNames.Next is given the names of the current untitled tabs, and its result
        // becomes the number in the new title.
        var number = UntitledNames.Next(_docs.Where(d => d.IsUntitled).Select(d => d.UntitledName));
        var doc = new NoteDocument(Guid.NewGuid().ToString("N"), null, $"Untitled {number}");
        AddDocument(doc, string.Empty);
    }

    /// <summary>
    /// A new note asked for from outside the window; a fresh untitled note already in
    /// front is used instead of a second one.
    /// </summary>
    internal void NewNoteFromShortcut()
    {
        if (!_ready)
        {
            // The editor is still loading: the new note waits.
            _newNoteWhenReady = true;
            return;
        }
        // Already on a fresh note: a second one would only pile up next to it.
        if (_active is not { IsUntitled: true, IsModified: false })
        {
            NewDocument();
        }
        // Focus goes to the editor whether or not a new note was made.
        _editor.FocusEditor();
    }

    /// <summary>
    /// DiskChanged is moved onto the dispatcher with BeginInvoke, so OnDiskChanged runs on the UI
    /// thread. A null savedText sends hasSaved false, so the editor has no saved copy to compare
    /// with. Every document added becomes the active one.
    /// </summary>
    private void AddDocument(NoteDocument doc, string text, string? savedText = null)
    {
        doc.DiskChanged += d => Dispatcher.BeginInvoke(() => OnDiskChanged(d));
        _docs.Add(doc);
        _editor.Post(new
        {
            type = "open",
            id = doc.Id,
            text,
            language = doc.Language.Id,
            hasSaved = savedText is not null,
            savedText
        });
        Activate(doc);
    }

    /// <summary>
    /// Only one document has IsActive set at a time. The switch is posted before the chrome and
    /// note-shot state are updated.
    /// </summary>
    private void Activate(NoteDocument doc)
    {
        if (_active is not null)
        {
            _active.IsActive = false;
        }
        _active = doc;
        doc.IsActive = true;
        _editor.Post(new { type = "switch", id = doc.Id });
        UpdateChrome();
        UpdateNoteShot(doc);
    }

    private void RemoveDocument(NoteDocument doc)
    {
        // The index is taken before removal, so the neighbour that moves into that place becomes
        // active. For example, closing the last of three tabs (index 2) clamps to 1. The path is
        // pushed for Reopen; untitled tabs cannot be reopened.
        var index = _docs.IndexOf(doc);
        _editor.Post(new { type = "close", id = doc.Id });
        _docs.Remove(doc);
        doc.Dispose();
        if (doc.Path is not null)
        {
            _closed.Push(doc.Path);
        }

        if (_active == doc)
        {
            _active = null;
            if (_docs.Count > 0)
            {
                Activate(_docs[Math.Clamp(index, 0, _docs.Count - 1)]);
            }
        }
    }

    private async Task CloseDocumentAsync(NoteDocument doc)
    {
        // A note Ralrorex itself is keeping is never asked about: it is already saved.
        var saved = doc.Dirty && KeptInFolder(doc) && await SaveIntoFolderAsync(doc);
        // The question is asked only when the folder save did not happen or failed and the tab is
        // modified. Cancelling leaves the tab open.
        if (!saved && doc.IsModified)
        {
            Activate(doc);
            if (!await ConfirmCloseAsync(doc))
            {
                return;
            }
        }

        RemoveDocument(doc);
        // After the last tab closes, either the window closes (CloseWithLastTab) or a fresh
        // untitled note opens.
        if (_docs.Count == 0)
        {
            if (NoteModule.Settings.CloseWithLastTab)
            {
                Close();
            }
            else
            {
                NewDocument();
            }
        }
    }

    /// <summary>
    /// Yes returns the result of SaveAsync, which is false if its dialog is cancelled. No returns
    /// true and discards the changes. Cancel or closing the dialog returns false.
    /// </summary>
    private async Task<bool> ConfirmCloseAsync(NoteDocument doc)
    {
        var answer = RalrorexDialog.Show(this, "Save the changes to " + doc.Title + "?", "Ralrorex Note",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return answer switch
        {
            MessageBoxResult.Yes => await SaveAsync(doc),
            MessageBoxResult.No => true,
            _ => false
        };
    }

    /// <summary>
    /// Returns true only once the text is on disk. A dialog is shown for Save As and for a note
    /// without a path, and cancelling it returns false.
    /// </summary>
    private async Task<bool> SaveAsync(NoteDocument doc, bool saveAs = false)
    {
        // A note that lives in the notes folder saves itself under its own name. Save As
        // is the exception: it asks where this one goes.
        if (!saveAs && KeptInFolder(doc))
        {
            var kept = await SaveIntoFolderAsync(doc, userAsked: true);
            if (kept && doc.Path is not null)
            {
                ShowMessage("Saved in the notes folder: " + Path.GetFileName(doc.Path));
            }
            return kept;
        }

        var path = doc.Path;
        if (saveAs || path is null)
        {
            var dialog = new SaveFileDialog
            {
                Title = UiText.T("Save as"),
                FileName = doc.IsUntitled ? doc.UntitledName + ".txt" : doc.Title,
                InitialDirectory = path is null
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    : Path.GetDirectoryName(path),
                Filter = "All files (*.*)|*.*|Text (*.txt)|*.txt|Markdown (*.md)|*.md"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return false;
            }
            path = dialog.FileName;
        }

        // A null text from the editor means nothing is saved.
        var text = await _editor.GetTextAsync(doc.Id);
        if (text is null)
        {
            return false;
        }

        // When the chosen encoding cannot hold every character, answering Yes switches this
        // document to UTF-8 for this save and later ones, and No cancels the save.
        if (!TextFile.CanEncode(text, doc.Encoding))
        {
            var offer = RalrorexDialog.Show(this, "Some characters (for example Arabic) cannot be stored in " + doc.Encoding.Name
                + ".\n\nSave as UTF-8 instead? (Recommended.)",
                "Ralrorex Note", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (offer != MessageBoxResult.Yes)
            {
                return false;
            }
            doc.Encoding = TextEncoding.Utf8;
        }

        try
        {
            // See SaveIntoFolderAsync: the watcher may report this write late.
            doc.LastSavedUtc = DateTime.UtcNow;
            TextFile.Save(path, text, doc.Encoding, doc.LineEnding);
            // Stamped again after the write, so both the start and the end of the write are
            // covered.
            doc.LastSavedUtc = DateTime.UtcNow;
        }
        catch (Exception e)
        {
            RalrorexDialog.Show(this, "Could not save " + Path.GetFileName(path) + ":\n" + e.Message,
                "Ralrorex Note", icon: MessageBoxImage.Warning);
            return false;
        }

        // The comparison ignores case, so changing only the letter case is not a rename. Shots is
        // told of a move only when there was an old path, as with Save As of a file; the first
        // save of an untitled note is not a move.
        var renamed = !string.Equals(doc.Path, path, StringComparison.OrdinalIgnoreCase);
        if (renamed && doc.Path is not null)
        {
            Shots.App.ShotsModule.NoteMoved(doc.Path, path);
        }
        doc.Path = path;
        doc.StampDisk();
        doc.FormatChanged = false;
        doc.ChangedOnDisk = false;
        // Tells the editor that the current text is now the saved text.
        _editor.Post(new { type = "markSaved", id = doc.Id });
        AfterSave(doc, text);

        // Saving an untitled note under a recognised extension turns the language on.
        if (renamed && doc.Language == Languages.Plain && Languages.ForFile(path) != Languages.Plain)
        {
            SetLanguage(doc, Languages.ForFile(path));
        }
        NoteModule.Settings.AddRecent(path);
        ShowMessage($"Saved {Path.GetFileName(path)} · {doc.Encoding.Name} · {TextFile.Label(doc.LineEnding)}");
        UpdateChrome();
        return true;
    }

    private async Task ReloadAsync(NoteDocument doc)
    {
        // Untitled tabs and missing files are not reloaded. A Dirty tab is reloaded only after the
        // user answers Yes.
        if (doc.Path is null || !File.Exists(doc.Path))
        {
            return;
        }
        if (doc.Dirty && RalrorexDialog.Show(this, "Discard your changes to " + doc.Title + " and reload it from disk?",
            "Ralrorex Note", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var loaded = TextFile.Load(doc.Path);
            doc.Encoding = loaded.Encoding;
            doc.LineEnding = loaded.LineEnding;
            doc.FormatChanged = false;
            doc.StampDisk();
            doc.ChangedOnDisk = false;
            // setText replaces the editor's text. The format detected on load becomes the
            // document's format.
            _editor.Post(new { type = "setText", id = doc.Id, text = loaded.Text });
            ShowMessage("Reloaded " + doc.Title);
        }
        catch (Exception e)
        {
            // A load error only shows its message, and the chrome is updated either way.
            RalrorexDialog.Show(this, e.Message, "Ralrorex Note");
        }
        UpdateChrome();
        await Task.CompletedTask;
    }

    private void OnDiskChanged(NoteDocument doc)
    {
        // The event is queued through BeginInvoke, so the tab may already be closed; closed and
        // untitled tabs are ignored.
        if (!_docs.Contains(doc) || doc.Path is null)
        {
            return;
        }
        // A clean tab whose file still exists reloads without a question. A dirty tab, or one
        // whose file is gone, shows the banner instead.
        if (!doc.Dirty && File.Exists(doc.Path))
        {
            _ = ReloadAsync(doc);   // Reloads itself and says so.
            return;
        }
        doc.ChangedOnDisk = true;
        UpdateChrome();
    }

    private void SetLanguage(NoteDocument doc, NoteLanguage language)
    {
        doc.Language = language;
        _editor.Post(new { type = "lang", id = doc.Id, language = language.Id });
        UpdateChrome();
    }

    private void OnEditorMessage(JsonObject message)
    {
        // Handles the editor's messages by their type; unknown types are ignored.
        switch (message["type"]?.GetValue<string>())
        {
            case "dirty":
                var doc = _docs.FirstOrDefault(d => d.Id == message["id"]?.GetValue<string>());
                if (doc is not null)
                {
                    // A missing or false dirty value clears Dirty.
                    doc.Dirty = message["dirty"]?.GetValue<bool>() == true;
                    UpdateTitle();
                }
                break;

            case "status":
                var selected = message["selected"]?.GetValue<int>() ?? 0;
                var cursors = message["cursors"]?.GetValue<int>() ?? 1;
                PositionText.Text = $"Ln {message["line"]}, Col {message["col"]}"
                    + (selected > 0 ? $" · {selected} selected" : string.Empty)
                    + (cursors > 1 ? $" · {cursors} cursors" : string.Empty)
                    + $" · {message["lines"]} lines";
                DirectionText.Text = message["rtl"]?.GetValue<bool>() == true ? "RTL" : "LTR";
                break;

            case "fontSize":
                // A zoom in the editor writes the size back to the settings, which makes
                // _onSettings post the options again. A missing size keeps the current one.
                NoteModule.Settings.FontSize = message["size"]?.GetValue<int>() ?? NoteModule.Settings.FontSize;
                break;

            case "key":
                OnEditorKey(message["name"]?.GetValue<string>());
                break;

            case "spell" or "spellAdd" or "suggest" or "spellIgnore":
                // The null-forgiving operator holds because the case already matched a type
                // string.
                OnSpellingMessage(message["type"]!.GetValue<string>(), message);
                break;
        }
    }

    /// <summary>
    /// Shortcuts caught inside the web editor. Guarded cases do nothing when no tab is open, and
    /// unknown names are ignored.
    /// </summary>
    private async void OnEditorKey(string? name)
    {
        switch (name)
        {
            case "save" when _active is not null: await SaveAsync(_active); break;
            case "saveAs" when _active is not null: await SaveAsync(_active, saveAs: true); break;
            case "saveAll": await SaveAllAsync(); break;
            case "open": ShowOpenDialog(); break;
            case "new": NewDocument(); break;
            case "close" when _active is not null: await CloseDocumentAsync(_active); break;
            case "reopen": Reopen(); break;
            case "nextTab": Cycle(1); break;
            case "prevTab": Cycle(-1); break;
            case "rename": Rename(_active); break;
        }
    }

    /// <summary>
    /// Posts all options at once and does nothing before the editor is ready. It then sets the
    /// three view menu checks, so a change made elsewhere also shows in the menu.
    /// </summary>
    private void SendOptions()
    {
        if (!_ready)
        {
            return;
        }
        var s = NoteModule.Settings;
        _editor.Post(new
        {
            type = "options",
            options = new
            {
                wrap = s.WordWrap,
                whitespace = s.ShowWhitespace,
                numbers = s.LineNumbers,
                tab = s.TabSize,
                size = s.FontSize,
                font = s.FontFamily,
                dark = ThemeManager.IsDark,
                words = s.WordSuggestions,
                spell = SpellingOn
            }
        });
        WrapItem.IsChecked = s.WordWrap;
        WhitespaceItem.IsChecked = s.ShowWhitespace;
        NumbersItem.IsChecked = s.LineNumbers;
    }

    private void UpdateChrome()
    {
        UpdateTitle();
        if (_active is null)
        {
            return;
        }
        LanguageButton.Content = _active.Language.Name;
        EncodingButton.Content = _active.Encoding.Name;
        // Any LineEnding other than CrLf or Lf is shown as CR.
        EolButton.Content = _active.LineEnding switch
        {
            LineEnding.CrLf => "CRLF",
            LineEnding.Lf => "LF",
            _ => "CR"
        };
        DiskBanner.Visibility = _active.ChangedOnDisk ? Visibility.Visible : Visibility.Collapsed;
        // The text depends on whether the file still exists: changed by another program, or moved
        // or deleted.
        DiskBannerText.Text = _active.Path is not null && File.Exists(_active.Path)
            ? _active.Title + " was changed by another program."
            : _active.Title + " was moved or deleted on disk. Save it to keep it.";
    }

    /// <summary>
    /// A modified note gets a dot in front, for example "● notes.txt — Ralrorex Note".
    /// </summary>
    private void UpdateTitle()
        => Title = _active is null ? "Ralrorex Note" : (_active.IsModified ? "● " : string.Empty) + _active.Title + " — Ralrorex Note";

    private void ShowMessage(string text) => MessageText.Text = text;
}
