/*
 * A code-built WPF page lists shots (screenshots or notes), either across the library or inside
 * one list. The constructor builds a fixed layout once and wires events. Fill rebuilds everything
 * that depends on data on each call: heading, list tools, filter chips with counts, subject
 * choices, review button, empty hint and card grid. Search typing, subject changes, chip clicks,
 * the "more" button and Refresh all lead into Fill, either resetting or growing _shown, the number
 * of cards drawn. Card builds one clickable card per shot and defers loading each thumbnail to
 * background dispatcher priority.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Ralrorex.Shell;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App.UI.Pages;

public sealed class ShotsPage : UserControl, IRefreshable
{
    /// <summary>
    /// Number of cards drawn at first and added per click of _more. For example, with 300 matching
    /// shots the grid shows 120, then 240, then all 300.
    /// </summary>
    const int PageSize = 120;

    readonly WrapPanel _filters = new(), _grid = new();
    readonly TextBox _search = new() { MinWidth = 280, Margin = new Thickness(0, 0, 8, 0) };
    readonly ComboBox _subject = new() { MinWidth = 180, Margin = new Thickness(0, 0, 8, 0) };
    readonly Button _review = new();
    readonly TextBlock _empty = new();
    readonly Button _more = new();
    readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(300) };
    readonly TextBlock _title = new(), _subtitle = new();
    readonly Button _take = new();
    /// <summary>
    /// When _list is set, the Kind property returns null, so queries and stats are not limited to
    /// this kind.
    /// </summary>
    readonly ShotKind _kind;
    readonly Guid? _list;
    readonly StackPanel _listTools = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };

    /// <summary>
    /// Starts at ShotFilter's default value (0) and is changed only by chip clicks.
    /// </summary>
    ShotFilter _filter;
    int _shown = PageSize;
    /// <summary>
    /// Set while Fill repopulates _subject. Clearing and refilling the combo raises
    /// SelectionChanged, and without this flag that handler would call Fill again from inside Fill.
    /// </summary>
    bool _filling;

    public ShotsPage(ShotKind kind = ShotKind.Screenshot, Guid? list = null)
    {
        _kind = kind;
        _list = list;
        _title.Style = (Style)FindResource("PageTitle");
        _subtitle.Style = (Style)FindResource("PageSubtitle");
        _take.Style = (Style)FindResource("AccentButton");
        // Note pages create a new note shot. Every other kind starts a capture through the shared
        // capture controller.
        _take.Click += (_, _) =>
        {
            if (_kind == ShotKind.Note) ShotsModule.NewNoteShot();
            else CaptureController.Current.Choose();
        };
        _take.HorizontalAlignment = HorizontalAlignment.Right;
        _take.VerticalAlignment = VerticalAlignment.Top;
        var top = new DockPanel();
        DockPanel.SetDock(_take, Dock.Right);
        top.Children.Add(_take);
        var heading = new StackPanel();
        heading.Children.Add(_title);
        heading.Children.Add(_subtitle);
        top.Children.Add(heading);

        // Debounce: each keystroke restarts the 300 ms timer, so Fill runs once after typing
        // pauses instead of once per character.
        _search.TextChanged += (_, _) => { _searchDelay.Stop(); _searchDelay.Start(); };
        _searchDelay.Tick += (_, _) =>
        {
            // Stopped first so the tick fires only once per pause.
            _searchDelay.Stop();
            _shown = PageSize;
            Fill();
        };
        // Ignored during Fill's own repopulation. A real user change resets paging to the first
        // page.
        _subject.SelectionChanged += (_, _) => { if (!_filling) { _shown = PageSize; Fill(); } };
        _review.Style = (Style)FindResource("PlainButton");
        _review.Click += (_, _) =>
        {
            // On a list page, review is limited to that list. Otherwise the window's general
            // review page opens.
            if (_list is { } id) (Window.GetWindow(this) as ShotWindow)?.ReviewList(id);
            else (Window.GetWindow(this) as ShotWindow)?.Navigate("review");
        };

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 16) };
        toolbar.Children.Add(_search);
        toolbar.Children.Add(_subject);
        toolbar.Children.Add(_review);

        _empty.Style = (Style)FindResource("Hint");
        _empty.FontSize = 14;
        _empty.Margin = new Thickness(0, 40, 0, 0);
        _empty.HorizontalAlignment = HorizontalAlignment.Center;

        _more.Style = (Style)FindResource("PlainButton");
        _more.HorizontalAlignment = HorizontalAlignment.Center;
        _more.Click += (_, _) => { _shown += PageSize; Fill(); };

        var body = new StackPanel();
        body.Children.Add(top);
        body.Children.Add(_listTools);
        body.Children.Add(_filters);
        body.Children.Add(toolbar);
        body.Children.Add(_empty);
        body.Children.Add(_grid);
        body.Children.Add(_more);
        Content = body;
    }

    static ShotLibrary Library => ShotHost.Current.Library;

    public void Refresh() => Fill();

    /// <summary>
    /// Null means "any kind" to the library calls; a list page shows its members whatever their
    /// kind.
    /// </summary>
    ShotKind? Kind => _list is not null ? null : _kind;

    void Fill()
    {
        _filling = true;
        // Note wording is used only for the note kind outside a list. List pages override the
        // title and subtitle below.
        var notes = _kind == ShotKind.Note && _list is null;
        _title.Text = Loc.T(notes ? "noteShots.title" : "shots.title");
        _subtitle.Text = Loc.T(notes ? "notes.subtitle" : "shots.subtitle");
        _take.Content = notes
            ? "＋ " + Loc.T("notes.new")
            : "＋ " + Loc.T("shots.take") + "   " + ShotHost.Current.Settings.CaptureHotkey;
        // The take/new button shows only outside a list, and the list tools only inside one.
        _take.Visibility = _list is null ? Visibility.Visible : Visibility.Collapsed;
        _search.ToolTip = Loc.T(notes ? "notes.search" : "shots.search");
        _listTools.Visibility = _list is null ? Visibility.Collapsed : Visibility.Visible;
        if (_list is { } listId)
        {
            var list = Library.FindList(listId);
            // The list may have been deleted elsewhere. _filling is cleared here because the reset
            // at the end of Fill is skipped by this early return.
            if (list is null) { _filling = false; (Window.GetWindow(this) as ShotWindow)?.Navigate("shots"); return; }
            _title.Text = list.Name;
            _title.Foreground = ListUi.Brush(list.Color);
            _subtitle.Text = Loc.F("lists.count", Library.CountIn(list));
            // The tool buttons are rebuilt on every Fill so their handlers close over the list
            // object found just now.
            _listTools.Children.Clear();
            var review = new Button { Content = Loc.T("lists.review"), Style = (Style)FindResource("AccentButton"), Margin = new Thickness(0, 0, 8, 0) };
            review.Click += (_, _) => (Window.GetWindow(this) as ShotWindow)?.ReviewList(listId);
            var rename = new Button { Content = Loc.T("lists.rename"), Style = (Style)FindResource("PlainButton"), Margin = new Thickness(0, 0, 8, 0) };
            rename.Click += (_, _) =>
            {
                // The rename dialog's result is used only when it matches a (name, color) pair.
                // The list is then updated and the page refilled to show the new name and color.
                if (ListUi.Ask(Window.GetWindow(this), list) is (var name, var color)) { Library.UpdateList(list, name, color); Fill(); }
            };
            var delete = new Button { Content = Loc.T("lists.delete"), Style = (Style)FindResource("PlainButton"), Foreground = Ui.Brush("RfDanger") };
            delete.Click += (_, _) =>
            {
                // Only an explicit Yes deletes. The page then leaves for the main shots view
                // because the list no longer exists.
                if (RalrorexDialog.Show(Loc.F("lists.confirmDelete", list.Name), "Ralrorex Shot", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;
                Library.DeleteList(list);
                (Window.GetWindow(this) as ShotWindow)?.Navigate("shots");
            };
            _listTools.Children.Add(review);
            _listTools.Children.Add(rename);
            _listTools.Children.Add(delete);
        }

        // Stats for the same kind/list scope feed the chip counts, the review button's due count
        // and the choice of empty message.
        var stats = Library.Stats(Kind, _list);
        _filters.Children.Clear();
        // One chip per ShotFilter value. The chip for the current _filter is drawn checked.
        foreach (var filter in Enum.GetValues<ShotFilter>())
        {
            var chip = new ToggleButton { Style = (Style)FindResource("FilterChip"), IsChecked = filter == _filter };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = Loc.T("filter." + filter.ToString().ToLowerInvariant()), Foreground = Ui.Brush("RfTextMuted"), FontSize = 12 });
            var count = new TextBlock { Text = stats.Count(filter).ToString(CultureInfo.InvariantCulture), FontSize = 20, FontWeight = FontWeights.Bold };
            // The difficulty chips are colored by parsing the filter's name as a Difficulty, so
            // these three names must exist in Difficulty or Enum.Parse throws.
            if (filter is ShotFilter.Easy or ShotFilter.Medium or ShotFilter.Hard)
                count.Foreground = Ui.DifficultyBrush(Enum.Parse<Difficulty>(filter.ToString()));
            stack.Children.Add(count);
            chip.Content = stack;
            var captured = filter;
            // Choosing a chip sets the filter, resets paging and rebuilds the page, which also
            // redraws which chip is checked.
            chip.Click += (_, _) => { _filter = captured; _shown = PageSize; Fill(); };
            _filters.Children.Add(chip);
        }

        // The selected subject is remembered by text so it survives the rebuild of the combo
        // items.
        var selected = _subject.SelectedItem as string ?? "";
        var subjects = Library.Subjects(Kind);
        _subject.Items.Clear();
        _subject.Items.Add(Loc.T("shots.allSubjects"));
        foreach (var s in subjects) _subject.Items.Add(s);
        // FindIndex gives -1 when the old subject is gone, so +1 falls back to index 0, "all
        // subjects". With subjects [Math, Physics] and "Physics" selected, the index is 1 + 1 = 2.
        _subject.SelectedIndex = subjects.ToList().FindIndex(s => s == selected) + 1;
        _subject.Visibility = subjects.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Index 0 is the "all subjects" entry and maps to no subject filter.
        var subject = _subject.SelectedIndex > 0 ? (string)_subject.SelectedItem : null;

        _review.Content = Loc.F("shots.startReview", stats.Due);
        _review.Visibility = stats.Due > 0 ? Visibility.Visible : Visibility.Collapsed;

        var shots = Library.Query(_filter, subject, _search.Text, Kind, _list);
        // With nothing at all in scope, a scope-specific hint is shown (list, notes, or
        // screenshots with the capture hotkey). Otherwise the hint says the current filter
        // excludes everything.
        _empty.Text = stats.Total == 0
            ? _list is not null ? Loc.T("lists.empty") : notes ? Loc.T("notes.empty") : Loc.F("shots.empty", ShotHost.Current.Settings.CaptureHotkey)
            : Loc.T("shots.emptyFilter");
        _empty.Visibility = shots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        _grid.Children.Clear();
        // Only the first _shown results become cards.
        foreach (var shot in shots.Take(_shown)) _grid.Children.Add(Card(shot));

        // The label carries the full result count, and the button hides once every result is on
        // screen.
        _more.Content = $"{Loc.T("filter.all")} ({shots.Count})";
        _more.Visibility = shots.Count > _shown ? Visibility.Visible : Visibility.Collapsed;
        _filling = false;
    }

    /// <summary>
    /// Builds a card with a 150-pixel preview area (note text, phone placeholder or thumbnail), a
    /// difficulty badge, an optional note-count pill and a caption.
    /// </summary>
    Button Card(Shot shot)
    {
        var preview = new System.Windows.Controls.Image { Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Top };
        var area = new Grid { Height = 150, Background = Ui.Brush("RfSurfaceAlt"), ClipToBounds = true };
        area.Children.Add(preview);
        if (shot.IsNote)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 18,
                Foreground = Ui.Brush("RfText"),
                Margin = new Thickness(12, 36, 12, 0),
            };
            // Note preview text: carriage returns are removed, leading '#' and spaces are trimmed
            // from each line, empty lines are dropped and at most nine lines are kept.
            var lines = string.Join("\n", shot.Body.Replace("\r", "").Split('\n')
                .Select(l => l.TrimStart('#', ' ')).Where(l => l.Length > 0).Take(9));
            Ui.AddMarked(text, lines);
            // The first letter picks the direction. Code points U+0590 to U+08FF cover Hebrew,
            // Arabic and neighbouring right-to-left scripts. With no letter, '\0' gives
            // left-to-right.
            var first = lines.FirstOrDefault(char.IsLetter);
            text.FlowDirection = first is >= '\u0590' and <= '\u08FF' ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            area.Children.Add(text);
            // Fades the lower part of the note preview: fully opaque down to 55% of the height,
            // then down to alpha 64 at the bottom. The start and end points set here replace those
            // derived from the angle argument.
            area.OpacityMask = new LinearGradientBrush(Colors.Black, Color.FromArgb(64, 0, 0, 0), 90)
            {
                StartPoint = new Point(0, 0.55),
                EndPoint = new Point(0, 1),
            };
        }
        else if (!shot.HasPicture)
            area.Children.Add(new TextBlock
            {
                Text = Loc.T("shots.fromPhone"),
                Style = (Style)FindResource("Hint"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        var badge = Ui.Badge(shot.Difficulty);
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        badge.VerticalAlignment = VerticalAlignment.Top;
        badge.Margin = new Thickness(8);
        area.Children.Add(badge);
        // A dark pill in the top-right corner shows how many notes the shot has, only when there
        // is at least one.
        if (shot.NoteCount > 0)
            area.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = "✎ " + shot.NoteCount, Foreground = Brushes.White, FontSize = 11.5, FontWeight = FontWeights.SemiBold },
            });

        // Title fallback order: display title, then subject, then the localized "no title" text.
        var title = shot.DisplayTitle.Length > 0 ? shot.DisplayTitle
            : shot.Subject.Length > 0 ? shot.Subject : Loc.T("shots.noTitle");
        var caption = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
        caption.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var sub = Ui.Date(shot.CapturedAt, "g");
        // The subject is appended only when the display title took the heading. Otherwise the
        // subject is already the title.
        if (shot.DisplayTitle.Length > 0 && shot.Subject.Length > 0) sub += " · " + shot.Subject;
        caption.Children.Add(new TextBlock { Text = sub, Style = (Style)FindResource("Hint"), TextTrimming = TextTrimming.CharacterEllipsis });

        var content = new StackPanel();
        content.Children.Add(area);
        content.Children.Add(caption);
        var card = new Button { Style = (Style)FindResource("ShotCard"), Content = content };
        card.Click += (_, _) => (Window.GetWindow(this) as ShotWindow)?.ShowShot(shot, _list);
        // The menu's change callback queues Fill on the dispatcher instead of rebuilding the grid
        // while the menu action is still running.
        card.ContextMenu = ListUi.Menu(shot, () => Dispatcher.BeginInvoke(Fill));
        // Thumbnails load at Background priority, after the cards are laid out. Note cards have no
        // picture and skip this.
        if (!shot.IsNote) _ = Dispatcher.InvokeAsync(() => preview.Source = ShotFiles.Thumb(ShotHost.Current.Paths, shot), DispatcherPriority.Background);
        return card;
    }
}
