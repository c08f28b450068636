/*
 * Turns menu clicks, window shortcuts, tab-strip mouse actions, status-bar buttons and the
 * writing-tool menu into calls on the window's document list (_docs, _active) and the web editor
 * bridge (_editor). Most handlers only pick a document, either the active one or the one behind a
 * tab through DocOf, and pass it to the load, save, close and reload methods of the main window
 * code. Menus such as Recent, Language, Encoding and AI are rebuilt every time they open, so they
 * always show current settings and the active tab's state. Loops that close or save several tabs
 * copy the list first and stop at the first save question the user cancels.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralrorex.Note.Core;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Ralrorex.Write.App;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Ralrorex.Note.App.UI;

public partial class NoteWindow
{
    #region Commands

    /// <summary>
    /// Moves the active tab by delta positions and wraps round at both ends. Adding the count keeps
    /// the dividend non-negative for a step of -1. For example, with three tabs and the first one
    /// active, (0 - 1 + 3) % 3 = 2 selects the last tab. With no active tab or only one tab there
    /// is nothing to move to.
    /// </summary>
    private void Cycle(int delta)
    {
        if (_active is null || _docs.Count < 2)
        {
            return;
        }
        var index = (_docs.IndexOf(_active) + delta + _docs.Count) % _docs.Count;
        Activate(_docs[index]);
    }

    /// <summary>
    /// Reopens the most recently closed file tab, using the paths RemoveDocument pushes. Paths
    /// whose file no longer exists are popped and dropped on the way, so one call reopens at most
    /// one file. An empty stack does nothing.
    /// </summary>
    private void Reopen()
    {
        while (_closed.Count > 0)
        {
            var path = _closed.Pop();
            if (File.Exists(path))
            {
                OpenFile(path);
                return;
            }
        }
    }

    /// <summary>
    /// Saves each modified tab in turn and brings it to the front first, so a save dialog or
    /// encoding question appears over the right text. ToList fixes the set of tabs before any
    /// await. The first save that fails or is cancelled stops the loop, and later tabs stay
    /// unsaved.
    /// </summary>
    private async Task SaveAllAsync()
    {
        foreach (var doc in _docs.Where(d => d.IsModified).ToList())
        {
            Activate(doc);
            if (!await SaveAsync(doc))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Lets the user pick several files and sends each one to OpenFile, which only activates a file
    /// that is already open. The dialog starts in the active file's folder, or in Documents when
    /// the active note has no path or no tab is open.
    /// </summary>
    private void ShowOpenDialog()
    {
        var dialog = new OpenFileDialog
        {
            Title = UiText.T("Open"),
            Multiselect = true,
            Filter = "All files (*.*)|*.*|Text (*.txt;*.md;*.log)|*.txt;*.md;*.log",
            InitialDirectory = _active?.Path is { } p
                ? Path.GetDirectoryName(p)
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // ShowDialog returns a nullable bool, and only an explicit true means files were chosen.
        if (dialog.ShowDialog(this) == true)
        {
            foreach (var file in dialog.FileNames)
            {
                OpenFile(file);
            }
        }
    }

    #endregion

    #region Menus

    private void OnNew(object sender, RoutedEventArgs e) => NewDocument();

    private void OnOpen(object sender, RoutedEventArgs e) => ShowOpenDialog();

    private void OnReopen(object sender, RoutedEventArgs e) => Reopen();

    private async void OnReload(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
        {
            await ReloadAsync(_active);
        }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
        {
            await SaveAsync(_active);
        }
    }

    /// <summary>
    /// Save As always shows the file dialog, even for a note kept in the notes folder, because
    /// SaveAsync skips the folder save when saveAs is set.
    /// </summary>
    private async void OnSaveAs(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
        {
            await SaveAsync(_active, saveAs: true);
        }
    }

    private async void OnSaveAll(object sender, RoutedEventArgs e) => await SaveAllAsync();

    private async void OnCloseTab(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
        {
            await CloseDocumentAsync(_active);
        }
    }

    /// <summary>
    /// Closes tabs one by one over a copy of the list, since each close removes from _docs. Closing
    /// the last tab may close the window or open a fresh note, depending on CloseWithLastTab.
    /// </summary>
    private async void OnCloseAll(object sender, RoutedEventArgs e)
    {
        foreach (var doc in _docs.ToList())
        {
            await CloseDocumentAsync(doc);
            // A document still in the list means its close question was not answered with a
            // completed save or a No, so the remaining tabs are left open.
            if (_docs.Contains(doc))
            {
                return;   // The user chose Cancel.
            }
        }
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    private void OnOpenFolder(object sender, RoutedEventArgs e) => RevealInExplorer(_active);

    private void OnCopyPath(object sender, RoutedEventArgs e) => CopyPath(_active);

    /// <summary>
    /// Menu items that carry an editor command name in their Tag pass it unchanged to the web
    /// editor. A sender without a string Tag does nothing.
    /// </summary>
    private void OnCommand(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string command)
        {
            _editor.Command(command);
        }
    }

    /// <summary>
    /// Copies the three checkable view items into the settings. The settings handler set up in the
    /// constructor watches these property names and posts the new options to the editor.
    /// </summary>
    private void OnViewOption(object sender, RoutedEventArgs e)
    {
        var s = NoteModule.Settings;
        s.WordWrap = WrapItem.IsChecked;
        s.ShowWhitespace = WhitespaceItem.IsChecked;
        s.LineNumbers = NumbersItem.IsChecked;
    }

    /// <summary>
    /// Rebuilt every time the submenu opens, so it shows the current recent list. A file that no
    /// longer exists stays listed but disabled.
    /// </summary>
    private void OnRecentOpened(object sender, RoutedEventArgs e)
    {
        RecentMenu.Items.Clear();
        var recent = NoteModule.Settings.RecentFiles.ToList();
        if (recent.Count == 0)
        {
            RecentMenu.Items.Add(new MenuItem { Header = UiText.T("(none)"), IsEnabled = false });
            return;
        }
        foreach (var path in recent)
        {
            // Underscores are doubled because a single underscore in a WPF menu header marks the
            // access key and would not be shown.
            var item = new MenuItem { Header = path.Replace("_", "__"), IsEnabled = File.Exists(path) };
            // Each lambda captures its own path, since a foreach variable is new for every
            // iteration in C#.
            item.Click += (_, _) => OpenFile(path);
            RecentMenu.Items.Add(item);
        }
        RecentMenu.Items.Add(new Separator());
        var clear = new MenuItem { Header = UiText.T("Clear list") };
        // Clearing only changes the settings; the menu shows the empty state the next time it
        // opens.
        clear.Click += (_, _) => NoteModule.Settings.RecentFiles.Clear();
        RecentMenu.Items.Add(clear);
    }

    private void OnLanguageMenuOpened(object sender, RoutedEventArgs e) => FillLanguageMenu(LanguageMenu);

    /// <summary>
    /// Fills either the menu-bar submenu or the pop-up from the status-bar button with one
    /// checkable item per language, and ticks the active tab's language. The click handler reads
    /// _active when it is clicked, so it applies to whichever tab is in front then, and it does
    /// nothing when no tab is open.
    /// </summary>
    private void FillLanguageMenu(ItemsControl menu)
    {
        menu.Items.Clear();
        foreach (var language in Languages.All)
        {
            var item = new MenuItem { Header = language.Name, IsCheckable = true, IsChecked = _active?.Language == language };
            item.Click += (_, _) =>
            {
                if (_active is not null)
                {
                    SetLanguage(_active, language);
                }
            };
            menu.Items.Add(item);
        }
    }

    private void OnEncodingMenuOpened(object sender, RoutedEventArgs e) => FillEncodingMenu(EncodingMenu);

    /// <summary>
    /// Builds two groups, each headed by a disabled item: encodings, then line endings, with the
    /// active tab's current values ticked. Picking a different value only changes the document's
    /// stored format and sets FormatChanged. SaveAsync passes that encoding and line ending to
    /// TextFile.Save, so the file is written in the new format at the next save. Picking the value
    /// that is already set changes nothing.
    /// </summary>
    private void FillEncodingMenu(ItemsControl menu)
    {
        menu.Items.Clear();
        menu.Items.Add(new MenuItem { Header = UiText.T("Save with encoding"), IsEnabled = false });
        foreach (var encoding in TextEncoding.All)
        {
            var item = new MenuItem { Header = encoding.Name, IsCheckable = true, IsChecked = _active?.Encoding == encoding };
            item.Click += (_, _) =>
            {
                if (_active is not null && _active.Encoding != encoding)
                {
                    _active.Encoding = encoding;
                    _active.FormatChanged = true;
                    UpdateChrome();
                }
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = UiText.T("Line endings"), IsEnabled = false });
        // Enum.GetValues lists every LineEnding member, so the menu follows the enum.
        foreach (var ending in Enum.GetValues<LineEnding>())
        {
            var item = new MenuItem { Header = TextFile.Label(ending), IsCheckable = true, IsChecked = _active?.LineEnding == ending };
            item.Click += (_, _) =>
            {
                if (_active is not null && _active.LineEnding != ending)
                {
                    _active.LineEnding = ending;
                    _active.FormatChanged = true;
                    UpdateChrome();
                }
            };
            menu.Items.Add(item);
        }
        // Only a tab with a path can be read again from disk. ReloadAsync detects the encoding and
        // line ending anew, and asks first if the tab has unsaved edits.
        if (_active?.Path is not null)
        {
            menu.Items.Add(new Separator());
            var reload = new MenuItem { Header = UiText.T("Reload with detected encoding") };
            reload.Click += async (_, _) => await ReloadAsync(_active);
            menu.Items.Add(reload);
        }
    }

    private void OnLanguageButton(object sender, RoutedEventArgs e)
        => ShowMenuAt((Button)sender, FillLanguageMenu);

    private void OnEncodingButton(object sender, RoutedEventArgs e)
        => ShowMenuAt((Button)sender, FillEncodingMenu);

    /// <summary>
    /// A new ContextMenu is made for every click and opened above the button. It is filled by the
    /// same builder the menu bar uses.
    /// </summary>
    private static void ShowMenuAt(Button button, Action<ItemsControl> fill)
    {
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        fill(menu);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Window-level shortcuts that must not depend on the web editor holding focus.
    /// </summary>
    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keyboard.Modifiers must equal Control exactly, so Ctrl+Shift+N or Ctrl+Alt+O fall
        // through unhandled. Setting Handled stops the key from being routed further.
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && e.Key == System.Windows.Input.Key.N)
        {
            NewDocument();
            e.Handled = true;
        }
        else if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && e.Key == System.Windows.Input.Key.O)
        {
            ShowOpenDialog();
            e.Handled = true;
        }
        // F2 renames, except while typing in a text box.
        else if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None
            && e.Key == System.Windows.Input.Key.F2
            && e.OriginalSource is not System.Windows.Controls.TextBox)
        {
            Rename(_active);
            e.Handled = true;
        }
    }

    #endregion

    #region Tabs

    /// <summary>
    /// Finds the document behind a tab element or one of its context-menu items by trying Tag first
    /// and then DataContext. Any other sender gives null, and the tab handlers then ignore the
    /// event.
    /// </summary>
    private static NoteDocument? DocOf(object sender)
        => (sender as FrameworkElement)?.Tag as NoteDocument
           ?? (sender as FrameworkElement)?.DataContext as NoteDocument;

    private void OnTabClick(object sender, MouseButtonEventArgs e)
    {
        if (DocOf(sender) is { } doc)
        {
            Activate(doc);
            OnTabDoubleClick(sender, e);   // A double click also renames.
        }
    }

    /// <summary>
    /// Only releasing the middle button closes the tab; other buttons are ignored here.
    /// </summary>
    private async void OnTabMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && DocOf(sender) is { } doc)
        {
            await CloseDocumentAsync(doc);
        }
    }

    private async void OnTabClose(object sender, RoutedEventArgs e)
    {
        if (DocOf(sender) is { } doc)
        {
            await CloseDocumentAsync(doc);
        }
    }

    private async void OnTabMenuClose(object sender, RoutedEventArgs e)
    {
        if (DocOf(sender) is { } doc)
        {
            await CloseDocumentAsync(doc);
        }
    }

    /// <summary>
    /// Closes every tab except the one the menu was opened on. Like OnCloseAll, it stops at the
    /// first tab that is still open after its close question.
    /// </summary>
    private async void OnTabMenuCloseOthers(object sender, RoutedEventArgs e)
    {
        if (DocOf(sender) is not { } keep)
        {
            return;
        }
        foreach (var doc in _docs.Where(d => d != keep).ToList())
        {
            await CloseDocumentAsync(doc);
            if (_docs.Contains(doc))
            {
                return;
            }
        }
    }

    private void OnTabMenuCopyPath(object sender, RoutedEventArgs e) => CopyPath(DocOf(sender));

    private void OnTabMenuFolder(object sender, RoutedEventArgs e) => RevealInExplorer(DocOf(sender));

    /// <summary>
    /// The mouse wheel scrolls the tab strip sideways.
    /// </summary>
    private void OnTabsWheel(object sender, MouseWheelEventArgs e)
    {
        // One wheel notch upward normally gives Delta = 120, so subtracting it moves the strip 120
        // units to the left. Handled keeps an outer scroll viewer from scrolling as well.
        TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Untitled notes have no path, so nothing is copied for them.
    /// </summary>
    private static void CopyPath(NoteDocument? doc)
    {
        if (doc?.Path is { } path)
        {
            Ralrorex.Snap.App.Services.ClipboardHelper.TrySetText(path);
        }
    }

    private static void RevealInExplorer(NoteDocument? doc)
    {
        if (doc?.Path is { } path && File.Exists(path))
        {
            // The /select, switch makes Explorer open the containing folder with the file
            // highlighted. A missing file is skipped.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
    }

    /// <summary>
    /// Clearing Dirty first makes ReloadAsync skip its discard question, so the disk version
    /// replaces the edits at once.
    /// </summary>
    private async void OnBannerReload(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
        {
            _active.Dirty = false;     // Forget the changes: the user chose disk.
            await ReloadAsync(_active);
        }
    }

    private void OnBannerKeep(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
        {
            _active.ChangedOnDisk = false;
            _active.StampDisk();       // The file no longer counts as changed for this note.
            // With ChangedOnDisk false, UpdateChrome collapses the banner.
            UpdateChrome();
        }
    }

    /// <summary>
    /// UseShellExecute lets Windows open the address in the default browser.
    /// </summary>
    private void OnGetWebView2(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });

    #endregion

    #region AI

    /// <summary>
    /// Rebuilt on every opening, so it follows whether the Write module is running and which custom
    /// actions exist. While the module is off, the menu holds only a disabled hint.
    /// </summary>
    private void OnAiMenuOpened(object sender, RoutedEventArgs e)
    {
        AiMenu.Items.Clear();
        if (!WriteModule.IsRunning)
        {
            AiMenu.Items.Add(new MenuItem { Header = UiText.T("Turn on Write under Ralrorex → General to use the writing tools here."), IsEnabled = false });
            return;
        }

        var palette = new MenuItem { Header = UiText.T("Writing palette…"), InputGestureText = WriteModule.HotkeyText };
        // The task from OpenAsync is discarded, so the menu click does not wait for the palette.
        palette.Click += (_, _) => _ = WriteModule.OpenAsync(fromEditorHotkey: true);
        AiMenu.Items.Add(palette);
        AiMenu.Items.Add(new Separator());
        AiMenu.Items.Add(new MenuItem { Header = UiText.T("On the selection (or the whole text)"), IsEnabled = false });
        // The built-in actions are combined with the user's custom ones through With, and each
        // becomes a menu item that runs RunAiAsync.
        foreach (var action in WriteLibrary.Default.With(WriteModule.Settings.CustomActions))
        {
            var item = new MenuItem { Header = action.Name };
            item.Click += async (_, _) => await RunAiAsync(action);
            AiMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Sends the selection, or the whole text when nothing is selected, to the chosen writing
    /// action and puts the result back. A rewrite replaces the text in the editor, so the editor's
    /// undo reverts it. Any other kind of result opens in a new untitled tab. The document is
    /// captured at the start, so the new tab's title names the tab that was active when the action
    /// began.
    /// </summary>
    private async Task RunAiAsync(WriteAction action)
    {
        var doc = _active;
        if (doc is null)
        {
            return;
        }
        var selected = await _editor.GetSelectionAsync();
        var whole = selected.Length == 0;
        // An empty selection means the whole text is used. A null from GetTextAsync becomes an
        // empty string, which leads to the no-text message below.
        var text = whole ? await _editor.GetTextAsync(doc.Id) ?? string.Empty : selected;
        if (text.Trim().Length == 0)
        {
            ShowMessage("There is no text to work on.");
            return;
        }
        // Over-long text still runs; this message only warns about the limit.
        if (text.Length > WritePrompts.MaxChars)
        {
            ShowMessage($"Only the first {WritePrompts.MaxChars} characters are used. Select a part to work on all of it.");
        }

        ShowMessage(action.Name + ": writing…");
        // The AppStarting cursor shows that work is in progress. The finally block restores the
        // default cursor even if RunAsync throws.
        Cursor = System.Windows.Input.Cursors.AppStarting;
        WriteOutcome outcome;
        try
        {
            // CancellationToken.None means the run cannot be cancelled from this window.
            outcome = await WriteRunner.RunAsync(action, text, System.Threading.CancellationToken.None);
        }
        finally
        {
            Cursor = null;
        }

        if (!outcome.Ok)
        {
            ShowMessage(outcome.Error ?? "Writing failed.");
            RalrorexDialog.Show(this, outcome.Error ?? "Writing failed.", "Ralrorex Note", icon: MessageBoxImage.Warning);
            return;
        }
        // A rewrite of text longer than MaxChars is not put back into the editor. It takes the
        // new-tab branch instead, so the source text stays as it was.
        if (action.Kind == WriteKind.Rewrite && text.Length <= WritePrompts.MaxChars)
        {
            if (whole)
            {
                // Sending selectAll first makes replaceSelection cover the whole text when nothing
                // was selected.
                _editor.Command("selectAll");
            }
            _editor.Post(new { type = "replaceSelection", text = outcome.Result });
            // Dividing Milliseconds by 1000.0 and formatting with 0.0 gives one decimal. For
            // example, 2345 ms shows as 2.3 s.
            ShowMessage($"{action.Name} · {outcome.Model} · {outcome.Milliseconds / 1000.0:0.0} s · Ctrl+Z undoes it");
        }
        else
        {
            // A summary opens in its own tab, so the source is untouched.
            var document = new NoteDocument(Guid.NewGuid().ToString("N"), null, action.Name + " — " + doc.Title)
            {
                Dirty = true
            };
            // The result opens as a new tab with no path, marked Dirty. An empty savedText gives
            // the editor a saved baseline of nothing.
            AddDocument(document, outcome.Result, string.Empty);
            ShowMessage($"{action.Name} · {outcome.Model} · {outcome.Milliseconds / 1000.0:0.0} s");
        }
    }

    #endregion
}
