/*
 * Builds the WPF pieces that the review page and the viewer share: themed brushes looked up in
 * application resources, difficulty badges and rate buttons, due-date text, and note text
 * rendering. NoteText parses a plain note into headings, bullet rows and paragraphs, sending each
 * piece through Line, which picks the reading direction and passes the text to AddMarked so
 * ==marked== stretches get the fixed marker colours. Brush and resource lookups go through
 * Application.Current, so they need a running WPF application whose resources hold the named keys.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Library;
using Ralrorex.Shots.Core.Localization;

namespace Ralrorex.Shots.App.UI;

/// <summary>Shared building blocks so every page and the viewer use the same pieces.</summary>
internal static class Ui
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast fails if the resource is not a
    /// Brush.
    /// </summary>
    public static Brush Brush(string key)
        => (Brush)System.Windows.Application.Current.FindResource(key);

    /// <summary>
    /// Any difficulty other than Easy, Medium or Hard maps to the New label.
    /// </summary>
    public static string DifficultyKey(Difficulty d) => d switch
    {
        Difficulty.Easy => "filter.easy",
        Difficulty.Medium => "filter.medium",
        Difficulty.Hard => "filter.hard",
        _ => "filter.new",
    };

    public static Brush DifficultyBrush(Difficulty d) => Brush(d switch
    {
        Difficulty.Easy => "RfEasy",
        Difficulty.Medium => "RfMedium",
        Difficulty.Hard => "RfHard",
        _ => "RfNew",
    });

    /// <summary>A small coloured badge that says how hard a shot is.</summary>
    public static Border Badge(Difficulty d)
    {
        var brush = DifficultyBrush(d);
        return new Border
        {
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            BorderBrush = brush,
            Background = new SolidColorBrush(Color.FromArgb(0xD8, 0x0B, 0x10, 0x20)),
            Padding = new Thickness(8, 1, 8, 2),
            Child = new TextBlock
            {
                Text = Loc.T(DifficultyKey(d)),
                Foreground = brush,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
            },
        };
    }

    public static TextBlock Text(string text, string style = "Body")
        => new() { Text = text, Style = (Style)System.Windows.Application.Current.FindResource(style) };

    /// <summary>The three difficulty buttons under the question card. Easy=1, Medium=2, Hard=3, like the shortcuts.</summary>
    public static UniformGrid RateButtons(Difficulty? current, Action<Difficulty> onRate)
    {
        // The negative side margins offset the spacing around each button so the row lines up with
        // the card edges.
        var grid = new UniformGrid { Columns = 3, Margin = new Thickness(-3, 0, -3, 0) };
        // Counts 1, 2, 3 in step with the Easy, Medium, Hard order, matching the page's D1 to D3
        // keys.
        var shortcut = 1;
        foreach (var d in new[] { Difficulty.Easy, Difficulty.Medium, Difficulty.Hard })
        {
            var brush = DifficultyBrush(d);
            // A null current leaves every button outlined; the matching one is drawn filled.
            var selected = current == d;
            var button = new Button
            {
                Style = (Style)System.Windows.Application.Current.FindResource("RateButton"),
                Foreground = selected ? Brush("RfOnAccent") : brush,
                Background = selected ? brush : Brushes.Transparent,
                BorderBrush = brush,
                Content = new TextBlock { Text = $"{Loc.T(DifficultyKey(d))}  ·  {shortcut}" },
                ToolTip = shortcut.ToString(CultureInfo.InvariantCulture),
            };
            var rating = d;
            button.Click += (_, _) => onRate(rating);
            grid.Children.Add(button);
            shortcut++;
        }
        return grid;
    }

    public static string DueText(Shot shot)
    {
        // Days are counted from the current UTC time in milliseconds.
        var days = Scheduler.DaysUntilDue(shot, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var when = days switch
        {
            0 => Loc.T("viewer.today"),
            1 => Loc.T("viewer.tomorrow"),
            _ => Loc.F("viewer.inDays", days),
        };
        var text = Loc.F("viewer.next", when);
        // The review count is appended only after at least one review.
        return shot.Reviews > 0 ? text + " · " + Loc.F("viewer.reviewed", shot.Reviews) : text;
    }

    /// <summary>Renders note text as a panel. A line that starts with # is a heading.</summary>
    public static StackPanel NoteText(string body, double fontSize = 15)
    {
        var panel = new StackPanel();
        var paragraph = new List<string>();

        // Emits the collected paragraph lines as one block, joined by newlines, and empties the
        // buffer; it does nothing when the buffer is empty.
        void Flush()
        {
            if (paragraph.Count == 0)
            {
                return;
            }
            panel.Children.Add(Line(string.Join("\n", paragraph), fontSize, FontWeights.Normal, new Thickness(0, 0, 0, 10)));
            paragraph.Clear();
        }

        // Carriage returns are dropped so CRLF and LF text split the same way, and a null body
        // renders as an empty panel.
        foreach (var raw in (body ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.Trim();

            // A blank or whitespace-only line ends the current paragraph.
            if (trimmed.Length == 0)
            {
                Flush();
                continue;
            }

            // All leading # characters must be followed by a space, so "## Intro" becomes a
            // heading "Intro" at fontSize + 4, while "#tag" stays in the paragraph.
            if (trimmed.StartsWith('#') && trimmed.TrimStart('#').StartsWith(' '))
            {
                Flush();
                panel.Children.Add(Line(trimmed.TrimStart('#').Trim(), fontSize + 4, FontWeights.Bold, new Thickness(0, 4, 0, 8)));
                continue;
            }

            // A bullet needs its marker, a space and at least one more character, for example "-
            // milk" becomes the item "milk".
            if (trimmed.Length > 2 && (trimmed.StartsWith("- ") || trimmed.StartsWith("* ") || trimmed.StartsWith("• ")))
            {
                Flush();
                var item = Line(trimmed[2..].Trim(), fontSize, FontWeights.Normal, new Thickness(0));
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = Brush("RfAccent"),
                    Margin = new Thickness(2, fontSize * 0.62, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // Copying the item's direction mirrors the left dock, so in right-to-left text the
                // dot sits on the right.
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 5), FlowDirection = item.FlowDirection };
                DockPanel.SetDock(dot, Dock.Left);
                row.Children.Add(dot);
                row.Children.Add(item);
                panel.Children.Add(row);
                continue;
            }

            // Paragraph lines keep their leading spaces; only trailing whitespace is trimmed.
            paragraph.Add(line);
        }
        Flush();
        return panel;
    }

    private static TextBlock Line(string text, double size, FontWeight weight, Thickness margin)
    {
        // The first letter decides direction: U+0590 to U+08FF covers the Hebrew, Arabic and
        // nearby script blocks; text without letters yields '\0' and stays left to right.
        var rightToLeft = text.FirstOrDefault(char.IsLetter) is >= (char)0x0590 and <= (char)0x08FF;
        var block = new TextBlock
        {
            FontSize = size,
            FontWeight = weight,
            LineHeight = size * 1.6,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("RfText"),
            FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Left,
            Margin = margin,
        };
        AddMarked(block, text);
        return block;
    }

    // Marker colours: deep yellow behind dark text.
    static readonly Brush Marker = Frozen(Color.FromRgb(0xF5, 0xCF, 0x3A));
    static readonly Brush MarkerText = Frozen(Color.FromRgb(0x1A, 0x15, 0x05));

    public static Brush MarkerBrush => Marker;
    public static Brush MarkerTextBrush => MarkerText;

    static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes cannot change, so these shared static instances can be reused across
        // every run and thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Takes Unix epoch milliseconds and formats them in local time using the app's culture; "g" is
    /// the general short date and time pattern.
    /// </summary>
    public static string Date(long ms, string format = "g") =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString(format, Strings.Culture);

    /// <summary>Adds text to a TextBlock, turning ==marked== stretches into highlighted runs.</summary>
    public static void AddMarked(TextBlock block, string text)
    {
        // Each part becomes its own run, and only parts flagged as marked get the marker colours.
        foreach (var (part, marked) in NoteMarks.Split(text))
        {
            var run = new System.Windows.Documents.Run(part);
            if (marked)
            {
                run.Background = Marker;
                run.Foreground = MarkerText;
            }
            block.Inlines.Add(run);
        }
    }
}
