/*
 * Runs a review session over shots pulled from the library by filter mode, optional subject and
 * optional list. Refresh re-queries the queue and resets position, and Build discards and redraws
 * the whole page from the fields _mode, _subject, _index and _showNotes. Rating goes through Rate,
 * which stores the rating in the library, steps to the next queued shot and redraws, without
 * re-querying. Keys pressed anywhere inside the page reach OnKey first, so Space and 1 to 3 mirror
 * the notes toggle and rate buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Ralrorex.Shots.Core.Library;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shell;

namespace Ralrorex.Shots.App.UI.Pages;

/// <summary>
/// Reviews the shots that are due: question first, think, reveal the answer, rate.
/// Rating reschedules the shot by spaced repetition, and the queue moves on.
/// </summary>
public sealed class ReviewPage : UserControl, IRefreshable
{
    /// <summary>
    /// Order of the filter chips in the bar; Due comes first and uses its own label key.
    /// </summary>
    static readonly ShotFilter[] Modes = { ShotFilter.Due, ShotFilter.Easy, ShotFilter.New, ShotFilter.Medium,
                                           ShotFilter.Hard, ShotFilter.All };
    readonly StackPanel _root = new();
    readonly ShotView _view = new();
    ShotFilter _mode = ShotFilter.Due;
    string? _subject;
    readonly Guid? _list;
    /// <summary>
    /// Snapshot taken by Refresh; rating advances _index through it but never reloads it, so a
    /// rated shot stays in place until the next Refresh.
    /// </summary>
    List<Shot> _queue = new();
    /// <summary>
    /// Position in _queue; once it reaches _queue.Count, Current is null and Build shows the
    /// finished screen.
    /// </summary>
    int _index;
    bool _showNotes;

    public ReviewPage(Guid? list = null)
    {
        _list = list;
        Focusable = true;
        Content = _root;
        // PreviewKeyDown tunnels from the page down, so shortcuts fire even while a child button
        // holds focus.
        PreviewKeyDown += OnKey;
        // Focus is taken on load so the shortcuts work without a first click.
        Loaded += (_, _) => Focus();
    }

    static ShotLibrary Library => ShotHost.Current.Library;
    Shot? Current => _index < _queue.Count ? _queue[_index] : null;

    public void Refresh()
    {
        // Refresh does not run from the constructor, so the queue stays empty until Refresh is
        // called.
        _queue = Library.Query(_mode, subject: _subject, list: _list).ToList();
        _index = 0;
        _showNotes = false;
        Build();
    }

    void Build()
    {
        _root.Children.Clear();
        // The list's name only appears in the title when the list id resolves; an unknown id falls
        // back to the plain title.
        var listName = _list is { } l ? Library.FindList(l)?.Name : null;
        _root.Children.Add(new TextBlock
        {
            Text = listName == null ? Loc.T("review.title") : Loc.T("review.title") + " · " + listName,
            Style = (Style)FindResource("PageTitle"),
        });
        _root.Children.Add(new TextBlock { Text = Loc.T("review.subtitle"), Style = (Style)FindResource("PageSubtitle") });

        // Counts are for the list only, not the subject, so chip numbers can exceed the shots
        // shown under a subject filter.
        var stats = Library.Stats(list: _list);
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var mode in Modes)
        {
            var label = mode == ShotFilter.Due ? Loc.T("review.dueNow") : Loc.T("filter." + mode.ToString().ToLowerInvariant());
            var chip = new ToggleButton
            {
                Style = (Style)FindResource("FilterChip"),
                IsChecked = mode == _mode,
                MinWidth = 0,
                Content = new TextBlock { Text = $"{label}  {stats.Count(mode)}" },
            };
            var chosen = mode;
            // Switching mode re-queries, which also resets the position to the first shot.
            chip.Click += (_, _) => { _mode = chosen; Refresh(); };
            bar.Children.Add(chip);
        }
        var subjects = Library.Subjects();
        if (subjects.Count > 0)
        {
            var box = new ComboBox { MinWidth = 180, Margin = new Thickness(6, 0, 0, 6), VerticalAlignment = VerticalAlignment.Top };
            box.Items.Add(Loc.T("shots.allSubjects"));
            foreach (var subject in subjects)
            {
                box.Items.Add(subject);
            }
            // Entry 0 is the all-subjects item, so a real subject sits one past its index in
            // subjects; a subject not found gives -1 + 1 = 0.
            box.SelectedIndex = _subject == null ? 0 : subjects.ToList().FindIndex(s => s == _subject) + 1;
            // Picking entry 0 clears the subject filter.
            box.SelectionChanged += (_, _) => { _subject = box.SelectedIndex > 0 ? (string)box.SelectedItem : null; Refresh(); };
            bar.Children.Add(box);
        }
        // Build itself is handed over as the delegate for the shared view controls.
        var tools = ShotView.Controls(Build);
        tools.Margin = new Thickness(18, 4, 0, 0);
        bar.Children.Add(tools);
        _root.Children.Add(bar);

        var shot = Current;
        if (shot == null)
        {
            var done = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 50, 0, 0) };
            done.Children.Add(new TextBlock { Text = "✓", FontSize = 48, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = Ui.Brush("RfSuccess") });
            done.Children.Add(new TextBlock { Text = Loc.T("review.done"), FontSize = 17, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 14) });
            var all = new Button { Content = Loc.T("review.all"), Style = (Style)FindResource("PlainButton"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // Offers the full library once the current queue is used up.
            all.Click += (_, _) => { _mode = ShotFilter.All; Refresh(); };
            done.Children.Add(all);
            _root.Children.Add(done);
            return;
        }

        // Position is one-based for display: with _index 0 and 12 queued shots the format gets 1
        // and 12.
        var progress = Loc.F("review.progress", _index + 1, _queue.Count);
        if (shot.Subject.Length > 0)
        {
            progress += " · " + shot.Subject;
        }
        // Note shots leave their title out of the progress line.
        if (shot.Title.Length > 0 && !shot.IsNote)
        {
            progress += " · " + shot.Title;
        }
        _root.Children.Add(new TextBlock { Text = progress, Style = (Style)FindResource("Hint"), FontSize = 13,
            Margin = new Thickness(0, 4, 0, 10) });

        var body = new StackPanel();
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = Loc.T("viewer.howHard"), Style = (Style)FindResource("SectionTitle") });
            stack.Children.Add(Ui.RateButtons(null, Rate));

            var open = new Button
            {
                Content = Loc.T("review.open"),
                Style = (Style)FindResource("LinkButton"),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
            // Only works when the page is hosted in a ShotWindow; otherwise the click does
            // nothing.
            open.Click += (_, _) => (System.Windows.Window.GetWindow(this) as ShotWindow)?.ShowShot(shot);
            stack.Children.Add(open);
            body.Children.Add(new Border { Child = stack, Style = (Style)FindResource("Card") });
        }

        // Note shots toggle their text; other shots toggle their notes and show how many there
        // are.
        var toggle = new Button
        {
            Content = shot.IsNote ? (_showNotes ? Loc.T("review.hideText") : Loc.T("review.showText"))
                                 : (_showNotes ? Loc.T("review.hideNotes") : Loc.F("review.showNotes", shot.NoteCount)),
            Style = (Style)FindResource("PlainButton"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 12),
        };
        toggle.Click += (_, _) => ToggleNotes();
        body.Children.Add(toggle);
        if (_showNotes)
        {
            body.Children.Add(new NotesPanel(shot));
        }

        // Only note shots get a note card, which depends on _showNotes as well.
        _view.Show(shot, body, shot.IsNote ? ShotView.NoteCard(shot, _showNotes) : null);
        _root.Children.Add(_view);
    }

    void Rate(Difficulty d)
    {
        var shot = Current;
        // Guards clicks and keys that arrive after the queue is finished.
        if (shot == null)
        {
            return;
        }
        Library.Rate(shot, d);
        _index++;
        _showNotes = false;
        Build();
        // The rebuild throws away the clicked button, so focus goes back to the page to keep the
        // shortcuts working.
        Focus();
    }

    void ToggleNotes()
    {
        _showNotes = !_showNotes;
        Build();
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Typing into a text or combo box, or any modified key such as Ctrl+1, is left alone.
        if (Keyboard.FocusedElement is TextBox or ComboBox || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.Space: ToggleNotes(); break;
            case Key.NumPad1 or Key.D1: Rate(Difficulty.Easy); break;
            case Key.NumPad2 or Key.D2: Rate(Difficulty.Medium); break;
            case Key.NumPad3 or Key.D3: Rate(Difficulty.Hard); break;
            // Other keys stay unhandled so they keep routing to their targets.
            default: return;
        }
        e.Handled = true;
    }
}
