/*
 * Takes one video, chosen in a dialog or dropped on the page, and turns it into short clips.
 * OnFind runs ClipMaker.PrepareAsync and then FindAsync off the UI thread, and lists the
 * candidates as ticked rows. OnMake renders the ticked rows into a folder beside the video and
 * writes a text file of titles and hashtags there. While a run is in progress, _cts is non-null,
 * which blocks choosing a video, finding or making and lets Cancel stop the run. Make needs the
 * _source that Find produces, so Find must run first for each video.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Image.App.UI;
using Ralrorex.Shared;
using Ralrorex.Shell;
using UiText = Ralrorex.Shared.Localization.UiText;
using Ralrorex.Media.App.Services;
using Ralrorex.Media.Core;

namespace Ralrorex.Media.App.UI.Pages;

/// <summary>Turns a finished video into the short clips worth posting: finds the moments, shows them, makes them.</summary>
public partial class ClipsPage : UserControl, IRefreshable
{
    /// <summary>The video formats offered in the file dialog and accepted when dropped.</summary>
    private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".mov", ".webm", ".avi", ".m4v", ".wmv", ".flv", ".ts"];

    private string? _video;
    private ClipSource? _source;
    private string? _outputFolder;
    /// <summary>
    /// Set when a find or make starts and cleared in its finally block, so a non-null value means a
    /// run is in progress.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Rows in the order found; a row's index plus one is the number its clip is rendered with.
    /// </summary>
    private List<ClipRow> _rows = [];

    public ClipsPage()
    {
        InitializeComponent();
        // Controls under Root bind to the same settings object that OnFind and OnMake read clip
        // options from.
        Root.DataContext = MediaModule.Settings;
    }

    /// <summary>Nothing here listens to the rest of the app, so being switched to needs nothing.</summary>
    public void Refresh()
    {
    }

    private void OnChoose(object sender, RoutedEventArgs e)
    {
        // ".mp4" becomes "*.mp4", and the joined list gives a filter like "Videos
        // (*.mp4;*.mkv;…)|*.mp4;*.mkv;…".
        var extensions = string.Join(";", VideoExtensions.Select(x => "*" + x));
        var dlg = new OpenFileDialog
        {
            Title = UiText.T("Choose a video"),
            Filter = "Videos (" + extensions + ")|" + extensions,
        };

        // ShowDialog returns a nullable bool, so comparing with true also treats a closed dialog
        // as no choice.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            SetVideo(dlg.FileName);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for file drops; marking the event handled keeps the control's
        // default handling out.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
            return;
        // Path.GetExtension keeps the dot and is lowercased, so "Talk.MP4" matches ".mp4"; only
        // the first video in a drop is used, and a drop with none is ignored.
        var video = files.FirstOrDefault(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        if (video != null)
            SetVideo(video);
    }

    /// <summary>A different video means everything found so far is of that one and no longer applies.</summary>
    private void SetVideo(string path)
    {
        // Refused during a run, so the running job's source and rows are not swapped under it.
        if (_cts != null)
            return;
        _video = path;
        _source = null;
        _rows = [];
        ClipList.ItemsSource = null;
        ClipsCard.Visibility = Visibility.Collapsed;
        // Integer division gives whole decimal megabytes: 2,500,000 bytes shows as 2 MB.
        VideoText.Text = $"{Path.GetFileName(path)}  ·  {new FileInfo(path).Length / 1_000_000} MB";
        StatusText.Text = UiText.T("Choose the options and click Find the best moments.");
    }

    private async void OnFind(object sender, RoutedEventArgs e)
    {
        if (_video == null)
        {
            StatusText.Text = UiText.T("Choose a video first.");
            return;
        }

        if (_cts != null)
            return;
        _cts = new CancellationTokenSource();
        SetBusy(true);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Progress<T> created here posts its callbacks back to the UI thread, so the handler
            // may touch controls while the work runs in Task.Run.
            var progress = new Progress<(double Amount, string Status)>(p =>
            {
                Progress.IsIndeterminate = false;
                Progress.Value = p.Amount;
                StatusText.Text = p.Status;
            });

            // Kept in the field because OnMake renders from the same prepared source.
            _source = await Task.Run(() => ClipMaker.PrepareAsync(_video, progress, _cts.Token));
            VideoText.Text = $"{Path.GetFileName(_video)}  ·  {_source.Width}×{_source.Height}  ·  " +
                             $"{ClipFinder.Stamp(_source.Duration)}  ·  language: {_source.Language ?? "?"}";

            // From here on the single progress bar is for the thinking, which has no measure of its own.
            Progress.IsIndeterminate = true;
            var settings = MediaModule.Settings;
            // Only these four language codes pass true; OnMake computes the flag the same way, so
            // finding and making get matching options.
            var options = settings.ClipOptions(_source.Language is "ar" or "fa" or "ur" or "he");
            var (clips, report) = await Task.Run(() => ClipMaker.FindAsync(
                _source, options, settings.ClipLanguage,
                new Progress<string>(s => StatusText.Text = s), _cts.Token));

            // Each row pairs its clip with the transcript words between the clip's start and end,
            // joined by spaces.
            _rows = clips.Select(c => new ClipRow(c, string.Join(" ",
                ClipCaptions.Words(_source.Segments, c.Start, c.End).Select(w => w.Text)))).ToList();
            ClipList.ItemsSource = _rows;
            // An empty result hides the card rather than showing an empty list.
            ClipsCard.Visibility = _rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = _rows.Count == 0
                ? "No moments of the chosen length were found. Try another length."
                : $"{_rows.Count} moments found in {stopwatch.Elapsed.TotalSeconds:0} s. {report} " +
                  "Untick the ones you do not want, then make the clips.";
        }
        catch (OperationCanceledException)
        {
            // Reached when OnCancel cancels the token during preparing or finding.
            StatusText.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            Log.Error("Clips: finding moments failed", ex);
            StatusText.Text = ex.Message;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the page is never left busy and
            // a new run can start.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    private async void OnMake(object sender, RoutedEventArgs e)
    {
        if (_source == null || _video == null || _cts != null)
            return;
        // Keeps the order of _rows, so clips are made and listed in the order they were found.
        var chosen = _rows.Where(r => r.Selected).ToList();
        if (chosen.Count == 0)
        {
            StatusText.Text = UiText.T("Tick at least one moment.");
            return;
        }

        // Stored so OnOpenFolder can open the same folder afterwards.
        _outputFolder = OutputFolder(_video);
        _cts = new CancellationTokenSource();
        SetBusy(true);
        var settings = MediaModule.Settings;
        var options = settings.ClipOptions(_source.Language is "ar" or "fa" or "ur" or "he");
        var stopwatch = Stopwatch.StartNew();
        var made = 0;

        try
        {
            for (var i = 0; i < chosen.Count; i++)
            {
                var row = chosen[i];
                Progress.IsIndeterminate = false;
                // With four chosen clips the bar reads 0, 0.25, 0.5 and 0.75 before each one, then
                // 1 once the loop ends.
                Progress.Value = (double)i / chosen.Count;
                row.State = "making…";
                // The position in the full list, not among the ticked rows: if only rows 2 and 5
                // are ticked, RenderAsync gets 2 and 5.
                var number = _rows.IndexOf(row) + 1;

                try
                {
                    var path = await Task.Run(() => ClipMaker.RenderAsync(_source, row.Clip, options, _outputFolder!, number,
                        new Progress<string>(s => StatusText.Text = $"Clip {i + 1} of {chosen.Count}: {s}"), _cts.Token));
                    row.State = "✓ " + Path.GetFileName(path);
                    made++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error("Clips: making a clip failed", ex);
                    row.State = "failed";
                    StatusText.Text = ex.Message;
                }
            }

            // Lists every chosen row, whether or not it was made, and is written as UTF-8 with a
            // byte order mark.
            await File.WriteAllTextAsync(Path.Combine(_outputFolder!, "Titles and hashtags.txt"), PostingText(chosen), new UTF8Encoding(true));
            Progress.Value = 1;
            StatusText.Text = $"{made} of {chosen.Count} clips made in {stopwatch.Elapsed.TotalMinutes:0.0} min — " +
                              $"in \"{_outputFolder}\". Titles and hashtags are in a text file there.";
            // The folder button is enabled only when at least one clip exists to look at.
            OpenButton.IsEnabled = made > 0;
        }
        catch (OperationCanceledException)
        {
            // A stop during rendering skips the titles file.
            StatusText.Text = $"Stopped after {made} clips.";
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>What to paste under each clip, with the hashtags on their own line underneath.</summary>
    private static string PostingText(IEnumerable<ClipRow> rows)
    {
        var text = new StringBuilder();
        foreach (var row in rows)
        {
            // Each entry is the times line, then the title, then the hashtags if there are any,
            // then a blank line.
            text.Append(row.Times).Append('\n').Append(row.Title).Append('\n');
            if (row.Clip.Hashtags.Length > 0)
                text.Append(row.Clip.Hashtags).Append('\n');
            _ = text.Append('\n');
        }

        return text.ToString();
    }

    /// <summary>Next to the video, where its results already belong, with a writable fallback if it's read-only.</summary>
    private static string OutputFolder(string video)
    {
        // "Talk.mp4" in some folder gives a "Talk shorts" folder beside it.
        var name = Path.GetFileNameWithoutExtension(video) + " shorts";
        var folder = Path.Combine(Path.GetDirectoryName(video)!, name);

        try
        {
            // Creating or finding the folder does not prove it can be written to, so a uniquely
            // named empty file is written and deleted as a test.
            _ = Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, $".ralrorex-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return folder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The fallback keeps the same folder name under the user's Videos folder and is
            // returned without being created or tested here.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ralrorex Shorts", name);
        }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Only opens a folder that exists; the quotes keep a path with spaces as one argument.
        if (_outputFolder != null && Directory.Exists(_outputFolder))
            _ = Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _outputFolder + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Does nothing when no run is in progress.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusy(bool busy)
    {
        // Both actions stay disabled for the whole run, and Cancel and the bar are shown only
        // then; the bar stays indeterminate until the first report arrives.
        FindButton.IsEnabled = MakeButton.IsEnabled = !busy;
        CancelButton.Visibility = Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = busy;
        Progress.Value = 0;
    }

    /// <summary>
    /// One candidate as the list shows it, carrying the tick and the per-clip status that OnMake
    /// writes.
    /// </summary>
    private sealed class ClipRow(ClipCandidate clip, string words) : ObservableObject
    {
        /// <summary>
        /// Starts ticked, so every moment is made unless the user unticks it.
        /// </summary>
        private bool _selected = true;
        private string _state = string.Empty;

        public ClipCandidate Clip => clip;
        /// <summary>
        /// An empty title shows as "Moment", both in the list and in the titles file.
        /// </summary>
        public string Title => clip.Title.Length > 0 ? clip.Title : "Moment";
        /// <summary>
        /// Reads like "start – end  ·  35 s  ·  score 8/10", followed by the hashtags when the clip
        /// has any.
        /// </summary>
        public string Times => $"{ClipFinder.Stamp(clip.Start)} – {ClipFinder.Stamp(clip.End)}  ·  " +
                               $"{clip.Length.TotalSeconds:0} s  ·  score {clip.Score}/10" +
                               (clip.Hashtags.Length > 0 ? "  ·  " + clip.Hashtags : string.Empty);
        public string Reason => clip.Reason;

        /// <summary>What is said during the moment, which is usually what decides whether it is worth keeping.</summary>
        public string Words => words.Length <= 220 ? words : words[..220] + "…";

        /// <summary>RTL for Arabic and the other scripts, so the title and the words read from the right.</summary>
        public FlowDirection Direction => ImageUi.DirectionOf(Title + " " + words);

        /// <summary>
        /// Changes go through Set, which is how ticks reach the rows that OnMake filters.
        /// </summary>
        public bool Selected { get => _selected; set => Set(ref _selected, value); }
        public string State { get => _state; set => Set(ref _state, value); }
    }
}
