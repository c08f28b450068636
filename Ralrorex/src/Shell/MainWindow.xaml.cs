// Ralrorex — the window shell: a navigation list on the left, one page on
// the right. Each module owns one or more pages; every page is created
// the first time it is opened and kept from then on, so switching is
// instant and anything a page is in the middle of stays where it was.

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralrorex.Flow.App;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Shell;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every page the app can have, built once in the constructor. Availability is not fixed here:
    /// each entry's Available check is run again on every BuildNav, Navigate, OnNavChanged and
    /// ShowPage. A module that is switched on or off therefore appears or disappears the next time
    /// one of those runs.
    /// </summary>
    private readonly List<NavPage> _pages;
    /// <summary>
    /// Maps a page key to the view created for it. An entry is added the first time ShowPage opens
    /// that key and is not removed anywhere in this class. The view, and whatever state it holds,
    /// lives as long as the window.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Controls.UserControl> _cache = new();
    /// <summary>
    /// Maps an app name, as AppOf returns it, to the key of the page last shown in that app.
    /// ShowPage writes it every time, and OnNavChanged reads it when an app row is clicked.
    /// </summary>
    private readonly Dictionary<string, string> _lastPage = new();
    /// <summary>
    /// True while this class itself clears the sidebar, adds preselected items or sets
    /// Nav.SelectedItem. Each of those raises SelectionChanged. Without this guard, OnNavChanged
    /// would treat the event as a click and navigate again in the middle of a rebuild.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// The page last passed to ShowPage. It is null only before the constructor's first Navigate.
    /// BuildNav uses it to preselect a row, and the tab buttons use it to skip reopening the page
    /// already shown.
    /// </summary>
    private NavPage? _current;

    public MainWindow()
    {
        // The named elements used below (VersionText, Nav, SearchBox, PageHost and the rest) exist
        // only after InitializeComponent.
        InitializeComponent();
        VersionText.Text = "v" + AppInfo.Version;
        // _pages must be filled before BuildNav and Navigate, because both read it.
        _pages = CreatePages();
        // Builds the grouped per-app sidebar first, so that the ShowPage reached through
        // Navigate("home") finds the Home row to select. _current is still null here, so no row is
        // preselected.
        BuildNav(string.Empty);
        // "home" uses the always check, so this call always finds its page. It sets _current,
        // fills the header and selects the Home row.
        Navigate("home");
        // Navigation.Requested is handled by the same Navigate method, so requests from elsewhere
        // get the same rules: exact key, available pages only, and the search is cleared.
        Navigation.Requested += Navigate;
        // BeginInvoke queues UpdateMemory on this window's dispatcher, so the label is updated on
        // the UI thread whichever thread raises Changed.
        Ai.ModelRegistry.Changed += () => Dispatcher.BeginInvoke(UpdateMemory);
        UpdateMemory();
        // The Paused subscription is made only when Flow is running at this moment. The banner's
        // starting state is read by the UpdatePaused call below in either case.
        if (FlowModule.IsRunning)
        {
            FlowModule.Host.Settings.General.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Paused") UpdatePaused();
            };
        }
        UpdatePaused();
        // The update check waits for Loaded, so the banner elements it fills are part of a
        // displayed window. The window appears before the check finishes.
        Loaded += async (_, _) => await ShowUpdateAsync();
    }

    /// <summary>True when the window is really going away (Quit); otherwise
    /// the close button only hides it.</summary>
    public bool AllowClose { get; set; }

    /// <summary>
    /// WPF calls OnSourceInitialized once the window's native handle exists, so WindowFrame.Apply
    /// gets a window with a handle.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowFrame.Apply(this);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // When AllowClose is false, the close button hides the window instead of closing it. The
        // app keeps running and can show the same window, with its cached pages, again.
        if (!AllowClose)
        {
            // Cancel keeps the window object alive. base.OnClosing still runs below, but the close
            // does not go through.
            e.Cancel = true;
            // Hide comes before the saves, so the window disappears at once while the module saves
            // below run one after another on the UI thread.
            Hide();
            Flow.App.FlowModule.SaveNow();
            Snap.App.SnapModule.SaveNow();
            Write.App.WriteModule.SaveNow();
            Note.App.NoteModule.Save();
            Letters.App.LettersModule.SaveNow();
            Calls.App.CallsModule.SaveNow();
            Media.App.MediaModule.SaveNow();
            Image.App.ImageModule.SaveNow();
            Chat.App.ChatModule.SaveNow();
            Notebook.App.NotebookModule.SaveNow();
            Pdf.App.PdfModule.SaveNow();
            // Memory is trimmed three seconds after hiding, by which time the synchronous saves
            // above have returned.
            MemoryTrim.Soon(TimeSpan.FromSeconds(3));
        }
        base.OnClosing(e);
    }

    /// <summary>Every page the app can have, in navigation order. A page
    /// only shows when Available returns true, that is while its module
    /// is running.</summary>
    private static List<NavPage> CreatePages()
    {
        // The checks are functions, not booleans, so each reads the module's IsRunning at the
        // moment a list is built rather than once when the page list is created.
        static bool always() => true;
        static bool Flow_available() => Flow.App.FlowModule.IsRunning;
        static bool Snap_available() => Snap.App.SnapModule.IsRunning;
        static bool Write_available() => Write.App.WriteModule.IsRunning;
        static bool Note_available() => Note.App.NoteModule.IsRunning;
        static bool Letters_available() => Letters.App.LettersModule.IsRunning;
        static bool Calls_available() => Calls.App.CallsModule.IsRunning;
        static bool Media_available() => Media.App.MediaModule.IsRunning;
        static bool Image_available() => Image.App.ImageModule.IsRunning;
        static bool Chat_available() => Chat.App.ChatModule.IsRunning;
        static bool Monitor_available() => Monitor.App.MonitorModule.IsRunning;
        static bool Pdf_available() => Pdf.App.PdfModule.IsRunning;
        static bool X_available() => X.App.XModule.IsRunning;
        static bool Music_available() => Music.App.MusicModule.IsRunning;
        static bool Notebook_available() => Notebook.App.NotebookModule.IsRunning;
        static bool Shots_available() => Shots.App.ShotsModule.IsRunning;

        // Each entry gives its key, group, title, icon, search words, view factory and
        // availability check. An empty group makes a page its own app. The order matters in three
        // ways: within an app, the first available page is the default in OnNavChanged; tabs
        // appear in this order; and apps inside a section appear in the order their first page
        // appears here. For example, "monitor.settings" sits after Ralrorex X but still becomes
        // Monitor's third tab, after Monitor and Recordings, because grouping goes by Group and
        // not by position.
        return
        [
            // General
            new("home", "", "Home", "\uE80F",
                "overview start status dashboard", () => new Shell.Pages.DashboardPage(), always),
            new("history", "", "History", "\uE81C",
                "dictations snaps results search copy delete", () => new Shell.Pages.ActivityPage(), always),

            // Speak and write
            new("flow.home", "Talk Flow", "Overview", "\uE720",
                "dictation setup try test microphone voice", () => new Flow.App.UI.Pages.HomePage(), Flow_available),
            new("flow.shortcuts", "Talk Flow", "Dictation shortcuts", "\uE765",
                "hotkey key push to talk hold profile language translate output arabic english german",
                () => new Flow.App.UI.Pages.ShortcutsPage(), Flow_available),
            new("flow.speech", "Talk Flow", "Speech model", "\uE7AE",
                "whisper speech recognition model gpu dialect syrian download",
                () => new Flow.App.UI.Pages.SpeechPage(), Flow_available),
            new("flow.ai", "Talk Flow", "AI model", "\uE945",
                "gemma qwen llm ai model cleanup translation fillers server prompts download gpu",
                () => new Flow.App.UI.Pages.AiPage(), Flow_available),
            new("flow.dictionary", "Talk Flow", "Dictionary", "\uE82D",
                "words names terms replace correction spelling",
                () => new Flow.App.UI.Pages.DictionaryPage(), Flow_available),
            new("flow.settings", "Talk Flow", "Dictation settings", "\uE713",
                "microphone insert paste type clipboard hold recording memory unload history limit",
                () => new Flow.App.UI.Pages.SettingsPage(), Flow_available),

            new("snap.home", "Snap", "Overview", "\uE722",
                "screenshot snap now ocr languages setup", () => new Snap.App.UI.Pages.HomePage(), Snap_available),
            new("snap.settings", "Snap", "Capture & output", "\uE7C5",
                "print screen prtscn hotkey save folder png copy describe description language text engine ocr result card auto copy history images",
                () => new Snap.App.UI.Pages.SettingsPage(), Snap_available),
            new("snap.models", "Snap", "Vision models", "\uE945",
                "vision qwen3-vl gemma download gpu projector mmproj ai model",
                () => new Snap.App.UI.Pages.ModelsPage(), Snap_available),
            new("snap.prompts", "Snap", "Prompts", "\uE790",
                "image prompt style midjourney stable diffusion flux import export describe",
                () => new Snap.App.UI.Pages.PromptsPage(), Snap_available),
            new("snap.voices", "Snap", "Voices", "\uE767",
                "read aloud voice speech rate tts arabic english german",
                () => new Snap.App.UI.Pages.VoicesPage(), Snap_available),
            new("write.settings", "Write", "Writing tools", "\uE70F",
                "write rewrite fix grammar spelling translate summarize explain reply compose shortcut model palette selected text",
                () => new Write.App.UI.Pages.WriteSettingsPage(), Write_available),
            new("write.actions", "Write", "Actions", "\uE734",
                "custom actions instructions own prompts built-in",
                () => new Write.App.UI.Pages.WriteActionsPage(), Write_available),

            new("letters.inbox", "Letters", "Inbox", "\uE715",
                "letters german letter brief jobcenter amt behörde explain arabic reply deadline frist pdf scan photo",
                () => new Letters.App.UI.Pages.LettersInboxPage(), Letters_available),
            new("letters.profile", "Letters", "Your details", "\uE77B",
                "name address sender profile reminders ocr",
                () => new Letters.App.UI.Pages.LettersProfilePage(), Letters_available),

            new("calls.home", "Calls", "Interpreter", "\uE717",
                "calls call phone video interpreter translate live whatsapp teams zoom skype jobcenter german arabic summary speed test transcript",
                () => new Calls.App.UI.Pages.CallsPage(), Calls_available),

            new("media.transcribe", "Media", "Transcribe", "\uE8D6",
                "transcribe transcript subtitles srt premiere davinci video audio mp3 mp4 file summary text whisper translate",
                () => new Media.App.UI.Pages.TranscribePage(), Media_available),
            new("media.clips", "Media", "Shorts and Reels", "\uE786",
                "shorts reels tiktok clips opus clip vertical video highlights best moments podcast captions animated subtitles cut",
                () => new Media.App.UI.Pages.ClipsPage(), Media_available),
            new("media.record", "Media", "Screen recording", "\uE714",
                "record screen recording video mp4 capture screenrec obs area whole screen sound microphone subtitles",
                () => new Media.App.UI.Pages.RecordPage(), Media_available),
            new("pdf.tools", "PDF", "PDF tools", "\uEA90",
                "pdf merge combine join split pages extract delete rotate pictures images jpg to pdf ocr searchable scan compress smaller size sign signature unterschrift pdf24",
                () => new Pdf.App.UI.Pages.PdfToolsPage(), Pdf_available),

            new("image.create", "Image AI", "Create pictures", "\uE768",
                "image picture create generate midjourney stable diffusion flux z-image art photo poster logo prompt ai draw",
                () => new Image.App.UI.Pages.CreatePage(), Image_available),
            new("image.edit", "Image AI", "Edit and erase", "\uE70F",
                "image picture edit erase remove object person text eraser lama inpaint nano banana change instruction flux kontext retouch",
                () => new Image.App.UI.Pages.EditPage(), Image_available),
            new("image.tools", "Image AI", "Upscale and cut out", "\uE91B",
                "image picture photo upscale upscayl enlarge bigger resolution sharpen esrgan background remove cut out transparent png",
                () => new Image.App.UI.Pages.ImageToolsPage(), Image_available),

            new("music.home", "Music", "Make songs", "\uE8D6",
                "music song songs suno ace-step lyrics instrumental beat melody arabic singing compose generate audio mp3",
                () => new Music.App.UI.Pages.MusicPage(), Music_available),

            new("notebook.home", "Notebook", "Notebook", "\uE82D",
                "notebook notebooklm sources research study pdf documents citations questions briefing study guide faq timeline mind map audio overview podcast summary learn",
                () => new Notebook.App.UI.Pages.NotebookPage(), Notebook_available),

            new("shots.home", "Ralrorex Shot", "Study shots", "\uE722",
                "shot shots screenshot study learn review notes easy medium hard flashcards phone iphone server sync subject chapter capture area",
                () => new Shots.App.UI.Pages.ShotsHomePage(), Shots_available),

            new("chat.home", "Chat", "Ralrorex Chat", "\uE8BD",
                "chat ask question ai assistant ollama gemini chatgpt conversation files pdf screenshot model talk",
                () => new Chat.App.UI.Pages.ChatPage(), Chat_available),

            new("note.settings", "Note", "Editor", "\uE8A5",
                "note notepad editor text code tabs font wrap session backup unsaved explorer recent files arabic",
                () => new Note.App.UI.Pages.NoteSettingsPage(), Note_available),

            new("monitor.home", "Monitor", "Monitor", "\uE9D9",
                "monitor cpu ram gpu vram memory usage process fps frames overlay afterburner game performance network disk temperature",
                () => new Monitor.App.UI.Pages.MonitorPage(), Monitor_available),
            new("monitor.sessions", "Monitor", "Recordings", "",
                "recordings sessions statistics export csv json peak average",
                () => new Monitor.App.UI.Pages.MonitorSessionsPage(), Monitor_available),

            new("x.home", "Ralrorex X", "Ralrorex X", "\uE774",
                "ralrorex x browser extension chrome edge brave web page find filter offers search summarize summary ask translate website shop",
                () => new X.App.UI.XPage(), X_available),

            // System
            new("monitor.settings", "Monitor", "Monitor settings", "",
                "overlay hotkey game mode fps alerts interval opacity size",
                () => new Monitor.App.UI.Pages.MonitorSettingsPage(), Monitor_available),
            new("ralrorex.general", "Ralrorex", "General", "\uE771",
                "theme dark light appearance start windows startup modules enable disable turn off",
                () => new Shell.Pages.GeneralPage(), always),
            new("ralrorex.shortcuts", "Ralrorex", "All shortcuts", "\uE92E",
                "keys hotkeys conflicts keyboard overview", () => new Shell.Pages.ShortcutsOverviewPage(), always),
            new("ralrorex.models", "Ralrorex", "Model library", "\uE8F1",
                "models add own model gguf whisper bin hugging face download link custom new llm vision speech library",
                () => new Shell.Pages.ModelLibraryPage(), always),
            new("ralrorex.online", "Ralrorex", "Online models", "\uE753",
                "online cloud api key openai gpt gemini google anthropic claude openrouter groq deepseek mistral grok xai provider internet",
                () => new Shell.Pages.OnlinePage(), always),
            new("ralrorex.memory", "Ralrorex", "Memory & models", "\uE950",
                "ram vram gpu models loaded free memory unload shared", () => new Shell.Pages.MemoryPage(), always),
            new("ralrorex.data", "Ralrorex", "Data & privacy", "\uE8B7",
                "folder data logs privacy delete clear history import backup", () => new Shell.Pages.DataPage(), always),
            new("ralrorex.about", "Ralrorex", "About", "\uE946",
                "licence license version credits open source notices", () => new Shell.Pages.AboutPage(), always)
        ];
    }

    /// <summary>The app a page belongs to — those are the buttons in the
    /// sidebar. Everything that is not part of a module (General, Models,
    /// Memory, History …) stands for itself.</summary>
    private static string AppOf(NavPage page) => page.Group.Length == 0 ? page.Key : page.Group;

    /// <summary>Icon, colour and section behind each app's sidebar button
    /// and page header.</summary>
    private static MainWindow.ModuleLook LookOf(string app) => app switch
    {
        "home" => new("", "\uE80F", "#7B93FF", "Home"),
        "history" => new("", "\uE81C", "#8C9AB8", "History"),
        _ => Looks.TryGetValue(app, out var look) ? look : new("More", "\uE74C", "#8C9AB8")
    };

    /// <summary>
    /// Keys must equal a page's Group exactly, since the dictionary uses the default case-sensitive
    /// comparer. A group without a key falls into the "More" section with a generic look. When Name
    /// is null, the group itself is shown. So "Talk Flow" shows as "Talk Flow", "Note" shows as
    /// "Ralrorex Note", and "Ralrorex" shows as "Settings" in both the sidebar and the page header.
    /// </summary>
    private static readonly Dictionary<string, MainWindow.ModuleLook> Looks = new()
    {
        ["Talk Flow"] = new("Speak & write", "\uE720", "#7B93FF"),
        ["Write"] = new("Speak & write", "\uE70F", "#B48CFF"),
        ["Note"] = new("Speak & write", "\uE8A5", "#5EB8FF", "Ralrorex Note"),
        ["Letters"] = new("Speak & write", "\uE715", "#F5C76B"),
        ["Calls"] = new("Speak & write", "\uE717", "#5FD3A4"),
        ["Snap"] = new("Capture & create", "\uE722", "#4FD1C5"),
        ["Ralrorex Shot"] = new("Capture & create", "\uE91B", "#7B93FF"),
        ["Media"] = new("Capture & create", "\uE714", "#FF8A7A"),
        ["Image AI"] = new("Capture & create", "\uEB9F", "#F48CC8"),
        ["Music"] = new("Capture & create", "\uE8D6", "#B48CFF"),
        ["Notebook"] = new("Learn & ask", "\uE82D", "#5FD3A4"),
        ["Chat"] = new("Learn & ask", "\uE8BD", "#7B93FF"),
        ["Ralrorex X"] = new("Learn & ask", "\uE774", "#5EB8FF"),
        ["PDF"] = new("Learn & ask", "\uEA90", "#FF8A7A"),
        ["Monitor"] = new("System", "\uE9D9", "#4FD1C5"),
        ["Ralrorex"] = new("System", "\uE713", "#8C9AB8", "Settings")
    };

    /// <summary>The sidebar's sections in the order it shows them.</summary>
    private static readonly string[] SectionOrder =
        ["", "Speak & write", "Capture & create", "Learn & ask", "System", "More"];

    /// <summary>One sidebar entry's look: its section, its icon, its colour
    /// and its name.</summary>
    private sealed record ModuleLook(string Section, string Icon, string Color, string? Name = null);

    /// <summary>A soft round tile with the app's own icon.</summary>
    private Border Tile(ModuleLook look, double size = 28) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size * 0.28),
        Background = Brush(look.Color, 42),
        Child = new TextBlock
        {
            FontFamily = (System.Windows.Media.FontFamily)FindResource("RfIconFont"),
            Text = look.Icon,
            FontSize = size * 0.47,
            Foreground = Brush(look.Color, 255),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>
    /// Parses a "#RRGGBB" string and replaces its alpha with the one given. For example, the 42
    /// used for tile backgrounds gives about 16% opacity of the same colour. ColorConverter throws
    /// on a string it cannot parse, and every caller here passes a literal from Looks or LookOf.
    /// </summary>
    private static SolidColorBrush Brush(string hex, byte alpha = 255)
    {
        var c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }

    /// <summary>Little caps heading above a group of sidebar entries.</summary>
    private ListBoxItem Header(string text) => new()
    {
        Style = (Style)FindResource("NavHeader"),
        Content = new TextBlock
        {
            Text = UiText.T(text).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("RfTextMuted")
        }
    };

    /// <summary>Rebuilds the sidebar: only what the search box matches and
    /// only in the order the sections belong in. Pages whose module is off
    /// disappear too.
    ///
    /// For a module with more than one page one button is shown, named
    /// after the app, with the number of its pages on the right; its
    /// pages sit in the tab strip above the work area, so one click
    /// switches between Overview, Settings and the rest.</summary>
    private void BuildNav(string query)
    {
        // Set before Clear, because clearing the list drops the selection, and the items added
        // with IsSelected set raise SelectionChanged too.
        _rebuilding = true;
        Nav.Items.Clear();
        // Availability is read once per rebuild, so both branches below work from the same set of
        // pages.
        var available = _pages.Where(p => p.Available()).ToList();

        // With a query, the sidebar becomes a flat list of matching pages in _pages order, without
        // section headers. Each row's Tag is the NavPage itself, so picking it opens that exact
        // page rather than the app's remembered one.
        if (query.Length > 0)
        {
            var hits = available.Where(p => p.Matches(query)).ToList();
            foreach (var page in hits)
            {
                // A hit's tile uses its app's colour and icon, so a Snap page and a Talk Flow page
                // titled "Overview" can be told apart.
                var look = LookOf(AppOf(page));
                var row = new DockPanel();
                var tile = Tile(look, 24);
                tile.Margin = new Thickness(0, 0, 10, 0);
                DockPanel.SetDock(tile, Dock.Left);
                row.Children.Add(tile);
                var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                name.Children.Add(new TextBlock { Text = page.Title, TextTrimming = TextTrimming.CharacterEllipsis });
                // The muted second line names the app only for module pages. For a standalone page
                // such as History, it would only repeat the title.
                if (page.Group.Length > 0)
                    name.Children.Add(new TextBlock { Text = look.Name ?? page.Group, FontSize = 11,
                        Foreground = (Brush)FindResource("RfTextMuted") });
                row.Children.Add(name);
                // Keeps the open page highlighted while the user types, if it is among the hits.
                Nav.Items.Add(new ListBoxItem { Tag = page, Content = row, IsSelected = page == _current });
            }
            NoMatch.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            // One row per app: its tile, its name and, for more than one
            // page, a small grey count on the right.
            var groups = available.GroupBy(AppOf)
                .Select(g => (App: g.Key, Look: LookOf(g.Key), Pages: g.ToList())).ToList();
            // Sections come in SectionOrder. Inside a section, apps keep the order in which
            // GroupBy first met them in _pages. With every module on, "Speak & write" lists Talk
            // Flow, Write, Letters, Calls and Note, and "Learn & ask" lists PDF, Notebook, Chat
            // and Ralrorex X.
            foreach (var section in SectionOrder)
            {
                // An app whose look names a section that is missing from SectionOrder would get no
                // row. The fallback look uses "More", which is listed.
                var apps = groups.Where(a => a.Look.Section == section).ToList();
                // A section with no running app gets no header at all.
                if (apps.Count == 0) continue;
                // Home and History use the empty section: they come first and get no heading.
                if (section.Length > 0) Nav.Items.Add(Header(section));
                foreach (var (app, look, pages) in apps)
                {
                    var row = new DockPanel();
                    var tile = Tile(look);
                    tile.Margin = new Thickness(0, 0, 11, 0);
                    DockPanel.SetDock(tile, Dock.Left);
                    row.Children.Add(tile);
                    // A single-page app shows no count. Two or more pages show the number, for
                    // example 6 for Talk Flow, with the page titles joined by " · " as its
                    // tooltip.
                    if (pages.Count > 1)
                    {
                        var count = new TextBlock
                        {
                            Text = pages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            FontSize = 11,
                            Foreground = (Brush)FindResource("RfTextMuted"),
                            VerticalAlignment = VerticalAlignment.Center,
                            ToolTip = string.Join(" · ", pages.Select(p => p.Title))
                        };
                        // The count is docked right before the name is added. DockPanel lets its
                        // last child fill the remaining space, so the name must come last for the
                        // count to stay at the right edge.
                        DockPanel.SetDock(count, Dock.Right);
                        row.Children.Add(count);
                    }
                    // Added last so it takes the width between the tile and the count, and is
                    // trimmed with an ellipsis when that width runs out.
                    row.Children.Add(new TextBlock
                    {
                        Text = look.Name ?? app, VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                    // The Tag here is the app name, not a page. OnNavChanged turns it into the
                    // remembered page or the first page of that app.
                    Nav.Items.Add(new ListBoxItem
                    {
                        Tag = app,
                        Content = row,
                        IsSelected = _current is not null && AppOf(_current) == app,
                        ToolTip = string.Join(" · ", pages.Select(p => p.Title))
                    });
                }
            }
            NoMatch.Visibility = Visibility.Collapsed;
        }

        // The hint looks at the untrimmed text. A box holding only spaces hides the hint while the
        // list still shows the unfiltered grouped view.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // SelectionChanged events from here on are real user picks again.
        _rebuilding = false;
    }

    /// <summary>Shows a page by its key.
    /// A module's remembered page does not apply here: the key names the
    /// exact page (a shortcut to Snap Models must open Models).</summary>
    public void Navigate(string key)
    {
        // The key must match exactly and the page must be available. An unknown key, or one whose
        // module is off, is ignored without any message.
        var page = _pages.FirstOrDefault(p => p.Key == key && p.Available());
        if (page is null) return;
        // Clearing the text fires OnSearchChanged, which rebuilds the grouped sidebar before
        // ShowPage. The app row to select then exists, and a stale filtered list is not left on
        // screen.
        if (!string.IsNullOrEmpty(SearchBox.Text)) SearchBox.Text = string.Empty;
        ShowPage(page);
    }

    /// <summary>Opening an app opens the page the user was last on in it;
    /// the first page in sidebar order stands in for everything not
    /// remembered.</summary>
    private void OnNavChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes caused by BuildNav or by ShowPage setting SelectedItem.
        if (_rebuilding) return;
        var picked = (Nav.SelectedItem as ListBoxItem)?.Tag;
        // A search hit carries its page and opens it directly, without looking at the remembered
        // page.
        if (picked is NavPage direct) { ShowPage(direct); return; }
        // Section headers have no Tag, so selecting one does nothing.
        if (picked is not string app) return;

        var pages = _pages.Where(p => p.Available() && AppOf(p) == app).ToList();
        // Only a remembered key that is still among the available pages counts. A remembered page
        // whose module went off is skipped.
        var page = _lastPage.TryGetValue(app, out var key)
            ? pages.FirstOrDefault(p => p.Key == key) : null;
        // For example, the first click on Snap has nothing remembered, so it opens "snap.home",
        // the first Snap page in list order.
        page ??= pages.FirstOrDefault();
        // An app whose pages are all unavailable opens nothing.
        if (page is not null) ShowPage(page);
    }

    private void ShowPage(NavPage page)
    {
        // A view is created only on the first visit. Later visits reuse the same instance, with
        // its state intact.
        if (!_cache.TryGetValue(page.Key, out var view))
        {
            // A factory that throws does not break navigation: the error is logged and a short
            // message view takes the page's place.
            try { view = page.Create(); }
            catch (Exception ex)
            {
                Log.Error($"Opening page {page.Key} failed", ex);
                view = new System.Windows.Controls.UserControl
                {
                    Content = new TextBlock
                    {
                        Text = "This page could not be opened: " + ex.Message, Style = (Style)FindResource("Hint")
                    }
                };
            }
            // The error view is cached as well, so a failing page is not created again, or logged
            // again, on later visits.
            _cache[page.Key] = view;
        }

        // Opening a page refreshes it, so whatever a module changed since
        // this page was last on screen (its installed model, its enabled
        // count…) shows up.
        if (view is Shell.IRefreshable refreshable) refreshable.Refresh();

        // _current is set before the tab buttons are built. Their Checked handlers compare against
        // it to avoid reopening this page.
        _current = page;
        var app = AppOf(page);
        // Every page shown, whether reached by a search hit, a tab, Navigate or the sidebar,
        // becomes the page its app reopens next time.
        _lastPage[app] = page.Key;

        var look = LookOf(app);
        // Same colours as the sidebar tile: the app colour at alpha 42 behind the icon at full
        // opacity.
        HeaderTile.Background = Brush(look.Color, 42);
        HeaderIcon.Text = look.Icon;
        HeaderIcon.Foreground = Brush(look.Color, 255);
        // Localised at runtime — set explicitly rather than with x:Uid.
        HeaderTitle.Text = UiText.T(look.Name ?? app);
        // The app's available pages in list order. They feed both the tab strip and the subtitle
        // choice.
        var tabs = _pages.Where(p => p.Available() && AppOf(p) == app).ToList();
        // An app with several pages shows its titles in the tab strip, so the subtitle is hidden.
        // A single page outside any module, such as Home, gets "Ralrorex" as its subtitle.
        HeaderSub.Text = UiText.T(tabs.Count > 1 ? page.Title
            : page.Group.Length == 0 ? "Ralrorex" : page.Title);

        // The tabs are rebuilt on every ShowPage, because the current app and the available pages
        // may both have changed.
        PageTabs.Children.Clear();
        // The tab strip and the subtitle are mutually exclusive: more than one page shows tabs,
        // and a single page shows the subtitle.
        PageTabsBar.Visibility = tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        HeaderSub.Visibility = tabs.Count > 1 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var tab in tabs)
        {
            // GroupName keeps one tab checked at a time. IsChecked is set here, before the Checked
            // handler is attached, so building the current page's tab does not call ShowPage.
            var button = new System.Windows.Controls.RadioButton
            {
                Style = (Style)FindResource("PageTab"),
                Content = tab.Title,
                IsChecked = tab == page,
                GroupName = "pageTabs"
            };
            // Each button keeps the page it stands for in its own handler.
            var target = tab;
            // Checking a tab opens its page. The comparison with _current stops a call for the
            // page already shown.
            button.Checked += (_, _) => { if (_current != target) ShowPage(target); };
            PageTabs.Children.Add(button);
        }

        // Setting SelectedItem raises SelectionChanged. The guard keeps OnNavChanged from calling
        // ShowPage a second time.
        _rebuilding = true;
        // Matches a search-hit row by its page, or an app row by the app name. When neither is in
        // the list, the selection is cleared.
        Nav.SelectedItem = Nav.Items.OfType<ListBoxItem>().FirstOrDefault(i =>
            i.Tag is NavPage p ? p == page :
            i.Tag is string k && k == app);
        (Nav.SelectedItem as ListBoxItem)?.BringIntoView();
        // Cleared before the content swap, so user clicks on the sidebar count again.
        _rebuilding = false;
        // Compared before the assignment below, so only a real change of view is animated.
        var swapped = !ReferenceEquals(PageHost.Content, view);
        PageHost.Content = view;
        // Every visit starts at the top, even when the view was already on screen.
        PageScroll.ScrollToTop();
        if (swapped) AnimatePageIn();
    }

    /// <summary>A page only arrives when it really changes — the tray, the
    /// shortcuts and a search hit all land on the page that is already
    /// open half the time, and sliding its content again would say nothing.
    ///
    /// The fade and the shift are quick and ease-out, so switching apps
    /// feels direct rather than like a screen opening.</summary>
    private void AnimatePageIn()
    {
        // Skips the animation when Windows turns client-area animations off. The page then simply
        // appears.
        if (!SystemParameters.ClientAreaAnimation) return;
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // The fade and the slide share this 180 ms duration and the ease-out curve, so they end
        // together.
        var quick = TimeSpan.FromMilliseconds(180);
        // BeginAnimation replaces any animation still running on the property, so a fast series of
        // switches restarts the fade from 0 instead of stacking.
        PageHost.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, quick) { EasingFunction = ease });
        // The content starts 10 pixels lower and settles at 0 while it fades in.
        PageSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(10, 0, quick) { EasingFunction = ease });
    }

    /// <summary>
    /// Every edit rebuilds the sidebar. Trimming means leading or trailing spaces neither filter
    /// nor hide results.
    /// </summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e) => BuildNav(SearchBox.Text.Trim());

    /// <summary>Enter opens the first match, Down arrow moves into the
    /// list, Escape clears the search.</summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the first search hit.
        if (e.Key == Key.Enter)
        {
            // Only rows from the search branch carry a NavPage. With an empty box the sidebar
            // holds app rows only, so Enter then finds nothing and opens nothing.
            var first = Nav.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is NavPage);
            // Navigate clears the search, so the sidebar returns to the grouped view with the
            // chosen app selected.
            if (first?.Tag is NavPage page) Navigate(page.Key);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Emptying the text goes through OnSearchChanged, which restores the full grouped
            // sidebar.
            SearchBox.Text = string.Empty;
            e.Handled = true;
        }
        else if (e.Key == Key.Down && Nav.Items.Count > 0)
        {
            // Moves keyboard focus to the list so the arrow keys walk its rows. e.Handled keeps
            // the Down key from also reaching the text box.
            Nav.Focus();
            e.Handled = true;
        }
    }

    /// <summary>Ctrl+F or Ctrl+K jumps to the search box.</summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // The modifiers must be exactly Control. Ctrl+Shift+F, for example, does not match and
        // reaches the rest of the window.
        if ((e.Key == Key.F || e.Key == Key.K) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // SelectAll after focusing lets the user type over an earlier query at once.
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>The banner shown while dictation is paused.</summary>
    private void UpdatePaused()
    {
        // The && stops before FlowModule.Host is read when Flow is not running, and the banner
        // stays hidden in that case.
        PausedBanner.Visibility = FlowModule.IsRunning && FlowModule.Host.Settings.General.Paused
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>How many models the running apps hold in memory — at a
    /// glance; the full Memory page lists each model.</summary>
    private void UpdateMemory()
    {
        // A snapshot is taken so the count and the first name below come from the same list.
        var models = Ai.ModelRegistry.Snapshot();
        // No models reads "No AI model in memory", one model reads that model's name followed by
        // "in memory", and three models read "3 models in memory".
        MemoryText.Text = models.Count switch
        {
            0 => "No AI model in memory",
            1 => models[0].Name + " in memory",
            _ => $"{models.Count} models in memory"
        };
        // The dot turns to the success colour as soon as at least one model is loaded.
        MemoryDot.Fill = (Brush)FindResource(models.Count == 0 ? "RfTextMuted" : "RfSuccess");
    }

    /// <summary>
    /// Clicking the memory chip goes to the same page as the sidebar's "Memory &amp; models" entry.
    /// </summary>
    private void OnMemoryChipClick(object sender, MouseButtonEventArgs e) => Navigate("ralrorex.memory");

    /// <summary>The links in the sidebar — opened in the browser, never
    /// inside Ralrorex.</summary>
    private void OnCreditClick(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the address to the shell, which opens it in the default browser.
        // On .NET Core and later this is false by default, and starting a URL as a process would
        // fail.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops the Hyperlink from also trying to navigate itself.
        e.Handled = true;
    }

    /// <summary>
    /// Set only when ShowUpdateAsync finds a newer version, and read by OnInstallUpdate. While it
    /// is null, the install button does nothing.
    /// </summary>
    private string? _latest;

    /// <summary>The new version's link and the banner's text.</summary>
    private async Task ShowUpdateAsync()
    {
        // The check runs only when updates are enabled in the settings. A null result from
        // CheckAsync means no newer version, and the banner then stays hidden.
        if (!RalrorexApp.Settings.CheckUpdates || await UpdateChecker.CheckAsync() is not { } latest) return;
        _latest = latest;
        // Only the part of the running version before the first '+' is shown, so build metadata
        // after it does not appear next to the new version number.
        UpdateText.Text = UiText.F("Ralrorex {0} is available (you have {1}).", latest, AppInfo.Version.Split('+')[0]);
        UpdateLink.NavigateUri = new Uri("https://ralrorex.example/");
        OlderLink.NavigateUri = new Uri("https://ralrorex.example/releases");
        // The in-app install button shows only when Updater.CanInstall allows it. Otherwise the
        // banner offers just its links.
        InstallButton.Visibility = Updater.CanInstall ? Visibility.Visible : Visibility.Collapsed;
        // The banner is made visible last, after its text, links and button are all set.
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>One button: download the update, run it and let the app
    /// reopen.</summary>
    private async void OnInstallUpdate(object sender, RoutedEventArgs e)
    {
        // Does nothing if no newer version was found.
        if (_latest is not { } version) return;
        // Disabled so a second click cannot start another download while this one runs.
        InstallButton.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        UpdateText.Text = UiText.F("Downloading Ralrorex {0}…", version);
        try
        {
            // Progress is created on the UI thread, so each reported value is posted back to that
            // thread before it sets the progress bar.
            await Updater.DownloadAndRunAsync(version, new Progress<double>(p => UpdateProgress.Value = p));
            UpdateText.Text = UiText.T("Installing the update. Ralrorex restarts by itself in a moment.");
            // Quitting is left until the download has finished and the installer has been started.
            RalrorexApp.QuitForUpdate();
        }
        catch (Exception ex)
        {
            Log.Warn("Update failed", ex);
            // On failure, the progress bar is hidden and the button is enabled again so the user
            // can retry. The exception message is shown in the banner.
            UpdateProgress.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            UpdateText.Text = UiText.T("The update could not be installed:") + " " + ex.Message;
        }
    }
}
