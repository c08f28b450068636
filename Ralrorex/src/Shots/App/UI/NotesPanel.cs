using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralrorex.Shell;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App.UI;

/// <summary>
/// The notes section of the Info panel — a real component, because notes are the
/// one part of Info with editing state.
/// </summary>
sealed class NotesPanel : StackPanel
{
    readonly Shot _shot;
    /// <summary>
    /// Holds the id of the one note currently in edit mode, or null. Only one note can be edited at
    /// a time, and the id is compared on each rebuild.
    /// </summary>
    Guid? _editing;

    public NotesPanel(Shot shot)
    {
        _shot = shot;
        Build();
    }

    static ShotLibrary Library => ShotHost.Current.Library;

    void Build()
    {
        // Every change rebuilds the whole section from the shot's current notes instead of
        // patching individual rows.
        Children.Clear();
        var notes = _shot.VisibleNotes.ToList();

        Children.Add(new TextBlock
        {
            Text = Loc.F("notes.title", notes.Count),
            Style = (Style)FindResource("SectionTitle"),
        });

        if (notes.Count == 0)
            Children.Add(new TextBlock
            {
                Text = Loc.T("notes.none"),
                Style = (Style)FindResource("Hint"),
                Margin = new Thickness(0, 0, 0, 10),
            });

        // Display numbers start at 1 and follow the visible order, so they are positions in the
        // list, not stored ids.
        int i = 1;
        foreach (var note in notes)
        {
            Children.Add(_editing == note.Id ? Editor(note) : View(note, i));
            i++;
        }

        // New note, inline like everything else in Info — no modal for "write a
        // note".
        var box = NewBox();
        var add = new Button
        {
            Content = "+ " + Loc.T("notes.add"),
            Style = (Style)FindResource("AccentButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
        };
        add.Click += (_, _) => Save();
        box.PreviewKeyDown += (_, e) => CtrlEnter(e, Save);
        // A fresh box is made on every rebuild, so after a save the new-note box comes back empty.
        Children.Add(WithHint(box, Loc.T("notes.placeholder")));
        Children.Add(add);

        void Save()
        {
            // Whitespace-only input is ignored. The untrimmed text is what gets stored.
            if (box.Text.Trim().Length == 0) return;
            Library.AddNote(_shot, box.Text);
            Build();
        }
    }

    /// <summary>The read-only look: an accent number, then the text itself.</summary>
    Border View(Ralrorex.Shots.Core.Library.Note note, int number)
    {
        var text = new TextBlock
        {
            Text = note.Body,
            TextWrapping = TextWrapping.Wrap,
            // Reading comfort.
            FontSize = 14.5,
            LineHeight = 22,
            FlowDirection = HasArabic(note.Body) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };

        var edit = new Button { Content = Loc.T("notes.edit"), Style = (Style)FindResource("LinkButton") };
        var delete = new Button { Content = Loc.T("notes.delete"), Style = (Style)FindResource("LinkButton") };
        // Entering edit mode on one note silently drops any unsaved edit in another, because the
        // rebuild replaces its editor.
        edit.Click += (_, _) => { _editing = note.Id; Build(); };
        delete.Click += (_, _) =>
        {
            // Deleting asks for confirmation first, and only an explicit Yes deletes the note.
            if (RalrorexDialog.Show(Loc.T("notes.confirmDelete"), "Ralrorex Shot",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes)
            {
                Library.DeleteNote(note);
                Build();
            }
        };

        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Both buttons dock Right in the order they are added, so Delete ends up rightmost with
        // Edit to its left. The date fills whatever space remains.
        DockPanel.SetDock(delete, Dock.Right);
        DockPanel.SetDock(edit, Dock.Right);
        footer.Children.Add(delete);
        footer.Children.Add(edit);
        footer.Children.Add(new TextBlock
        {
            Text = Ui.Date(note.UpdatedAt, "g"),
            Style = (Style)FindResource("Hint"),
            FontSize = 11.5,
        });

        var index = new Border
        {
            Background = Ui.Brush("RfAccentSoft"),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 2, 10, 0),
            // Pinned to the top of the row so a tall note's number sits with its
            // first line, not floating mid-way down the reading column.
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = number.ToString(CultureInfo.InvariantCulture),
                Foreground = Ui.Brush("RfAccent"),
                FontWeight = FontWeights.Bold,
                FontSize = 12,
            },
        };

        // The gutter and the text are siblings in one DockPanel rather than the
        // header nested in the right column, so the number can't indent with a
        // long first paragraph.
        var header = new DockPanel();
        DockPanel.SetDock(index, Dock.Left);
        header.Children.Add(index);
        header.Children.Add(text);

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(14, 12, 14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new StackPanel { Children = { header, footer } },
        };
    }

