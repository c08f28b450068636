/*
 * Switches pages in the main window: the Nav ListBox holds items tagged with strings, and each tag
 * maps to a page that ShowPage caches and places in PageHost. A block made of a header row and one
 * row per library list is rebuilt just after the "notes" item whenever the library changes. That
 * rebuild waits 500 ms after the last change and is put off while the window is hidden. Code that
 * sets the selection itself detaches OnNavChanged first, so only user clicks open pages. Closing
 * saves, then hides the window unless CloseForReal set the quit flag.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shapes;
using Ralrorex.Shell;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.App.UI.Pages;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App.UI;

public partial class ShotWindow : Window
{
    /// <summary>
    /// Shared template for the header row: it holds only a ContentPresenter with a margin, so none
    /// of the usual ListBoxItem visuals are drawn.
    /// </summary>
    static readonly Style HeaderStyle = CreateHeaderStyle();
    /// <summary>
    /// Set only by CloseForReal; while it is false, OnClosing turns a close into a hide.
    /// </summary>
    bool _quitting;
    /// <summary>
    /// Tag of the last page opened through Nav, used to restore the selection when the header row
    /// is clicked.
    /// </summary>
    string? _lastTag;
    /// <summary>
    /// Created by the first RefreshSoon call and reused by later ones.
    /// </summary>
    System.Windows.Threading.DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Set when a library change lands while the window is hidden, so the lists are rebuilt once it
    /// is shown again.
    /// </summary>
    bool _listsStale;

    private static Style CreateHeaderStyle()
    {
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(MarginProperty, new Thickness(22, 12, 14, 2));
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = presenter }));
        return style;
    }

    public ShotWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + AppInfo.Version;
        Navigate("shots");
        ServerSync.Current.StateChanged += ShowSyncState;
        Loc.Instance.LanguageChanged += () =>
        {
            ShowSyncState();
            RefreshPage();
        };
        ShowSyncState();
        BuildLists();
        // Each library change restarts this 500 ms timer, so a burst of changes causes one rebuild
        // 500 ms after the last. The tick stops the timer so it fires once per burst.
        var listsTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(500),
            System.Windows.Threading.DispatcherPriority.Background,
            (s, _) =>
            {
                ((System.Windows.Threading.DispatcherTimer)s!).Stop();
                if (IsVisible) BuildLists();
                else _listsStale = true;
            },
            Dispatcher);
        // This DispatcherTimer constructor starts the timer at once, so it is stopped here until
        // the first library change.
        listsTimer.Stop();
        // The restart is posted through the dispatcher, so the timer is only touched on the
        // window's thread whatever thread raises Changed.
        ShotHost.Current.Library.Changed += () =>
            Dispatcher.BeginInvoke(() => { listsTimer.Stop(); listsTimer.Start(); });
        // Catches up on skipped changes: the lists are rebuilt and the current page refreshed
        // once, when the window becomes visible.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && _listsStale)
            {
                _listsStale = false;
                BuildLists();
                RefreshPage();
            }
        };
    }

    /// <summary>
    /// Removes every row tagged "lists" or "list:…" and inserts fresh ones. The previous selection
    /// is remembered by tag, because the recreated rows are new objects.
    /// </summary>
    void BuildLists()
    {
        var library = ShotHost.Current?.Library;
        if (library == null) return;
        var selected = (Nav.SelectedItem as ListBoxItem)?.Tag as string;
        foreach (var stale in Nav.Items.OfType<ListBoxItem>().Where(i => i.Tag is string s && (s.StartsWith("list:") || s == "lists")).ToList())
            Nav.Items.Remove(stale);

        // el bloque entero (cabecera + las listas) entra justo después de las notas
        int at = Nav.Items.OfType<ListBoxItem>().ToList().FindIndex(i => (string?)i.Tag == "notes") + 1;

        // With "notes" at index 2, at starts at 3. With no "notes" item, FindIndex gives -1 and
        // the block starts at index 0.
        var header = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var add = new Button
        {
            Content = new TextBlock { FontFamily = (FontFamily)FindResource("RfIconFont"), Text = "\uE710", FontSize = 11 },
            ToolTip = Loc.T("lists.new"),
            Style = (Style)FindResource("IconButton"),
            Padding = new Thickness(6, 3, 6, 3),
            Focusable = false,
        };
        // Nothing happens when ListUi.Ask returns null. Navigation to the new list is posted at
        // Background priority, and Navigate selects only an item that already carries that tag.
        add.Click += (_, _) =>
        {
            var made = ListUi.Ask(this);
            if (made == null) return;
            var list = library.CreateList(made.Value.Name, made.Value.Color);
            Dispatcher.BeginInvoke(() => Navigate("list:" + list.Id.ToString("N")), System.Windows.Threading.DispatcherPriority.Background);
        };
        DockPanel.SetDock(add, Dock.Right);
        header.Children.Add(add);
        header.Children.Add(new TextBlock
        {
            Text = Loc.T("lists.title").ToUpper(Ralrorex.Shots.Core.Localization.Strings.Culture),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("RfTextMuted"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // at++ places each later row right after the previous one, so the header comes first and
        // the lists follow in library order.
        Nav.Items.Insert(at++, new System.Windows.Controls.ListBoxItem { Tag = "lists", Content = header, Focusable = false, Style = HeaderStyle });

        // The count is docked right and the colour dot left, and the name fills the rest with an
        // ellipsis. The tag is "list:" plus the Guid in "N" format (32 hex digits), which ShowPage
        // parses back.
        foreach (var list in library.Lists)
        {
            var row = new DockPanel();
            var count = new TextBlock
            {
                Text = library.CountIn(list).ToString(CultureInfo.InvariantCulture),
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("RfTextMuted"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(count, Dock.Right);
            row.Children.Add(count);
            var dot = new Ellipse
            {
                Width = 10, Height = 10,
                Fill = ListUi.Brush(list.Color),
                Margin = new Thickness(6, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(new TextBlock { Text = list.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            Nav.Items.Insert(at++, new System.Windows.Controls.ListBoxItem { Tag = "list:" + list.Id.ToString("N"), Content = row });
        }

        // Selection is restored with the handler detached, so a rebuild does not reopen the page.
        // If the selected list is gone, no item matches and the selection becomes null.
        if (selected != null)
        {
            Nav.SelectionChanged -= OnNavChanged;
            Nav.SelectedItem = Nav.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == selected);
            Nav.SelectionChanged += OnNavChanged;
        }
    }

    /// <summary>
    /// Selects the first item with this tag and ignores unknown tags. Setting SelectedItem fires
    /// SelectionChanged, which shows the page.
    /// </summary>
    public void Navigate(string tag)
    {
        foreach (ListBoxItem item in Nav.Items)
            if (item.Tag as string == tag)
            {
                // re-clic en la pestaña en la que estás: SelectionChanged no salta y el contenido se queda
                if (Nav.SelectedItem == item) ShowPage(tag);
                Nav.SelectedItem = item;
                return;
            }
    }

    /// <summary>
    /// Nav is cleared silently so no navigation page replaces the shot. ShowFromTray(null) brings
    /// the window forward without navigating, and the page is built anew on each call, outside the
    /// cache.
    /// </summary>
    public void ShowShot(Shot shot, Guid? list = null)
    {
        ShowFromTray(null);
        Nav.SelectionChanged -= OnNavChanged;
        Nav.SelectedItem = null;
        Nav.SelectionChanged += OnNavChanged;
        SetPage(new ShotPage(shot, list), wide: true);
    }

    /// <summary>
    /// Refresh runs before the page is placed, because SetPage never refreshes.
    /// </summary>
    public void ReviewList(Guid list)
    {
        Nav.SelectionChanged -= OnNavChanged;
        Nav.SelectedItem = null;
        Nav.SelectionChanged += OnNavChanged;
        var page = new ReviewPage(list);
        page.Refresh();
        SetPage(page, wide: true);
    }

    /// <summary>
    /// Brings the window back from hidden or minimized; page, when given, is a Nav tag.
    /// </summary>
    public void ShowFromTray(string? page)
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (page != null) Navigate(page);
    }

    /// <summary>
    /// Calls less than 700 ms apart collapse into one RefreshPage, which is skipped if the window
    /// is hidden when the timer fires.
    /// </summary>
    public void RefreshSoon()
    {
        _refreshTimer ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(700),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) =>
            {
                _refreshTimer!.Stop();
                if (IsVisible) RefreshPage();
            },
            Dispatcher);
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    /// <summary>
    /// Pages that do not implement IRefreshable are left as they are.
    /// </summary>
    public void RefreshPage() => (PageHost.Content as IRefreshable)?.Refresh();

    void OnNavChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as ShowShot and ReviewList leave it, opens nothing.
        if (Nav.SelectedItem is not ListBoxItem { Tag: string tag }) return;
        if (tag == "lists")
        {
            // no es una página: vuelve a la que estabas
            Nav.SelectionChanged -= OnNavChanged;
            // If _lastTag is null or its row is gone, the selection becomes null.
            Nav.SelectedItem = Nav.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == _lastTag);
            Nav.SelectionChanged += OnNavChanged;
            return;
        }
        _lastTag = tag;
        ShowPage(tag);
    }

    /// <summary>
    /// Page cache keyed by Nav tag; each page is built on first use and then reused.
    /// </summary>
    readonly Dictionary<string, UserControl> _pages = new();

    void ShowPage(string tag)
    {
        if (!_pages.TryGetValue(tag, out var page))
        {
            // Unmatched tags get the capture page. For "list:" tags, the 32 characters after the
            // five-character prefix must parse as an "N" Guid, otherwise ParseExact throws.
            page = tag switch
            {
                "review" => new ReviewPage(),
                "settings" => new SettingsPage(),
                "notes" => new ShotsPage(ShotKind.Note),
                _ when tag.StartsWith("list:", StringComparison.Ordinal) => new ShotsPage(ShotKind.Capture, Guid.ParseExact(tag[5..], "N")),
                _ => new ShotsPage(ShotKind.Capture),
            };
            _pages[tag] = page;
        }
        (page as IRefreshable)?.Refresh();
        // Of the pages opened from Nav, only review pages get the wide layout.
        SetPage(page, wide: page is ReviewPage);
    }

    void SetPage(UserControl page, bool wide)
    {
        // Wide pages get a 2400 maximum width with 24/18 margins; the others get 1400 with 32/28.
        PageHost.MaxWidth = wide ? 2400 : 1400;
        PageHost.Margin = wide ? new Thickness(24, 18, 24, 18) : new Thickness(32, 28, 32, 28);
        PageHost.Content = page;
        PageScroll.ScrollToTop();
        page.Focus();
    }

    /// <summary>
    /// Turns the sync state into localized text and a brush resource key. When the state is Ok and
    /// some items were refused, the refused count is appended, the colour changes to warning, and
    /// the tooltip lists each refused item on its own line.
    /// </summary>
    void ShowSyncState()
    {
        var sync = Ralrorex.Shots.App.Services.ServerSync.Current;
        (string text, string color) = sync.State switch
        {
            SyncState.Working   => (Loc.T("sync.working"), "RfAccent"),
            SyncState.Ok        => (Loc.F("sync.ok", sync.LastSync?.ToString("t", Ralrorex.Shots.Core.Localization.Strings.Culture) ?? ""), "RfSuccess"),
            SyncState.Offline   => (Loc.F("sync.offline", sync.Waiting), "RfWarning"),
            SyncState.LoginNeeded => (Loc.T("sync.login"), "RfDanger"),
            _                   => (Loc.T("sync.off"), "RfTextMuted"),
        };
        if (sync.State == SyncState.Ok && sync.Refused.Count > 0)
        {
            text += " · " + Loc.F("sync.refused", sync.Refused.Count);
            color = "RfWarning";
        }
        SyncText.Text = text;
        SyncText.ToolTip = sync.Refused.Count > 0 ? string.Join("\n", sync.Refused) : null;
        SyncDot.Fill = (System.Windows.Media.Brush)FindResource(color);
        // Successful syncs reach a visible shots page through the 700 ms debounce, so repeated Ok
        // events cause a single reload.
        if (sync.State == SyncState.Ok && PageHost.Content is ShotsPage) RefreshSoon();
    }

    /// <summary>
    /// Saves on every close attempt, including those turned into a hide.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // que se pierda algo por cerrar es exactamente lo que un gestor no puede permitirse
        ShotHost.Current?.SaveNow();
        if (!_quitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Sets the flag first, so OnClosing lets this close go through.
    /// </summary>
    internal void CloseForReal() { _quitting = true; Close(); }

    private void OnLinkClick(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute opens the URI with the system's default handler; Handled stops WPF from
        // navigating itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
