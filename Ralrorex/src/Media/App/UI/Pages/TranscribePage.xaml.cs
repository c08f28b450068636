/*
 * Drives the transcription page: the user adds audio or video files by dialog or drag-and-drop,
 * and they are queued with the media module. Finished jobs are listed with actions to open their
 * text, show their files or forget them. Add is the single entry point for new files and refuses
 * them while MediaModule.Problem reports an issue. Running tasks are bound directly to
 * MediaModule.Tasks. The finished-job list is rebuilt from MediaModule.Jobs on every Refresh,
 * which runs again whenever the module raises JobFinished. Each row's buttons carry their task or
 * job in Tag, and the handlers read it from there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Media.App.Services;
using Ralrorex.Media.Core;
using Ralrorex.Note.App;
using Ralrorex.Shared.Localization;
using Ralrorex.Write.App.Services;

namespace Ralrorex.Media.App.UI.Pages
{
    public partial class TranscribePage : UserControl, Ralrorex.Shell.IRefreshable
    {
        public TranscribePage()
        {
            InitializeComponent();
            SpokenBox.ItemsSource = new[]
            {
                new Choice("auto", "Detect automatically"),
                new Choice("ar", "Arabic"),
                new Choice("de", "German"),
                new Choice("en", "English"),
            };
            TranslateBox.ItemsSource = new[]
            {
                new Choice("none", "No translation"),
                new Choice("ar", "Arabic"),
                new Choice("de", "German"),
                new Choice("en", "English"),
            };
            SummaryBox.ItemsSource = new[]
            {
                new Choice("ar", "Arabic"),
                new Choice("de", "German"),
                new Choice("en", "English"),
            };
            Root.DataContext = MediaModule.Settings;
            TaskList.ItemsSource = MediaModule.Tasks;
            // The module event outlives this page, so the handler is attached on Loaded and
            // detached on Unloaded.
            Loaded += (_, _) =>
            {
                MediaModule.JobFinished -= OnJobFinished;
                MediaModule.JobFinished += OnJobFinished;
            };
            Unloaded += (_, _) => MediaModule.JobFinished -= OnJobFinished;
        }

        public void Refresh()
        {
            // A null problem hides the notice. Any text is shown as it is.
            string problem = MediaModule.Problem();
            ProblemText.Text = problem ?? string.Empty;
            ProblemText.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;

            WriteModel model = MediaModule.Model();
            ModelText.Text = model.Problem == null
                ? "Translation and summary: " + model.Name + " (the same model as Write). Speech: Talk Flow's speech model."
                : "Translation and summary: " + model.Problem + " Without it you still get the transcript and the subtitles.";

            // Wraps each job in a new JobItem and assigns a fresh list, so the list control picks
            // up added and removed jobs.
            JobList.ItemsSource = MediaModule.Jobs.Select(j => new JobItem(j)).ToList();
            NoJobsText.Visibility = MediaModule.Jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnJobFinished(MediaJob job)
        {
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void OnChoose(object sender, RoutedEventArgs e)
        {
            // Builds a filter pattern from the decoder's extensions; for example ".mp3" and ".wav"
            // become "*.mp3;*.wav". That pattern is used as both the label text and the filter in
            // the "label|pattern" pairs.
            string patterns = string.Join(";", AudioDecoder.Extensions.Select(x => "*" + x));
            var dialog = new OpenFileDialog
            {
                Title = UiText.T("Choose audio or video files"),
                Filter = $"Audio and video ({patterns})|{patterns}|All files (*.*)|*.*",
                Multiselect = true,
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                Add(dialog.FileNames);
        }

        private void Add(IEnumerable<string> files)
        {
            // While the module reports a problem, nothing is queued and the user sees the message
            // instead.
            string problem = MediaModule.Problem();
            if (problem != null)
            {
                Ralrorex.Shell.RalrorexDialog.Show(Window.GetWindow(this), problem, "Transcribe",
                    MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }
            MediaModule.Enqueue(files);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor. Marking the event handled stops other handlers
            // from changing the effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped)
            {
                // Files the decoder does not recognise are dropped silently, and a drop with none
                // left queues nothing.
                List<string> media = dropped.Where(AudioDecoder.IsMedia).ToList();
                if (media.Count > 0)
                    Add(media);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is MediaTask task)
            {
                // The task's cancellation token is signalled. A task that has already failed is
                // also removed from the list here.
                task.Cancel.Cancel();
                if (task.Failed)
                    MediaModule.Tasks.Remove(task);
            }
        }

        private void OnOpenText(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not MediaJob job) return;

            // Only .txt and .md outputs that still exist on disk are kept, and a .summary.md file
            // counts as .md.
            List<string> texts = job.Outputs
                .Where(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                .Where(File.Exists)
                .ToList();
            if (texts.Count == 0) return;

            // When the note module is running it receives every text file. Otherwise only the
            // first file is opened with its default program.
            if (NoteModule.IsRunning)
            {
                NoteModule.Open(texts);
                return;
            }
            Process.Start(new ProcessStartInfo(texts[0]) { UseShellExecute = true });
        }

        private void OnShowFiles(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is MediaJob job)
            {
                string first = job.Outputs.FirstOrDefault(File.Exists);
                // Explorer's /select switch opens the folder with the file highlighted. The path
                // is quoted so that spaces in it survive.
                if (first != null)
                    Process.Start("explorer.exe", "/select,\"" + first + "\"");
            }
        }

        private void OnForget(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is MediaJob job)
            {
                MediaModule.Forget(job);
                Refresh();
            }
        }

        /// <summary>
        /// Code is the value stored in settings and Name is the label shown in the language lists.
        /// </summary>
        private sealed record Choice(string Code, string Name);

        private sealed class JobItem
        {
            private readonly MediaJob _job;

            public JobItem(MediaJob job)
            {
                _job = job;
            }

            public MediaJob Job => _job;

            public string Name => Path.GetFileName(_job.SourcePath);

            /// <summary>
            /// Joins duration, language, finish time (day.month.year hour:minute) and output kinds.
            /// For example, outputs a.txt, a.srt and a.summary.md give "transcript, subtitles,
            /// summary", and repeated kinds appear once.
            /// </summary>
            public string Meta =>
                $"{TranscriptText.Stamp(_job.Duration)} · {LanguageInfo.EnglishName(_job.Language)} · {_job.Finished:dd.MM.yyyy HH:mm} · "
                + string.Join(", ", _job.Outputs.Select(Kind).Distinct());

            public string Preview
            {
                get
                {
                    string summary = _job.Summary;
                    // Without a summary, the job's own preview text is used.
                    if (string.IsNullOrEmpty(summary)) return _job.Preview;
                    // Markdown marks make no sense in a plain preview.
                    return summary.Replace("#", string.Empty).Replace("*", string.Empty).Trim();
                }
            }

            /// <summary>
            /// ".summary.md" must be tested before the fallback, because any other file, including
            /// a plain .md, is reported as "transcript".
            /// </summary>
            private static string Kind(string file)
            {
                if (file.EndsWith(".srt", StringComparison.OrdinalIgnoreCase)) return "subtitles";
                if (file.EndsWith(".summary.md", StringComparison.OrdinalIgnoreCase)) return "summary";
                return "transcript";
            }
        }
    }
}