    /// <summary>The editing look — the same box as every other input.</summary>
    Border Editor(Ralrorex.Shots.Core.Library.Note note)
    {
        var box = NewBox();
        box.Text = note.Body;

        var save = new Button
        {
            Content = Loc.T("notes.save"),
            Style = (Style)FindResource("AccentButton"),
            Margin = new Thickness(0, 0, 8, 0),
        };
        var cancel = new Button { Content = Loc.T("notes.cancel"), Style = (Style)FindResource("PlainButton") };

        void Finish()
        {
            // Saving an empty edit leaves the note unchanged rather than deleting it; deletion
            // only goes through the confirmed delete button. Edit mode ends either way.
            if (box.Text.Trim().Length > 0) Library.EditNote(note, box.Text);
            _editing = null;
            Build();
        }
        save.Click += (_, _) => Finish();
        cancel.Click += (_, _) => { _editing = null; Build(); };
        box.PreviewKeyDown += (_, e) => CtrlEnter(e, Finish);
        // The caret is placed at the end so the user can carry on writing rather than overwrite.
        box.Loaded += (_, _) => { box.Focus(); box.CaretIndex = box.Text.Length; };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
        };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new StackPanel
            {
                Children =
                {
                    WithHint(box, Loc.T("notes.placeholder")),
                    buttons,
                },
            },
        };
    }

    static TextBox NewBox() => new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 80,
        MaxHeight = 320,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontSize = 14,
    };

    /// <summary>
    /// The box with a grey hint laid over it while it is empty. The hint lets
    /// clicks through to the box, and the box's direction follows its text.
    /// </summary>
    static Grid WithHint(TextBox box, string hint)
    {
        var text = new TextBlock
        {
            Text = hint,
            Style = (Style)Application.Current.FindResource("Hint"),
            Margin = new Thickness(12, 9, 12, 0),
            IsHitTestVisible = false,
        };

        void Sync()
        {
            text.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Arabic text forces right-to-left. Any other text follows the UI language's
            // direction, so an English note in an Arabic UI still lays out right-to-left.
            box.FlowDirection = HasArabic(box.Text)
                ? FlowDirection.RightToLeft
                : Loc.Instance.FlowDirection;
        }
        box.TextChanged += (_, _) => Sync();
        Sync();

        var grid = new Grid();
        grid.Children.Add(box);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>Ctrl+Enter saves.</summary>
    static void CtrlEnter(KeyEventArgs e, Action action)
    {
        // A plain Enter falls through and inserts a newline, because AcceptsReturn is set.
        // Ctrl+Enter is marked handled so it never adds a line break before the save runs.
        if (e.Key != Key.Enter || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        e.Handled = true;
        action();
    }

    /// <summary>
    /// Arabic script's own Unicode range. Only Arabic triggers RTL, never "the
    /// system language", which has no bearing on what the note is in.
    /// </summary>
    static bool HasArabic(string text) =>
        text.Any(c => c is >= '\u0600' and <= '\u06FF');
}
