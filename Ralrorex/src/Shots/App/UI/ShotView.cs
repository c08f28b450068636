/*
 * Lays out one shot in the viewer as a two-cell grid: a picture host and a side host whose content
 * the caller supplies. The two sit side by side or stacked, according to the shared settings
 * reached through ShotHost. Show fills both hosts and runs the layout again, so a change to the
 * size or placement setting appears on the next Show. Controls builds the chips that write those
 * settings. NoteCard builds a reading card for a note, and Picture loads the image and opens it
 * full size on click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Library;
using Ralrorex.Shots.Core.Settings;

namespace Ralrorex.Shots.App.UI;

/// <summary>
/// A shot as the viewer shows it. The picture stays primary; the note can sit
/// beside it or under it, and the viewer remembers how.
/// </summary>
internal sealed class ShotView : Grid
{
    /// <summary>
    /// These are fixed hosts whose content Show swaps; Arrange only moves them between cells.
    /// </summary>
    private readonly ContentControl _picture = new();
    private readonly ContentControl _side = new();

    public ShotView()
    {
        Children.Add(_picture);
        Children.Add(_side);
        Arrange();
    }

    /// <summary>
    /// The settings are fetched through ShotHost on each use, so every method reads the current
    /// shared object.
    /// </summary>
    private static ShotSettings Settings => ShotHost.Current.Settings;

    /// <summary><paramref name="content"/> replaces the loaded picture, so the annotator
    /// can show the layer being drawn while the shot itself isn’t saved yet.</summary>
    public void Show(Shot shot, UIElement side, UIElement? content = null)
    {
        // When content is given, the shot file is not loaded at all.
        _picture.Content = content ?? Picture(shot);
        _side.Content = side;
        Arrange();
    }

    public static StackPanel Controls(Action changed)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("viewer.size"), Style = (Style)Application.Current.FindResource("Hint"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6)
        });
        // Each chip's checked state is read once, at build time. A click stores the new value in
        // the shared settings and calls changed. The other chips keep their state until the row is
        // built again.
        foreach (var (size, key) in new[]
        {
            (ViewerSize.Small, "size.small"), (ViewerSize.Medium, "size.medium"),
            (ViewerSize.Large, "size.large"), (ViewerSize.Full, "size.fit")
        })
        {
            var chip = Chip(Loc.T(key), Settings.ViewerSize == size);
            chip.Click += (_, _) => { Settings.ViewerSize = size; changed(); };
            panel.Children.Add(chip);
        }

        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("viewer.notesPlace"), Style = (Style)Application.Current.FindResource("Hint"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 6)
        });
        // True places the note in a column beside the picture and false in a row under it, as
        // Arrange reads the setting.
        foreach (var (beside, key) in new[] { (true, "viewer.beside"), (false, "viewer.below") })
        {
            var chip = Chip(Loc.T(key), Settings.NotesBeside == beside);
            chip.Click += (_, _) => { Settings.NotesBeside = beside; changed(); };
            panel.Children.Add(chip);
        }
        return panel;
    }

    private static ToggleButton Chip(string text, bool on) => new()
    {
        Style = (Style)Application.Current.FindResource("FilterChip"),
        IsChecked = on, MinWidth = 0, Content = new TextBlock { Text = text }
    };

    /// <summary>The note in reading form: label, a word count, then the words
    /// or the title with a hint to show the text.</summary>
    public static Border NoteCard(Shot shot, bool showText, UIElement? toolbar = null)
    {
        var stack = new StackPanel();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        if (toolbar is not null)
        {
            DockPanel.SetDock(toolbar, Dock.Right);
            header.Children.Add(toolbar);
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new Border
        {
            BorderBrush = Ui.Brush("RfAccent"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 2),
            Child = new TextBlock { Text = Loc.T("nav.notes"), Foreground = Ui.Brush("RfAccent"),
                FontSize = 11.5, FontWeight = FontWeights.SemiBold }
        });
        // A null separator array splits on any whitespace and empty entries are dropped, so "  two
        // words " counts 2 and an empty body counts 0.
        var words = shot.Body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        row.Children.Add(new TextBlock { Text = Loc.F("notes.words", words),
            Style = (Style)Application.Current.FindResource("Hint"),
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(row);
        stack.Children.Add(header);

        // When showText is false, only the title and a hint are shown; this method attaches no
        // handler that reveals the text.
        if (showText)
        {
            stack.Children.Add(Ui.NoteText(shot.Body, 15));
        }
        else
        {
            var title = new TextBlock
            {
                Text = shot.DisplayTitle, FontSize = 26, FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("RfText"),
                Margin = new Thickness(0, 10, 0, 18)
            };
            // The first letter decides the direction. A letter in U+0590–U+08FF, a range that
            // covers the Hebrew and Arabic scripts among others, makes the title right-to-left. A
            // title with no letters yields '\0' and stays left-to-right.
            title.FlowDirection = title.Text.FirstOrDefault(char.IsLetter) is >= (char)0x0590 and <= (char)0x08FF
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            stack.Children.Add(title);
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("review.showText"),
                Style = (Style)Application.Current.FindResource("Hint"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        return new Border
        {
            Background = Ui.Brush("RfSurface"), BorderBrush = Ui.Brush("RfBorder"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(28, 22, 28, 26), MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top,
            Child = stack
        };
    }

    /// <summary>
    /// These are width caps for the picture: Small 480, Medium 820, Large 1200. Full and any other
    /// value leave the width unbounded.
    /// </summary>
    private static double MaxWidthFor(ViewerSize size) => size switch
    {
        ViewerSize.Small => 480,
        ViewerSize.Medium => 820,
        ViewerSize.Large => 1200,
        _ => double.PositiveInfinity
    };

    private static FrameworkElement Picture(Shot shot)
    {
        var bitmap = ShotFiles.Load(shot.FilePath, 0);
        // A null load yields a text placeholder. An empty path shows the from-phone message;
        // otherwise the missing-file message names the path.
        if (bitmap is null)
        {
            return new TextBlock
            {
                Text = shot.FilePath.Length == 0
                    ? Loc.T("shots.fromPhone")
                    : Loc.F("viewer.missing", shot.FilePath),
                Style = (Style)Application.Current.FindResource("Hint"),
                Margin = new Thickness(0, 40, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
            };
        }
        // Never stretches past its own pixels and leaves the full height to the page.
        // Clicking opens the picture at full size.
        var image = new System.Windows.Controls.Image
        {
            Source = bitmap, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            MaxWidth = MaxWidthFor(Settings.ViewerSize),
            Cursor = Cursors.Hand, ToolTip = Loc.T("viewer.zoomHint"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top
        };
        // The full-size window takes the shot title, or the subject when the title is empty.
        image.MouseLeftButtonUp += (_, _) => new ImageWindow(bitmap,
            shot.Title.Length > 0 ? shot.Title : shot.Subject).Show();
        return new Border
        {
            BorderBrush = Ui.Brush("RfBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Child = image
        };
    }

    private void Arrange()
    {
        // The definitions are cleared first so that repeated calls replace the layout instead of
        // adding cells to it.
        ColumnDefinitions.Clear();
        RowDefinitions.Clear();
        // Side by side, the picture takes the remaining width and the note gets a fixed 400-unit
        // column with a 20-unit gap.
        if (Settings.NotesBeside)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
            SetColumn(_picture, 0); SetRow(_picture, 0);
            SetColumn(_side, 1); SetRow(_side, 0);
            _side.Margin = new Thickness(20, 0, 0, 0);
            // This clears the 900 cap that the stacked layout may have set.
            _side.MaxWidth = double.PositiveInfinity;
        }
        else
        {
            // Stacked, both rows size to their content, and the note sits 18 units below the
            // picture with a 900-unit width cap.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SetColumn(_picture, 0); SetRow(_picture, 0);
            SetColumn(_side, 0); SetRow(_side, 1);
            _side.Margin = new Thickness(0, 18, 0, 0);
            _side.MaxWidth = 900;
        }
    }
}
