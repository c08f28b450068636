/*
 * Builds a settings screen in code as four cards (general, folder, shortcuts, phone) stacked in
 * one panel, and Refresh rebuilds all of them from scratch. Each control writes straight into the
 * shared ShotSettings taken from ShotHost.Current. Hotkey edits are also re-registered through
 * HotkeyService, and the phone card drives ServerSync for connect, sync and disconnect. A language
 * change, a successful connect or a disconnect leads to Refresh, so every label is read again
 * through Loc. One status TextBlock outlives rebuilds and is updated by ShowConnection, both while
 * the phone card is built and whenever ServerSync raises StateChanged.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Shell;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Localization;
using Ralrorex.Shots.Core.Settings;

namespace Ralrorex.Shots.App.UI.Pages;

/// <summary>General options, shortcuts, main folder, phone.</summary>
public sealed class SettingsPage : UserControl, IRefreshable
{
    private readonly StackPanel _root = new();
    /// <summary>
    /// Created once and kept across rebuilds, so ShowConnection can update it from the StateChanged
    /// handler without finding the current card.
    /// </summary>
    private readonly TextBlock _connState = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public SettingsPage()
    {
        Content = _root;
        // Queued on the Dispatcher rather than called directly, so the status update runs on the
        // UI thread whichever thread raises StateChanged.
        ServerSync.Current.StateChanged += () => Dispatcher.BeginInvoke(new Action(ShowConnection));
    }

    /// <summary>
    /// Reads ShotHost.Current on every access instead of caching the settings object.
    /// </summary>
    private static ShotSettings Settings => ShotHost.Current.Settings;

    public void Refresh()
    {
        // Everything is discarded and rebuilt, which is how new language strings and the connected
        // or unconnected button set appear; unsaved text in the server box is lost on each call.
        _root.Children.Clear();
        _root.Children.Add(new TextBlock { Text = Loc.T("settings.title"), Style = (Style)FindResource("PageTitle"), Margin = new Thickness(0, 0, 0, 18) });
        _root.Children.Add(General());
        _root.Children.Add(Folder());
        _root.Children.Add(Shortcuts());
        _root.Children.Add(Phone());
    }

    /// <summary>
    /// Children are added in argument order below the title, inside a Border styled as a card.
    /// </summary>
    private Border Card(string title, params UIElement[] children)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("SectionTitle") });
        foreach (var child in children)
            stack.Children.Add(child);
        return new Border { Style = (Style)FindResource("Card"), Child = stack };
    }

    private TextBlock Label(string key) =>
        new() { Text = Loc.T(key), Style = (Style)FindResource("FieldLabel"), Margin = new Thickness(0, 8, 0, 4) };

    private UIElement General()
    {
        var language = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        // IsSelected is set before the SelectionChanged handler is attached, so building the list
        // does not trigger a language change; if the stored language matches none of the three,
        // nothing is selected.
        foreach (var (code, name) in new[] { (UiLanguage.Ar, "العربية"), (UiLanguage.En, "English"), (UiLanguage.De, "Deutsch") })
            language.Items.Add(new ComboBoxItem { Content = name, Tag = code, IsSelected = Settings.Language == code });
        language.SelectionChanged += (_, _) =>
        {
            // Choosing the language already stored does nothing.
            if (language.SelectedItem is ComboBoxItem item && item.Tag is UiLanguage code && code != Settings.Language)
            {
                Settings.Language = code;
                // Queued rather than called inline, because Refresh clears the panel that holds
                // this ComboBox while its SelectionChanged event is still being raised.
                Dispatcher.BeginInvoke(new Action(Refresh));
            }
        };
        return Card(Loc.T("settings.general"),
            Label("settings.language"), language,
            Check("settings.toast", Settings.ShowToast, v => Settings.ShowToast = v, top: 14));
    }

    /// <summary>
    /// The Switch style comes from application resources, not from this page's resource lookup.
    /// </summary>
    private CheckBox Check(string key, bool value, Action<bool> set, double top = 6)
    {
        var box = new CheckBox
        {
            Content = Loc.T(key),
            IsChecked = value,
            Margin = new Thickness(0, top, 0, 0),
            Style = (Style)Application.Current.FindResource("Switch"),
        };
        // Click is used, so the initial IsChecked does not call set; an indeterminate state is
        // stored as false.
        box.Click += (_, _) => set(box.IsChecked == true);
        return box;
    }

    // ------------------------------------------------------ folder
    private UIElement Folder()
    {
        // Shows the resolved folder, not the raw ShotsFolder value, and can only change through
        // the choose button.
        var path = new TextBox { Text = Settings.ResolvedShotsFolder, IsReadOnly = true, FlowDirection = FlowDirection.LeftToRight };
        var choose = new Button { Content = Loc.T("settings.choose"), Style = (Style)FindResource("PlainButton"), Margin = new Thickness(8, 0, 0, 0) };
        var open = new Button { Content = Loc.T("settings.open"), Style = (Style)FindResource("PlainButton"), Margin = new Thickness(8, 0, 0, 0) };

        choose.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { InitialDirectory = Settings.ResolvedShotsFolder };
            // A cancelled dialog leaves the setting untouched.
            if (dialog.ShowDialog() == true)
            {
                // The raw folder name is stored, then the resolved value is read back, so the box
                // shows what the settings actually resolve it to.
                Settings.ShotsFolder = dialog.FolderName;
                path.Text = Settings.ResolvedShotsFolder;
            }
        };
        open.Click += (_, _) => ShotsModule.OpenFolder(Settings.ResolvedShotsFolder);

        var row = new DockPanel();
        // DockPanel docks children in insertion order: open takes the far right, choose sits left
        // of it, and path, added last, fills the remaining width.
        DockPanel.SetDock(open, Dock.Right);
        DockPanel.SetDock(choose, Dock.Right);
        row.Children.Add(open);
        row.Children.Add(choose);
        row.Children.Add(path);

        return Card(Loc.T("settings.folder"),
            row,
            new TextBlock { Text = Loc.T("settings.folderHint"), Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 6, 0, 0) });
    }

    // ----------------------------------------------------- shortcuts
    private UIElement Shortcuts()
    {
        var error = new TextBlock { Foreground = Ui.Brush("RfDanger"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var capture = new HotkeyBox { Text = Settings.CaptureHotkey, HorizontalAlignment = HorizontalAlignment.Left };
        var quick = new HotkeyBox { Text = Settings.QuickHotkey, HorizontalAlignment = HorizontalAlignment.Left };

        // Shared by both boxes, so committing either one saves and re-registers both hotkeys; each
        // key RegisterFromSettings reports as busy gets its own error line, and an empty result
        // clears the error text.
        void Commit()
        {
            Settings.CaptureHotkey = capture.Text;
            Settings.QuickHotkey = quick.Text;
            var busy = HotkeyService.Current.RegisterFromSettings(Settings);
            error.Text = string.Join("\n", busy.Select(k => Loc.F("settings.keyBusy", k)));
        }
        capture.Committed += Commit;
        quick.Committed += Commit;

        return Card(Loc.T("settings.hotkeys"),
            Label("settings.captureKey"), capture,
            Label("settings.quickKey"), quick,
            new TextBlock
            {
                Text = Loc.T("settings.keyHint"),
                Style = (Style)FindResource("Hint"),
                Margin = new Thickness(0, 8, 0, 0),
            },
            error);
    }

    // ------------------------------------------------------- phone
    private UIElement Phone()
    {
        var server = new TextBox { Text = Settings.ServerUrl, FlowDirection = FlowDirection.LeftToRight, ToolTip = "http://100.x.y.z:3090" };
        var password = new PasswordBox { FlowDirection = FlowDirection.LeftToRight };
        var connect = new Button { Content = Loc.T("settings.connect"), Style = (Style)FindResource("AccentButton"), Margin = new Thickness(8, 0, 0, 0) };
        // The button is disabled for the whole await, so a second connect cannot start. The
        // password is cleared on success and on failure. ConnectAsync returns null on success,
        // which triggers a full Refresh; any other value becomes an error in the status line, and
        // the server box keeps its text.
        connect.Click += async (_, _) =>
        {
            connect.IsEnabled = false;
            string? error = await ServerSync.Current.ConnectAsync(server.Text, password.Password);
            connect.IsEnabled = true;
            password.Clear();
            if (error is not null)
            {
                _connState.Foreground = Ui.Brush("RfDanger");
                _connState.Text = Loc.F("settings.wrong", error);
            }
            else
            {
                Refresh();
            }
        };
        var row = new DockPanel();
        DockPanel.SetDock(connect, Dock.Right);
        row.Children.Add(connect);
        row.Children.Add(password);

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var syncNow = new Button
        {
            Content = Loc.T("settings.syncNow"),
            Style = (Style)FindResource("PlainButton"),
            Margin = new Thickness(0, 0, 8, 0),
        };
        syncNow.Click += async (_, _) => await ServerSync.Current.SyncAsync();
        var openSite = new Button
        {
            Content = Loc.T("settings.openSite"),
            Style = (Style)FindResource("PlainButton"),
            Margin = new Thickness(0, 0, 8, 0),
        };
        // Opens the saved ServerUrl with a trailing slash through the shell, not the unsaved text
        // in the server box.
        openSite.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Settings.ServerUrl + "/") { UseShellExecute = true });
        var disconnect = new Button { Content = Loc.T("settings.disconnect"), Style = (Style)FindResource("PlainButton") };
        disconnect.Click += (_, _) => { ServerSync.Current.Disconnect(); Refresh(); };
        // Without a configured server the actions panel stays empty, so sync, open and disconnect
        // are only offered after a connect.
        if (ServerSync.Current.IsConfigured) actions.Children.Add(syncNow);
        if (ServerSync.Current.IsConfigured) { actions.Children.Add(openSite); actions.Children.Add(disconnect); }

        // The status is set before the reused TextBlock is detached from its previous card,
        // because a WPF element can have only one parent.
        ShowConnection();
        (_connState.Parent as Panel)?.Children.Remove(_connState);

        return Card(Loc.T("settings.phone"),
            new TextBlock { Text = Loc.T("settings.phoneHint"), Style = (Style)FindResource("Hint") },
            Label("settings.server"), server,
            Label("settings.password"), row,
            _connState,
            Check("settings.autoSync", Settings.AutoSync, v => Settings.AutoSync = v, top: 10),
            actions,
            new TextBlock { Text = Loc.T("about.phone"), Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 12, 0, 0) });
    }

    /// <summary>
    /// Colour and text follow the sync state. Not configured gives muted grey. Offline gives a
    /// warning colour with sync.Waiting, plus LastError in brackets when it is non-empty.
    /// LoginNeeded gives danger red. Working and every other state give success. For example, an
    /// idle state with ServerVersion "2.1" and a LastSync value shows three parts joined by " · ":
    /// connected, server version, and the short time of the last sync in Strings.Culture.
    /// </summary>
    private void ShowConnection()
    {
        var sync = ServerSync.Current;
        if (!sync.IsConfigured)
        {
            _connState.Foreground = Ui.Brush("RfTextMuted");
            _connState.Text = Loc.T("settings.notConnected");
            return;
        }
        _connState.Foreground = sync.State switch
        {
            SyncState.Offline => Ui.Brush("RfWarning"),
            SyncState.LoginNeeded => Ui.Brush("RfDanger"),
            _ => Ui.Brush("RfSuccess"),
        };
        _connState.Text = sync.State switch
        {
            SyncState.Offline => Loc.F("sync.offline", sync.Waiting) + (sync.LastError.Length > 0 ? " (" + sync.LastError + ")" : ""),
            SyncState.LoginNeeded => Loc.T("sync.login"),
            SyncState.Working => Loc.F("settings.connected", Settings.ServerUrl) + " · " + Loc.T("sync.working"),
            _ => Loc.F("settings.connected", Settings.ServerUrl)
                 + (sync.ServerVersion.Length > 0 ? " · " + Loc.F("settings.serverVersion", sync.ServerVersion) : "")
                 + (sync.LastSync is { } t ? " · " + Loc.F("sync.ok", t.ToString("t", Strings.Culture)) : ""),
        };
    }
}
