/*
 * Shows one shot (a picture) or one note as a full page, with back, newer and older buttons on
 * top, the image or text in the middle and a side column of title, subject, grade, lists, notes
 * and tools. Refresh rebuilds the top row and the ShotView from the current shot each time.
 * Rating, moving, deleting and the note editor all change state and then call Refresh, so the page
 * is always redrawn from the library rather than patched in place. Keyboard review runs through
 * OnKey, which uses the same neighbour lookup as the buttons. When a shot is deleted, or the last
 * one in the walk is removed, the page navigates back to Home.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralrorex.Shell;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App.UI.Pages;

/// <summary>One shot or note, as a page: the image or text on <see cref="ShotView"/>, with the
/// title, subject, rating and notes beside it.</summary>
public sealed class ShotPage : UserControl, IRefreshable
{
    private readonly ShotView _view = new ();
    /// <summary>
    /// Cleared and filled again on every Refresh, so its buttons always match the current shot and
    /// its neighbours.
    /// </summary>
    private readonly StackPanel _top = new () { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
    private readonly Guid? _list;  // inside this list? Then the way back is back to the list, and prev/next walk the list alone.
    /// <summary>
    /// Not readonly: Go swaps in another shot and the page redraws around it.
    /// </summary>
    private Shot _shot;
    /// <summary>
    /// True only while a note's text is open in the editor; every move to another shot and every
    /// save or cancel sets it back to false.
    /// </summary>
    private bool _editing;

    public ShotPage(Shot shot, Guid? list = null)
    {
        _shot = shot;
        _list = list;
        // Without focus the page-level PreviewKeyDown would not see the review keys, so the page
        // takes focus once it is loaded.
        Focusable = true;

        Content = new StackPanel
        {
            Children =
            {
                _top,
                _view
            }
        };

        PreviewKeyDown += OnKey;
        Loaded += (_, _) => Focus();

        Refresh();
    }

    private static ShotLibrary Library => ShotHost.Current.Library;

    /// <summary>Where the way back leads — this list, or everything.</summary>
    private string Home => _list is { } list ? "list:" + list.ToString("N") : _shot.IsNote ? "notes" : "shots";

    /// <summary>
    /// Falls back to the module's window when the page is not hosted inside a ShotWindow.
    /// </summary>
    private ShotWindow? Main => Window.GetWindow(this) as ShotWindow ?? ShotsModule.Window;

    public void Refresh()
    {
        // A shot deleted elsewhere cannot be shown, so the page leaves instead of drawing it.
        if (_shot.IsDeleted)
        {
            Main?.Navigate(Home);
            return;
        }

        // Either neighbour is null at the end of the walk; that null disables the matching button.
        var (newer, older) = Library.Neighbours(_shot, _list);

        _top.Children.Clear();
        // In a right-to-left language the back arrow points right.
        var rtl = Loc.Instance.FlowDirection == FlowDirection.RightToLeft;

        _top.Children.Add(Plain((rtl ? "→ " : "← ") + Loc.T("viewer.back"),
            () => Main?.Navigate(Home)));
        _top.Children.Add(Plain(Loc.T("viewer.newer"), () => Go(newer), newer is not null, leftMargin: 12));
        _top.Children.Add(Plain(Loc.T("viewer.older"), () => Go(older), older is not null, leftMargin: 4));

        if (_shot.IsNote)
        {
            // A note is text: the whole page is the card, read from top to bottom — and edited
            // in place, with the marker taking just the selected words.
            _view.Show(_shot, Side(), _editing ? TextEditor() : ShotView.NoteCard(_shot, showText: true, toolbar: NoteTools()));
            return;
        }

        // Only pictures get these extra controls in the top row; a note returns above before
        // reaching this.
        var controls = ShotView.Controls(() => Refresh());
        controls.Margin = new Thickness(24, 6, 0, 0);
        _top.Children.Add(controls);

        _view.Show(_shot, Side());
    }

    private StackPanel NoteTools()
    {
        var tools = new StackPanel { Orientation = Orientation.Horizontal };

        var openInNote = new Button { Content = Loc.T("notes.openInNote"), Style = (Style)FindResource("AccentButton"), Margin = new Thickness(0, 0, 8, 0) };
        openInNote.Click += (_, _) => ShotsModule.EditInRalrorexNote(_shot);

        var edit = new Button { Content = Loc.T("noteShots.edit"), Style = (Style)FindResource("PlainButton") };
        // Editing only flips the flag; Refresh then builds TextEditor in place of the read-only
        // card.
        edit.Click += (_, _) => { _editing = true; Refresh(); };

        tools.Children.Add(openInNote);
        tools.Children.Add(edit);
        return tools;
    }

    /// <summary>A note being edited, with save, cancel and a button that marks the selected
    /// words (also Ctrl+Shift+H).</summary>
    private UIElement TextEditor()
    {
        var box = new TextBox
        {
            Text = _shot.Body,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinHeight = 420,
            FontSize = 15,
            Padding = new Thickness(12)
        };

        // The box's FlowDirection is bound to its own Text through the TextDirection converter, so
        // the direction follows what is typed.
        box.SetBinding(FlowDirectionProperty, new System.Windows.Data.Binding("Text")
        {
            Source = box,
            Converter = TryFindResource("TextDirection") as System.Windows.Data.IValueConverter
        });

        var save = new Button { Content = Loc.T("notes.save"), Style = (Style)FindResource("AccentButton"), Margin = new Thickness(0, 0, 8, 0) };
        save.Click += (_, _) =>
        {
            // The text is written back to the source note only when SetNoteText returns true.
            if (Library.SetNoteText(_shot, box.Text))
            {
                ShotsModule.WriteBackToNote(_shot);
            }

            _editing = false;
            Refresh();
        };

        var cancel = new Button { Content = Loc.T("notes.cancel"), Style = (Style)FindResource("PlainButton") };
        cancel.Click += (_, _) => { _editing = false; Refresh(); };

        void Mark()
        {
            // Toggle returns the new body together with the range to select, which is selected
            // again so the marked words stay highlighted for the user.
            var (body, start, length) = NoteMarks.Toggle(box.Text, box.SelectionStart, box.SelectionLength);

            box.Text = body;
            box.Select(start, length);
            box.Focus();
        }

        box.PreviewKeyDown += (_, e) =>
        {
            // Modifiers must match exactly: Ctrl+Shift+H marks, Ctrl+Alt+Shift+H does not.
            if (e.Key == Key.H && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                Mark();
                e.Handled = true;
            }
        };

        var highlight = new Button
        {
            // The marker, as it looks — the button shows the thing it does too.
            Content = new Border
            {
                Background = Ui.MarkerBrush,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 0, 4, 0),
                Child = new TextBlock { Text = Loc.T("notes.highlight"), Foreground = Ui.MarkerTextBrush }
            },
            Style = (Style)FindResource("PlainButton"),
            ToolTip = Loc.T("notes.highlightHint"),
            Focusable = false,
            Margin = new Thickness(16, 0, 0, 0)
        };

        // The button never takes the focus, so the selection the marker is to act on is still the text's.
        highlight.Click += (_, _) => Mark();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        buttons.Children.Add(highlight);

        var editor = new StackPanel { MaxWidth = 860, Children = { box, buttons } };

        // Focus is asked for both when the page loads and once the dispatcher is free, so the box
        // ends up focused whether the editor is built before or after the page is shown.
        Loaded += (_, _) => box.Focus();
        // Func<bool> because Focus returns whether it succeeded.
        Dispatcher.BeginInvoke(new Func<bool>(box.Focus));

        return editor;
    }

    private UIElement Side()
    {
        var side = new StackPanel();

        var title = new TextBox { Text = _shot.Title, Margin = new Thickness(0, 0, 0, 8) };
        var subject = new ComboBox { IsEditable = true, Text = _shot.Subject, ItemsSource = Library.Subjects() };

        // Title and subject are always saved together, whichever of the two changed.
        void Save() => Library.SetDetails(_shot, title.Text, subject.Text);

        title.LostKeyboardFocus += (_, _) => Save();
        subject.LostKeyboardFocus += (_, _) => Save();
        // Deferred so Save reads the subject's Text after the combo box has updated it to the
        // chosen item.
        subject.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(Save));

        var fields = new StackPanel();
        fields.Children.Add(new TextBlock { Text = Loc.T("viewer.title"), Style = (Style)FindResource("FieldLabel") });
        fields.Children.Add(title);
        fields.Children.Add(new TextBlock { Text = Loc.T("viewer.subject"), Style = (Style)FindResource("FieldLabel") });
        fields.Children.Add(subject);
        fields.Children.Add(new TextBlock
        {
            Text = Loc.F(_shot.IsNote ? "notes.written" : "viewer.captured", Ui.Date(_shot.CapturedAt, "f")),
            Style = (Style)FindResource("Hint"),
            Margin = new Thickness(0, 10, 0, 0)
        });

        if (_shot.IsNote)
        {
            // Where it came from, and whether the link is still there — saving writes back.
            fields.Children.Add(new TextBlock
            {
                Text = _shot.SourceFile.Length > 0 && File.Exists(_shot.SourceFile)
                    ? Loc.F("notes.linked", Path.GetFileName(_shot.SourceFile))
                    : Loc.T("notes.notLinked"),
                Style = (Style)FindResource("Hint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        side.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = fields });

        var grading = new StackPanel();

        // The badge is the state itself — one glance tells where it is.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var badge = Ui.Badge(_shot.Difficulty);
        DockPanel.SetDock(badge, Dock.Right);
        header.Children.Add(badge);
        header.Children.Add(new TextBlock { Text = Loc.T("viewer.howHard"), Style = (Style)FindResource("SectionTitle"), Margin = new Thickness(0) });
        grading.Children.Add(header);

        // Each grade button calls Rate, which redraws the page so the badge and due text show the
        // new grade.
        grading.Children.Add(Ui.RateButtons(_shot.Difficulty, Rate));
        grading.Children.Add(new TextBlock { Text = Ui.DueText(_shot), Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 10, 0, 0) });

        side.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = grading });

        side.Children.Add(ListUi.Chips(_shot, () => Refresh()));

        side.Children.Add(new NotesPanel(_shot) { Margin = new Thickness(0, 4, 0, 12) });

        var tools = new WrapPanel();
        if (_shot.IsNote)
        {
            // Copies NoteMarks.Plain of the body, not the stored body itself.
            tools.Children.Add(Plain(Loc.T("notes.copy"), () => Clipboard.SetText(NoteMarks.Plain(_shot.Body)), leftMargin: 0, bottom: 8));
        }
        else
        {
            // Folder and copy are disabled for a shot with no picture.
            tools.Children.Add(Plain(Loc.T("viewer.openFolder"), ShowInFolder, enabled: _shot.HasPicture, leftMargin: 0, bottom: 8));
            tools.Children.Add(Plain(Loc.T("viewer.copy"), Copy, enabled: _shot.HasPicture, bottom: 8));
        }
        var delete = Plain(Loc.T(_shot.IsNote ? "noteShots.delete" : "viewer.delete"), Delete, bottom: 8);
        delete.Foreground = Ui.Brush("RfDanger");
        tools.Children.Add(delete);
        side.Children.Add(tools);

        return side;
    }

    private void Rate(Difficulty d)
    {
        // Saved first, then the page is rebuilt from the library's updated shot.
        Library.Rate(_shot, d);
        Refresh();
    }

    private void Go(Shot? shot)
    {
        // Null means there is no neighbour that way, so the key or button does nothing.
        if (shot is null)
        {
            return;
        }

        _shot = shot;
        // A new shot always opens read-only, even if the last one was being edited.
        _editing = false;
        Refresh();
        // Takes focus back so the review keys keep working after a button click.
        Focus();
    }

    private void ShowInFolder()
    {
        if (File.Exists(_shot.FilePath))
        {
            // The path is quoted so spaces survive; nothing happens if the file is gone.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _shot.FilePath + "\"");
        }
    }

    private void Copy()
    {
        // If the image cannot be loaded, the clipboard is left as it was.
        var image = ShotFiles.Load(_shot.FilePath);

        if (image is not null)
        {
            Clipboard.SetImage(image);
        }
    }

    private void Delete()
    {
        // Any answer other than Yes, closing the dialog included, keeps the shot.
        if (RalrorexDialog.Show(Loc.T(_shot.IsNote ? "noteShots.confirmDelete" : "viewer.confirmDelete"),
            "Ralrorex Shot", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Where to go — the one next would have landed on once this one is gone.
        var (newer, older) = Library.Neighbours(_shot, _list);

        // Neighbours were read above before this call, since afterwards the shot is no longer in
        // the walk.
        Library.Delete(_shot);

        if (!_shot.IsNote)
        {
            // Only pictures have an image file and a thumbnail to remove; a note lives in the
            // library alone.
            ShotFiles.DeleteToRecycleBin(_shot.FilePath);
            ShotFiles.DeleteThumb(ShotHost.Current.Paths, _shot);
        }

        // Older is preferred: deleting the middle of three goes to the older one, deleting the
        // oldest goes to the newer, and deleting the only one goes Home.
        var next = older ?? newer;

        if (next is not null)
        {
            Go(next);
            return;
        }

        Main?.Navigate(Home);
    }

    /// <summary>← / → to move, 1 / 2 / 3 to grade, Esc to go back — the whole point of reviewing
    /// is that you do not reach for the mouse.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys are left alone while a text box or combo box has focus or any modifier is held, so
        // typing "1" in the title does not grade the shot.
        if (Keyboard.FocusedElement is TextBox or ComboBox || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        var (newer, older) = Library.Neighbours(_shot, _list);

        // In a right-to-left language the arrows swap, so they follow the reading direction.
        var rtl = Loc.Instance.FlowDirection == FlowDirection.RightToLeft;

        switch (e.Key)
        {
            case Key.D1 or Key.NumPad1:

                Rate(Difficulty.Easy);
                break;
            case Key.D2 or Key.NumPad2:

                Rate(Difficulty.Medium);
                break;
            case Key.D3 or Key.NumPad3:

                Rate(Difficulty.Hard);
                break;
            case Key.Left:

                // Left goes to the newer shot in left-to-right and to the older in right-to-left,
                // and Right the other way round.
                Go(rtl ? older : newer);
                break;
            case Key.Right:

                Go(rtl ? newer : older);
                break;
            case Key.Escape:

                Main?.Navigate(Home);
                break;
            default:

                // Unhandled keys return before Handled is set, so they reach the rest of the page.
                return;
        }

        e.Handled = true;
    }

    private Button Plain(string text, Action click, bool enabled = true, double leftMargin = 0, double bottom = 0)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource("PlainButton"),
            IsEnabled = enabled,
            Margin = new Thickness(leftMargin, 0, 0, bottom)
        };

        // A button with a bottom margin sits in the wrapping tool row: its left margin is dropped
        // and an 8-pixel gap is kept on its right instead.
        if (bottom > 0)
        {
            button.Margin = new Thickness(0, 0, 8, bottom);
        }

        button.Click += (_, _) => click();

        return button;
    }
}
