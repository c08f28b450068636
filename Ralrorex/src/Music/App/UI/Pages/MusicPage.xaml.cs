/*
 * Drives a song-making page: the constructor fills the style chips and the model-size list and
 * wires player, timer and lyric-writer events, while Refresh redraws the track list, model levels,
 * engine line and lyric-writer line. OnMake checks the style and tempo, offers a one-time download
 * when the engine or chosen model is missing, runs MusicModule.MakeAsync off the UI thread, then
 * plays the first listed track. The _cts field marks a song in progress: while it is set, a second
 * make is refused and the close-engine button stays disabled. Playback goes through one
 * MediaPlayer, and _playing points at the single row marked as playing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ralrorex.Music.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Models;
using Ralrorex.Shell;

namespace Ralrorex.Music.App.UI.Pages;

/// <summary>
/// Make songs: describe a style, write lyrics (or go instrumental), then listen to the results.
/// </summary>
public partial class MusicPage : UserControl, IRefreshable
{
    /// <summary>Ready styles.</summary>
    static readonly string[] Styles =
    [
        "Arabic pop, oud, darbuka, warm male voice, romantic",
        "Syrian dabke, mijwiz, energetic, wedding",
        "emotional Arabic ballad, piano and strings, female voice",
        "lofi hip hop, chill, soft piano, rain, instrumental",
        "cinematic orchestral, epic, drums, choir",
        "upbeat pop, catchy, summer, female voice",
        "German Schlager, accordion, happy",
        "acoustic guitar, calm, indie folk",
    ];

    /// <summary>
    /// The row now playing, or null; StopPlaying clears it and ShowTracks moves it onto the
    /// matching row when the list is rebuilt.
    /// </summary>
    TrackRow? _playing;
    /// <summary>
    /// Non-null only while OnMake runs; OnCancel cancels it and ShowEngine reads it.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// True during construction, so OnLevelChanged ignores the selection the constructor makes and
    /// doesn't write it back to settings.
    /// </summary>
    bool _loading;
    readonly System.Windows.Media.MediaPlayer _player = new();
    /// <summary>
    /// Refreshes the engine line every 3 seconds between Loaded and Unloaded.
    /// </summary>
    readonly DispatcherTimer _engineTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>One song row in the list.</summary>
    sealed class TrackRow(Track track) : ObservableObject
    {
        private bool _playing;
        private bool _lyricsShown;

        /// <summary>the song the row stands for.
        /// </summary>
        public Track Track { get; } = track;
        /// <summary>its title.</summary>
        public string Title => Track.Title;

        /// <summary>Left-to-right or right-to-left per the song’s text (Arabic lyrics → RTL).
        /// </summary>
        public System.Windows.FlowDirection Direction => Ralrorex.Image.App.UI.ImageUi.DirectionOf(Track.Title + " " + Track.Lyrics);
        /// <summary>length, tempo, key and when — one quiet line under the title.
        /// </summary>
        public string Details
        {
            get
            {
                // Example: Seconds 125.7 casts to 125 and shows as 2:05; the BPM follows only when
                // positive, and the key only when set.
                var parts = new List<string>
                {
                    $"{(int)Track.Seconds / 60}:{(int)Track.Seconds % 60:00}",
                };
                if (Track.Bpm > 0) parts.Add($"{Track.Bpm:0} BPM");
                if (Track.Key.Length > 0) parts.Add(Track.Key);
                // Empty lyrics show as "instrumental"; otherwise the track's language is shown.
                parts.Add(Track.Lyrics.Length == 0 ? "instrumental" : Track.Language);
                parts.Add(Track.Created.ToString("g", CultureInfo.CurrentCulture));
                // Empty parts, such as a blank language, are dropped before joining, and the style
                // goes on a second line.
                return string.Join(" · ", parts.Where(p => p.Length > 0)) + "\n" + Track.Style;
            }
        }

        /// <summary>is this song the one playing right now?
        /// </summary>
        public bool Playing
        {
            get => _playing;
            set
            {
                // PlayText is computed from Playing, so its change is raised here too; without it
                // the button label would keep its old text.
                Set(ref _playing, value);
                OnPropertyChanged(nameof(PlayText));
            }
        }

        /// <summary>“■ Stop” while it’s the current track, otherwise “▶ Play”.
        /// </summary>
        public string PlayText => Playing ? "■ Stop" : "▶ Play";

        /// <summary>are the song’s lyrics shown under its name?
        /// </summary>
        public bool LyricsShown
        {
            get => _lyricsShown;
            // A track with no lyrics can never be marked as showing them, because setting true on
            // it stores false.
            set => Set(ref _lyricsShown, value && Track.Lyrics.Length > 0);
        }
    }

    /// <summary>Music.
    /// </summary>
    public MusicPage()
    {
        InitializeComponent();
        _loading = true;
        Root.DataContext = MusicModule.Settings;
        foreach (var style in Styles)
        {
            // Each chip shows the text before the first comma, keeps the full style as its
            // tooltip, and puts the whole style into StyleBox when clicked.
            var chip = new Button
            {
                Content = style.Split(',')[0],
                ToolTip = style,
                Style = (Style)FindResource("PlainButton"),
                Margin = new Thickness(0, 0, 6, 6),
                Tag = style,
            };
            chip.Click += (_, _) => StyleBox.Text = style;
            StyleChips.Children.Add(chip);
        }

        foreach (var level in MusicModels.All)
        {
            LevelBox.Items.Add(new ComboBoxItem { Content = level.Name, Tag = level.Id });
        }

        // Items carry the model id in Tag, so this path lets the saved id select the matching
        // item.
        LevelBox.SelectedValuePath = "Tag";
        LevelBox.SelectedValue = MusicModule.Settings.Model;

        ShowLength();
        // When a track finishes by itself, its row is unmarked and the player is closed.
        _player.MediaEnded += (_, _) => StopPlaying();
        // Choosing an online model saves it as the lyric writer and refreshes the line that names
        // it.
        OnlineBox.Chosen += reference =>
        {
            MusicModule.Settings.LyricsModel = reference;
            ShowLyricsModel();
        };
        _engineTimer.Tick += (_, _) => ShowEngine();
        Loaded += (_, _) => _engineTimer.Start();
        // Leaving the page stops the polling and any playback.
        Unloaded += (_, _) =>
        {
            _engineTimer.Stop();
            StopPlaying();
        };
        _loading = false;
    }

    /// <inheritdoc/>
    public void Refresh()
    {
        ShowTracks();
        ShowLevels();
        ShowEngine();
        // An empty saved model means the automatic writer, so the box is given no reference.
        OnlineBox.Reference = MusicModule.Settings.LyricsModel.Length > 0 ? MusicModule.Settings.LyricsModel : null;
        ShowLyricsModel();
    }

    void ShowLevels()
    {
        // Anonymous rows for binding; a model that isn't installed shows the bytes it still needs.
        LevelList.ItemsSource = MusicModels.All.Select(m => new
        {
            m.Name,
            About = PackStore.FormatSize(m.ApproxBytes) + " · " + m.Description,
            State = MusicModule.ModelInstalled(m) ? "Installed" : "Downloads with the first song (" + PackStore.FormatSize(MusicModule.MissingBytes(m)) + ")",
        }).ToList();
    }

    /// <summary>one line about the engine — not downloaded, open or closed.
    /// </summary>
    void ShowEngine()
    {
        EngineText.Text = !MusicModule.EngineInstalled
            ? "Engine: not downloaded yet."
            : MusicModule.EngineRunning
                ? "Engine: open (holding the models in memory)."
                : "Engine: closed — no memory used.";
        // Closing the engine is allowed only while it runs and no song is being made.
        CloseEngineButton.IsEnabled = MusicModule.EngineRunning && _cts is null;
    }

    /// <summary>the selected online or automatic lyric writer.
    /// </summary>
    void ShowLyricsModel()
    {
        // A non-null problem replaces the writer's name in the line.
        var (_, name, problem) = MusicModule.TextModel();
        LyricsModelText.Text = problem is null ? "Lyrics are written by: " + name : "Lyrics: " + problem;
    }

    /// <summary>The song list, playing one kept.
    /// </summary>
    void ShowTracks()
    {
        List<TrackRow> rows;
        // Copies the list while holding its lock, and drops tracks whose files no longer exist.
        lock (MusicModule.Tracks)
        {
            rows = MusicModule.Tracks
                .Where(t => File.Exists(t.Path))
                .Select(t => new TrackRow(t))
                .ToList();
        }

        // The rebuilt list holds new row objects, so the playing mark is carried over by matching
        // file path.
        if (_playing is not null)
        {
            var same = rows.FirstOrDefault(r => r.Track.Path == _playing.Track.Path);
            if (same is not null)
            {
                same.Playing = true;
                _playing = same;
            }
        }

        TrackList.ItemsSource = rows;
        NoTracks.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>a typed right-to-left language → right-to-left box.
    /// </summary>
    void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Sets the box's direction from its own text, so Arabic lyrics flip to right-to-left as
        // they are typed.
        if (sender is TextBox box) box.FlowDirection = Ralrorex.Image.App.UI.ImageUi.DirectionOf(box.Text);
    }

    /// <summary>No vocals → no lyrics needed.
    /// </summary>
    void OnInstrumental(object sender, RoutedEventArgs e)
    {
        var instrumental = InstrumentalBox.IsChecked == true;
        // Instrumental songs need no topic or lyrics, so those three controls are disabled
        // together.
        TopicBox.IsEnabled = LyricsButton.IsEnabled = LyricsBox.IsEnabled = !instrumental;
    }

    /// <summary>The length slider moved.
    /// </summary>
    void OnLengthChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ShowLength();

    /// <summary>The length as m:ss.
    /// </summary>
    void ShowLength()
    {
        if (LengthText is null || !MusicModule.IsRunning) return;
        var seconds = MusicModule.Settings.Seconds;
        // Example: 125 seconds shows as "Length: 2:05".
        LengthText.Text = $"Length: {seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>A model size chosen.
    /// </summary>
    void OnLevelChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the constructor's own selection and any item without a string id.
        if (_loading || LevelBox.SelectedValue is not string id) return;
        MusicModule.Settings.Model = id;
    }

    /// <summary>the Write button — lyrics from the topic, in the song’s style.
    /// </summary>
    async void OnWriteLyrics(object sender, RoutedEventArgs e)
    {
        var topic = TopicBox.Text.Trim();
        if (topic.Length == 0)
        {
            StatusText.Text = UiText.T("Write in a few words what the song is about first.");
            TopicBox.Focus();
            return;
        }

        LyricsButton.IsEnabled = false;
        StatusText.Text = UiText.T("Writing lyrics…");
        try
        {
            // Passes no cancellation, so the Cancel button doesn't stop lyric writing.
            LyricsBox.Text = await MusicModule.WriteLyricsAsync(topic, StyleBox.Text, CancellationToken.None);
            StatusText.Text = UiText.T("Lyrics written — change anything you like, then make the song.");
        }
        catch (Exception ex)
        {
            Log.Warn("Music: writing lyrics failed", ex);
            StatusText.Text = "Writing lyrics failed: " + ex.Message;
        }
        finally
        {
            // Re-enables the button only if the song is not instrumental, because the checkbox may
            // have changed while waiting.
            LyricsButton.IsEnabled = InstrumentalBox.IsChecked != true;
        }
    }

    /// <summary>OnMake.
    /// </summary>
    async void OnMake(object sender, RoutedEventArgs e)
    {
        if (_cts is not null) return; // one song at a time

        var style = StyleBox.Text.Trim();
        if (style.Length == 0)
        {
            StatusText.Text = UiText.T("Describe the style first (or pick one of the examples).");
            StyleBox.Focus();
            return;
        }
        int bpm = 0;
        // An empty tempo stays 0; otherwise it must parse as an invariant-culture integer from 40
        // to 220, so "120" passes while "30" or "12a" stop here.
        if (BpmBox.Text.Trim().Length > 0 && (!int.TryParse(BpmBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out bpm) || bpm is < 40 or > 220))
        {
            StatusText.Text = UiText.T("The tempo is a number from 40 to 220 (or empty).");
            return;
        }

        var level = MusicModels.Find(MusicModule.Settings.Model);
        // Set before the try so that the finally always disposes and clears it, including when the
        // download is declined and the method returns.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            if (!MusicModule.EngineInstalled || !MusicModule.ModelInstalled(level))
            {
                var missing = MusicModule.MissingBytes(level);
                if (RalrorexDialog.Show(Window.GetWindow(this),
                        $"Music needs a one-time download of {PackStore.FormatSize(missing)} (the engine and the {level.Name} models).\n\nDownload now?",
                        "Ralrorex — Music", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                    != MessageBoxResult.OK) return;

                DownloadProgress.Visibility = Visibility.Visible;
                StatusText.Text = "Downloading " + PackStore.FormatSize(missing) + "…";
                // Created on the UI thread, so its callbacks run there. Example: 50 MB of 200 MB
                // gives 0.25, and a zero total gives 0.
                var progress = new Progress<(long Got, long Total)>(p =>
                {
                    DownloadProgress.Value = p.Total > 0 ? (double)p.Got / p.Total : 0;
                    StatusText.Text = "Downloading… " + PackStore.FormatSize(p.Got) + " of " + PackStore.FormatSize(p.Total);
                });
                // Task.Run keeps the download off the UI thread.
                await Task.Run(() => MusicModule.InstallAsync(level, progress, _cts.Token));
                DownloadProgress.Visibility = Visibility.Collapsed;
                ShowLevels();
            }

            // The version count is the selected index plus one, so the first entry asks for one
            // version.
            var song = new SongRequest(
                style,
                LyricsBox.Text,
                InstrumentalBox.IsChecked == true,
                MusicModule.Settings.Language,
                MusicModule.Settings.Seconds,
                bpm,
                -1L,
                VersionsBox.SelectedIndex + 1);

            // Timed, so the status line can tell how long the song took.
            var sw = Stopwatch.StartNew();
            // MakeAsync runs on a pool thread, so status text is posted back through the
            // Dispatcher.
            var made = await Task.Run(() => MusicModule.MakeAsync(song,
                s => Dispatcher.BeginInvoke(() => StatusText.Text = s), _cts.Token));
            // Example: 42.6 seconds shows as "Ready in 43 s", followed by the made titles.
            StatusText.Text = $"Ready in {sw.Elapsed.TotalSeconds:0} s: {string.Join(", ", made.Select(t => t.Title))}.";
            ShowTracks();

            // Start playing the first song in the list right away.
            if (TrackList.ItemsSource is List<TrackRow> rows && rows.Count > 0) Play(rows[0]);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            Log.Error("Music: making the song failed", ex);
            StatusText.Text = ex.Message;
        }
        finally
        {
            // Runs on every exit: it frees the token source so another song can start, and
            // ShowEngine then re-enables the close-engine button.
            DownloadProgress.Visibility = Visibility.Collapsed;
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
            ShowEngine();
        }
    }

    /// <summary>OnCancel.
    /// </summary>
    void OnCancel(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>SetBusy.
    /// </summary>
    void SetBusy(bool busy)
    {
        MakeButton.IsEnabled = !busy;
        // The cancel button and the progress indicator show only while busy.
        CancelButton.Visibility = Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>OnPlay.
    /// </summary>
    void OnPlay(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its row; clicking a row that is playing stops it instead.
        if ((sender as Button)?.Tag is not TrackRow row) return;
        if (row.Playing) StopPlaying();
        else Play(row);
    }

    /// <summary>Play.
    /// </summary>
    void Play(TrackRow row)
    {
        // Stops first, so at most one row is ever marked as playing.
        StopPlaying();
        _player.Open(new Uri(row.Track.Path));
        _player.Play();
        row.Playing = true;
        _playing = row;
    }

    /// <summary>Stop the current track.
    /// </summary>
    void StopPlaying()
    {
        // Close also releases the opened file, not only the sound.
        _player.Stop();
        _player.Close();
        if (_playing is not null)
        {
            _playing.Playing = false;
            _playing = null;
        }
    }

    /// <summary>OnShowLyrics.
    /// </summary>
    void OnShowLyrics(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is TrackRow row) row.LyricsShown = !row.LyricsShown;
    }

    /// <summary>Another of its kind.
    /// </summary>
    void OnAgain(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not TrackRow row) return;
        StyleBox.Text = row.Track.Style;
        LyricsBox.Text = row.Track.Lyrics;
        // Empty lyrics tick the instrumental box, matching how Details labels such a track.
        InstrumentalBox.IsChecked = row.Track.Lyrics.Length == 0;
        StatusText.Text = UiText.T("Style and lyrics filled in — change them, or make another version.");
    }

    /// <summary>the 🗑 on a song — asks first.
    /// </summary>
    void OnDeleteTrack(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not TrackRow row) return;
        if (RalrorexDialog.Show(Window.GetWindow(this), "Delete \"" + row.Track.Title + "\"?", "Ralrorex — Music", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Stops first, so the player lets go of the file and no deleted row stays marked as
        // playing.
        if (_playing == row) StopPlaying();
        MusicModule.Forget(row.Track, true);
        ShowTracks();
    }

    /// <summary>The songs folder.
    /// </summary>
    void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Created first so Explorer has a folder to open even before any song exists.
        Directory.CreateDirectory(MusicModule.SongsFolder);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + MusicModule.SongsFolder + "\"") { UseShellExecute = true });
    }

    /// <summary>closes the engine to free its memory.
    /// </summary>
    void OnCloseEngine(object sender, RoutedEventArgs e)
    {
        // Refreshes the line immediately rather than waiting for the next timer tick.
        MusicModule.StopEngine();
        ShowEngine();
    }

    /// <summary>back to the automatic lyric writer.
    /// </summary>
    void OnAutomaticModel(object sender, RoutedEventArgs e)
    {
        // An empty model string stands for the automatic writer, as Refresh also reads it.
        MusicModule.Settings.LyricsModel = string.Empty;
        OnlineBox.Reference = null;
        ShowLyricsModel();
    }
}
