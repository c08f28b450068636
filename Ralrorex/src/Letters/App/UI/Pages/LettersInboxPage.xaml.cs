/*
 * Shows the store's letters as a filtered list with a card of upcoming deadlines, and brings in
 * new letters from a file dialog, the clipboard, a drag-and-drop or a Snap capture. Refresh reads
 * the store, applies the three-way filter, maps each letter to a LetterRow and each future
 * deadline to a DeadlineRow, and sets counts and visibility. Each import goes through
 * LettersModule and then calls Refresh, and the store's Changed event triggers Refresh as well.
 */
using Ralrorex.Letters.App.Services;
using Ralrorex.Letters.Core;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Ralrorex.Letters.App.UI.Pages;

/// <summary>One row of the letters list — built before binding, not shaped inside the XAML.</summary>
internal sealed record LetterRow(Letter Letter, string Title, string Meta, string Summary, string State, System.Windows.Media.Brush StateBrush);

/// <summary>
/// Row for the deadlines card: When is already worded relative to today, and Brush reflects how
/// many days are left.
/// </summary>
internal sealed record DeadlineRow(Letter Letter, string When, string Text, System.Windows.Media.Brush Brush);

/// <summary>Ralrorex Letters: the full list of letters and deadlines — filter, search and bring in new ones.</summary>
public partial class LettersInboxPage : UserControl, IRefreshable
{
    public LettersInboxPage()
    {
        InitializeComponent();
        // The lambda runs Refresh through the dispatcher, so the work happens on the UI thread,
        // and it skips the rebuild while the page is not visible.
        LettersModule.Store.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible) Refresh(); });
    }

    /// Rebuilds the rows from the store.
    public void Refresh()
    {
        // The named elements are null until InitializeComponent has created them, so a call that
        // arrives earlier, such as a filter event during XAML load, does nothing.
        if (LetterList == null) return;

        var model = LetterAssistant.Model();
        ModelHint.Text = model.Problem ?? string.Empty;
        ModelHint.Visibility = model.Problem == null ? Visibility.Collapsed : Visibility.Visible;

        var today = DateOnly.FromDateTime(DateTime.Today);
        var all = LettersModule.Store.All();
        // All takes precedence over Done. When neither is checked, every letter that is not Done
        // is shown, including Analysing and Failed ones.
        var shown = all.Where(l =>
            AllFilter.IsChecked == true ? true :
            DoneFilter.IsChecked == true ? l.Status == LetterStatus.Done :
            l.Status != LetterStatus.Done).ToList();

        LetterList.ItemsSource = shown.Select(l => Row(l, today)).ToList();
        EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Both counts cover every letter in the store, not just the filtered ones.
        CountText.Text = $"{all.Count(l => l.Status != LetterStatus.Done)} to do · {all.Count(l => l.Status == LetterStatus.Done)} done";

        // Only Ready letters contribute deadlines. Undated deadlines and past ones are dropped,
        // and the rest are sorted by date and cut to the nearest six, which may come from the same
        // letter.
        var deadlines = all
            .Where(l => l.Status == LetterStatus.Ready)
            .SelectMany(l => (l.Analysis?.Deadlines ?? []).Where(d => d.Date is { } date && date >= today).Select(d => (Letter: l, Deadline: d)))
            .OrderBy(x => x.Deadline.Date).Take(6).Select(x => Deadline(x.Letter, x.Deadline, today)).ToList();
        DeadlineList.ItemsSource = deadlines;
        DeadlinesCard.Visibility = deadlines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private LetterRow Row(Letter l, DateOnly today)
    {
        // Analysing, Failed and Done set the label directly. Any other status falls back to the
        // analysis urgency, matched exactly against "high" and "low", and a missing analysis or
        // any other value gives "To do". The brush key is then looked up with FindResource.
        var (state, brushKey) = l.Status switch
        {
            LetterStatus.Analysing => ("Working…", "RfAccent"),
            LetterStatus.Failed => ("Problem", "RfDanger"),
            LetterStatus.Done => ("Done", "RfTextMuted"),
            _ => l.Analysis?.Urgency == "high" ? ("Urgent", "RfDanger")
                : l.Analysis?.Urgency == "low" ? ("For information", "RfSuccess")
                : ("To do", "RfWarning"),
        };
        var when = l.Added.ToString("dd.MM.yyyy");
        var deadline = l.NextDeadline(today)?.Date;
        // Null or blank parts are left out, so a blank subject leaves no empty segment. The reply
        // part reads "1 reply" for one reply and "3 replies" for three.
        var meta = string.Join(" · ", new[] { l.Subject, $"added {when}", deadline is { } d ? $"deadline {d:dd.MM.yyyy}" : null, l.Replies.Count > 0 ? $"{l.Replies.Count} repl{(l.Replies.Count == 1 ? "y" : "ies")}" : null }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // The summary falls back to the letter's error text, so a failed letter shows its problem,
        // and otherwise to an empty string.
        return new LetterRow(l, l.Title, meta, l.Analysis?.Summary ?? l.Error ?? string.Empty, state, (System.Windows.Media.Brush)FindResource(brushKey));
    }

    private DeadlineRow Deadline(Letter l, LetterDeadline d, DateOnly today)
    {
        // Date is safe to read because the deadline query passes only dated entries on or after
        // today, which also keeps days at zero or above. For example, 2 days gives "dd.MM. · 2
        // days" with RfDanger, 7 gives RfWarning and 11 gives RfSuccess.
        var days = d.Date!.Value.DayNumber - today.DayNumber;
        var when = days switch { 0 => "Today", 1 => "Tomorrow", _ => $"{d.Date:dd.MM.} · {days} days" };
        var brush = days <= 3 ? "RfDanger" : days <= 10 ? "RfWarning" : "RfSuccess";
        return new DeadlineRow(l, when, $"{l.Title} — {d.What}", (System.Windows.Media.Brush)FindResource(brush));
    }

    private void OnFilter(object sender, RoutedEventArgs e) => Refresh();

    private void OnOpenItem(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The row is a DockPanel / Border, not a button — the Tag carries the letter
        // from both, so neither this nor its child has to be the one that was clicked.
        if ((sender as FrameworkElement)?.Tag is Letter letter) LettersModule.Open(letter);
    }

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The dialog starts in the user's Downloads folder when it exists. Otherwise
        // InitialDirectory stays null and the dialog picks its own start.
        var dialog = new OpenFileDialog { Title = UiText.T("Choose a letter"), Multiselect = true, Filter = "Letters (PDF, photos, text)|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.webp;*.txt|All files (*.*)|*.*", InitialDirectory = profile != null && Directory.Exists(Path.Combine(profile, "Downloads")) ? Path.Combine(profile, "Downloads") : null };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) Import(dialog.FileNames);
    }

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        try
        {
            // An image wins over a file list, which wins over text. The image is encoded to PNG
            // bytes, and text counts only if it exceeds 20 characters after trimming. Any
            // clipboard exception is caught and shown to the user.
            if (System.Windows.Clipboard.ContainsImage() && System.Windows.Clipboard.GetImage() is { } image)
            {
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                using var stream = new System.IO.MemoryStream();
                encoder.Save(stream);
                LettersModule.ImportImage(stream.ToArray());
            }
            else if (System.Windows.Clipboard.ContainsFileDropList())
                Import(System.Windows.Clipboard.GetFileDropList().Cast<string>());
            else if (System.Windows.Clipboard.ContainsText() && System.Windows.Clipboard.GetText().Trim().Length > 20)
                LettersModule.ImportText(System.Windows.Clipboard.GetText());
            else RalrorexDialog.Show(Window.GetWindow(this), "Copy the letter's text, an image of it or the file first.", "Ralrorex Letters");
        }
        catch (Exception ex) { RalrorexDialog.Show(Window.GetWindow(this), "Could not paste: " + ex.Message, "Ralrorex Letters"); }
    }

    /// Screenshots are Snap's job and Snap's settings, not Letters' — so this gives the
    /// user one plain way to take one and says where the result arrives, rather than
    /// Letters growing a second, inferior screenshot tool of its own.
    private void OnSnap(object sender, RoutedEventArgs e)
    {
        if (!Snap.App.SnapModule.IsRunning)
        {
            RalrorexDialog.Show(Window.GetWindow(this), "Turn Snap on under Ralrorex → General to take a screenshot.", "Ralrorex Letters");
            return;
        }

        RalrorexDialog.Show(Window.GetWindow(this),
            "Select the letter on your screen, press Ctrl + C in the Snap overlay to copy it, then click \"Paste text or image\" here.",
            "Ralrorex Letters");
        var window = Window.GetWindow(this);
        // The window is hidden so it is not in the capture. The 250 ms delay gives it time to
        // disappear before SnapNow runs.
        window?.Hide();
        Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(250);
            Snap.App.SnapModule.SnapNow();
            // The screen is captured by now; the window comes back behind the overlay, without
            // taking its focus, for the Paste button.
            if (window is null) return;
            // ShowActivated is restored after Show, so later Show calls on this window activate it
            // as usual.
            window.ShowActivated = false;
            window.Show();
            window.ShowActivated = true;
        });
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted. Marking the event handled keeps the copy cursor from being
        // overridden.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // A drop whose data is not a string array is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) Import(files);
    }

    private void Import(IEnumerable<string> files)
    {
        foreach (var file in files)
        {
            // Each unsupported file raises its own dialog while the others are still imported, and
            // Refresh runs once after the whole batch.
            if (LetterReader.IsSupported(file)) LettersModule.ImportFile(file);
            else RalrorexDialog.Show(Window.GetWindow(this), Path.GetFileName(file) + ": Letters reads PDF files, photos and text files.", "Ralrorex Letters");
        }
        Refresh();
    }
}
