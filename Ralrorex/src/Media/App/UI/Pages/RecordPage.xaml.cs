/*
 * Drives the screen-recording settings page: it starts and stops whole-screen recordings, runs a
 * short test recording, and lets the user download or choose FFmpeg and pick the output folder.
 * Settings are bound through the root DataContext. Labels and buttons are rebuilt from the
 * module's current state by Refresh, which runs whenever the module raises RecordingChanged.
 * ShowEngine is the single place that works out the engine text and the download button's state.
 * The _downloading flag is shared between the download handler and ShowEngine, which keeps the
 * button visible but disabled while a download runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Ralrorex.Media.App.Services;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Media.App.UI.Pages
{
    public partial class RecordPage : UserControl, Ralrorex.Shell.IRefreshable
    {
        /// <summary>
        /// True only while OnDownloadFfmpeg is running. ShowEngine reads it to keep the download
        /// button visible and disabled even after FFmpeg has been found.
        /// </summary>
        private bool _downloading;

        public RecordPage()
        {
            InitializeComponent();
            Root.DataContext = MediaModule.Settings;
            HotkeyBox.Slot = MediaModule.Hotkey;
            // The module event outlives this page, so the handler is detached on Unloaded and
            // attached again on Loaded; otherwise a closed page would keep getting refreshed.
            MediaModule.RecordingChanged += OnChanged;
            Unloaded += (_, _) => MediaModule.RecordingChanged -= OnChanged;
            Loaded += (_, _) =>
            {
                // Removing before adding keeps a single subscription. The constructor has already
                // attached the handler, so the first Loaded would otherwise attach it a second
                // time.
                MediaModule.RecordingChanged -= OnChanged;
                MediaModule.RecordingChanged += OnChanged;
            };
        }

        public void Refresh()
        {
            FolderText.Text = MediaModule.RecordingsFolder;
            // The button doubles as start and stop, so its label follows IsRecording. The test
            // button is disabled while a recording is running.
            ScreenButton.Content = UiText.T(MediaModule.IsRecording ? "■ Stop and save" : "Record the whole screen");
            TestButton.IsEnabled = !MediaModule.IsRecording;
            StatusText.Text = string.Empty;
            HotkeyBox.Refresh();
            ShowEngine();
        }

        private void OnChanged()
        {
            // Queues Refresh on the page's dispatcher without waiting, so the event can be raised
            // from any thread without touching controls off the UI thread.
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void ShowEngine()
        {
            // Called while the page is still being built, before every element is connected.
            if (EngineText == null || MediaModule.Settings == null) return;

            // A non-null result means FFmpeg was located, either at the configured path or through
            // the search in Ffmpeg.Find. Null means none was found, and the text then names only
            // Windows' encoder.
            string found = Ffmpeg.Find(MediaModule.Settings.FfmpegPath);
            string engine = MediaModule.ChooseEngine().Name;
            EngineText.Text = found != null
                ? $"FFmpeg: {found}\nRecordings use {(engine == "FFmpeg" ? "FFmpeg" : "Windows' encoder")}."
                : "FFmpeg is not installed. Recordings use Windows' encoder.";
            // The button shows when FFmpeg is missing or while a download is in progress, and is
            // disabled during the download so it cannot be started twice.
            DownloadFfmpegButton.Visibility = found == null || _downloading ? Visibility.Visible : Visibility.Collapsed;
            DownloadFfmpegButton.IsEnabled = !_downloading;
        }

        private void OnEngineChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowEngine();
        }

        private async void OnRecordScreen(object sender, RoutedEventArgs e)
        {
            // A second click while recording stops the recording; the argument true is passed to
            // StopRecordingAsync.
            if (MediaModule.IsRecording)
            {
                await MediaModule.StopRecordingAsync(true);
                return;
            }

            Window window = Window.GetWindow(this);
            window?.Hide();
            // Give the window time to disappear before the capture starts.
            await Task.Delay(300);
            // Records the monitor that currently holds the mouse cursor, using its full bounds in
            // Windows Forms screen coordinates.
            var bounds = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;
            string error = await MediaModule.StartRecordingAsync(bounds, MediaModule.Settings.RecordCountdown, null);
            // On success the window stays hidden during the recording. On any error it is shown
            // again. A "Cancelled." result clears the status instead of showing a message.
            if (error != null)
            {
                window?.Show();
                StatusText.Text = error == "Cancelled." ? string.Empty : error;
            }
        }

        private async void OnTest(object sender, RoutedEventArgs e)
        {
            // Both buttons are locked during the test. The finally block re-enables only
            // ScreenButton, and Refresh then sets TestButton from IsRecording.
            TestButton.IsEnabled = ScreenButton.IsEnabled = false;
            TestText.Foreground = (Brush)FindResource("RfTextMuted");
            TestText.Text = "Recording 3 seconds…";
            try
            {
                RecordingResult result = await MediaModule.TestRecordingAsync();
                if (result.Error == null)
                {
                    TestText.Foreground = (Brush)FindResource("RfSuccess");
                    // Prefers the measured Duration of the file and falls back to the Recorded
                    // time span when Duration is null.
                    double seconds = result.Duration?.TotalSeconds ?? result.Recorded.TotalSeconds;
                    string text = $"✓ Recording works ({result.Engine}): the file plays and is {seconds:0.0} s long.";
                    string note = result.Note;
                    TestText.Text = text + (note != null ? " " + note : string.Empty);
                }
                else
                {
                    TestText.Foreground = (Brush)FindResource("RfDanger");
                    TestText.Text = "✗ Recording did not work (" + result.Engine + "): " + result.Error;
                }

                // The test file is removed whatever the outcome, and a failed delete is ignored so
                // it cannot hide the result text.
                try { File.Delete(result.Path); } catch { }
            }
            finally
            {
                ScreenButton.IsEnabled = true;
                Refresh();
            }
        }

        private async void OnDownloadFfmpeg(object sender, RoutedEventArgs e)
        {
            _downloading = true;
            ShowEngine();
            FfmpegProgress.Visibility = Visibility.Visible;
            FfmpegProgress.Value = 0;
            StatusText.Text = string.Empty;
            try
            {
                // A Progress created on the UI thread posts its callbacks back to that thread. The
                // value is a done/total fraction, for example 5,000,000 of 20,000,000 gives 0.25,
                // and a total of zero or less shows 0.
                var progress = new Progress<(long, long)>(p =>
                    FfmpegProgress.Value = p.Item2 > 0 ? (double)p.Item1 / p.Item2 : 0);
                await Task.Run(() => Ffmpeg.DownloadAsync(progress, CancellationToken.None));
                // Once FFmpeg is present, a setting pinned to the Windows encoder is switched to
                // "auto". Any other choice is left as it is.
                if (MediaModule.Settings.RecordEngine == "windows")
                    MediaModule.Settings.RecordEngine = "auto";
            }
            catch (Exception ex)
            {
                Log.Error("Downloading FFmpeg failed", ex);
                StatusText.Text = "Downloading FFmpeg failed: " + ex.Message;
            }
            finally
            {
                _downloading = false;
                FfmpegProgress.Visibility = Visibility.Collapsed;
                ShowEngine();
            }
        }

        private void OnChooseFfmpeg(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = UiText.T("Choose ffmpeg.exe"),
                Filter = "ffmpeg.exe|ffmpeg.exe|Programs (*.exe)|*.exe",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                MediaModule.Settings.FfmpegPath = dialog.FileName;
                ShowEngine();
            }
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            // The folder is created first so the shell always has an existing folder to open.
            Directory.CreateDirectory(MediaModule.RecordingsFolder);
            Process.Start(new ProcessStartInfo(MediaModule.RecordingsFolder) { UseShellExecute = true });
        }

        private void OnChangeFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = UiText.T("Where should recordings be saved?"),
                InitialDirectory = MediaModule.RecordingsFolder,
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                MediaModule.Settings.RecordingsFolder = dialog.FolderName;
                Refresh();
            }
        }

        private void OnDefaultFolder(object sender, RoutedEventArgs e)
        {
            // Clears the user's choice; Refresh then rereads MediaModule.RecordingsFolder to show
            // the folder the module now reports.
            MediaModule.Settings.RecordingsFolder = string.Empty;
            Refresh();
        }
    }
}
