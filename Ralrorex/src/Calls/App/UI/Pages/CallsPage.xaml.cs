/*
 * Binds the shared call settings to the page, fills the two sound source lists, and runs a timed
 * level test on them. It also runs a speed test of recognition plus translation and lists the
 * saved calls. The _loading flag is set while code fills controls, so the selection and setting
 * handlers do not write settings back or refresh. A sound test moves from _soundOpening (devices
 * still opening on a pool thread) to _soundTest (running, polled by _soundTimer). StopSoundTest
 * clears both fields, so an open that finishes late sees it is no longer wanted and disposes its
 * own audio. Refresh rebuilds the status lines and the call list, and also runs whenever
 * CallsModule reports a change.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ralrorex.Calls.App.Services;
using Ralrorex.Calls.Core;
using Ralrorex.Flow.App;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shell;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Calls.App.UI.Pages;

/// <summary>
/// The bundle's Calls page: start settings, both sound sources with a live
/// level test each, speed test, and the saved calls.
/// </summary>
public partial class CallsPage : UserControl, IRefreshable
{
    /// <summary>
    /// A fixed German sentence serves as known input for the speed test, so its timings can be
    /// compared from run to run.
    /// </summary>
    private const string TestSentence = "Guten Tag, hier ist das Jobcenter. Bitte schicken Sie uns bis zum fünfzehnten Oktober Ihre Kontoauszüge der letzten drei Monate.";

    /// <summary>
    /// True while code sets ItemsSource, DataContext or selections, so the change handlers ignore
    /// the events this raises.
    /// </summary>
    private bool _loading;
    private CallAudio? _soundTest;       // both devices open only while testing
    private CallAudio? _soundOpening;    // the test audio whose devices are still being opened
    /// <summary>
    /// Polls the test levels; it is null whenever no test is running.
    /// </summary>
    private DispatcherTimer? _soundTimer;
    /// <summary>
    /// UTC moment after which a timer tick stops the test, set 20 seconds after the devices opened.
    /// </summary>
    private DateTime _soundTestEnds;

    public CallsPage()
    {
        InitializeComponent();

        // The flag is raised before the items and DataContext are set, because both can fire
        // selection and setting events.
        _loading = true;
        TheirLanguageBox.ItemsSource = new[]
        {
            new LanguageChoice("de", "German"),
            new LanguageChoice("en", "English"),
        };
        MyLanguageBox.ItemsSource = new[]
        {
            new LanguageChoice("ar", "Arabic"),
            new LanguageChoice("en", "English"),
            new LanguageChoice("de", "German"),
        };
        // The controls bind straight to the shared settings object, so edits on the page change
        // CallsModule.Settings directly.
        Root.DataContext = CallsModule.Settings;
        LoadSources();
        _loading = false;

        // A saved call can arrive after a call ended — keep the list fresh. Attached on every
        // Loaded, since the shell shows the same page again after Unloaded.
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a second Loaded from subscribing the handler twice.
            CallsModule.Changed -= OnModuleChanged;
            CallsModule.Changed += OnModuleChanged;
        };
        Unloaded += (_, _) =>
        {
            CallsModule.Changed -= OnModuleChanged;
            // Leaving the page ends any test, so the devices are not held open while the page is
            // hidden.
            StopSoundTest();
        };
    }

    private void LoadSources()
    {
        // The previous flag is restored rather than cleared, so a call from the constructor (flag
        // already true) does not end loading early.
        var wasLoading = _loading;
        _loading = true;
        var s = CallsModule.Settings;
        ThemBox.ItemsSource = WithSaved(CallSources.ForThem(), s.TheirSource);
        // SelectedValue is matched against each source's Key, so the saved setting string selects
        // its entry.
        ThemBox.SelectedValuePath = nameof(SoundSource.Key);
        ThemBox.SelectedValue = s.TheirSource;
        MicBox.ItemsSource = WithSaved(CallSources.Microphones(), s.MicrophoneSource);
        MicBox.SelectedValuePath = nameof(SoundSource.Key);
        MicBox.SelectedValue = s.MicrophoneSource;
        _loading = wasLoading;
    }

    /// <summary>A saved device that isn't in today's list (unplugged) stays
    /// selectable, so an open window shows what it's listening to.</summary>
    private static List<SoundSource> WithSaved(IReadOnlyList<SoundSource> sources, string saved)
    {
        var list = sources.ToList();
        // If no source has the saved key, one entry named by CallSources.Describe is appended; if
        // any key matches, the list is returned unchanged.
        if (list.All(s => s.Key != saved))
        {
            list.Add(new SoundSource(saved, CallSources.Describe(saved, sources)));
        }
        return list;
    }

    private void OnRefreshSources(object sender, RoutedEventArgs e) => LoadSources();

    private void OnThemSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while filling, or when the selection is not a string key, e.g. null while the
        // list is being replaced.
        if (_loading || ThemBox.SelectedValue is not string key)
        {
            return;
        }
        CallsModule.Settings.TheirSource = key;
        // A running test is reopened so it uses the newly chosen device.
        RestartSoundTest();
    }

    private async void OnSoundTest(object sender, RoutedEventArgs e)
    {
        // A click while the test is opening or running acts as a stop.
        if (_soundTest is not null || _soundOpening is not null)
        {
            StopSoundTest();
            return;
        }
        // No test is started while CallsModule reports a call in progress.
        if (CallsModule.InCall)
        {
            SoundTestText.Text = UiText.T("Stop the running call first.");
            return;
        }

        var audio = new CallAudio(CallsModule.Settings);
        _soundOpening = audio;
        try
        {
            // Opening the devices runs on a pool thread so the page stays responsive; the await
            // resumes on the UI thread.
            await Task.Run(audio.Start);
        }
        catch (Exception error)
        {
            audio.Dispose();
            // If a stop happened during the failed open, the error is no longer reported.
            if (_soundOpening != audio)
            {
                return;
            }
            _soundOpening = null;
            SoundTestText.Text = $"The sound could not be opened: {error.Message}";
            SoundTestText.Foreground = Brush("RfWarning");
            return;
        }

        // A stop during the open (second click or unload) cleared _soundOpening, so this audio is
        // no longer wanted.
        if (_soundOpening != audio)
        {
            // Disposal also runs off the UI thread, like in StopSoundTest.
            _ = Task.Run(audio.Dispose);
            return;
        }
        _soundOpening = null;
        _soundTest = audio;
        _soundTestEnds = DateTime.UtcNow.AddSeconds(20);
        SoundTestButton.Content = UiText.T("Stop the test");
        SoundTestText.Foreground = Brush("RfTextMuted");
        // The text names the source for them only when ListenToCall is on.
        SoundTestText.Text =
            $"Listening to {(CallsModule.Settings.ListenToCall ? audio.ThemSourceName : "nothing for them")} " +
            "— play something in the call app and speak.";
        // Each 80 ms tick copies the captured audio's two levels to the bars and ends the test
        // once the 20 seconds are up.
        _soundTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _soundTimer.Tick += (_, _) =>
        {
            ThemTestLevel.Value = audio.ThemLevel;
            MeTestLevel.Value = audio.MeLevel;
            if (DateTime.UtcNow > _soundTestEnds)
            {
                StopSoundTest();
            }
        };
        _soundTimer.Start();
    }

    private void RestartSoundTest()
    {
        // Only a running test is restarted; StopSoundTest clears both fields, so the direct
        // OnSoundTest call opens a fresh test instead of stopping.
        if (_soundTest is not null)
        {
            StopSoundTest();
            OnSoundTest(this, new RoutedEventArgs());
        }
    }

    private void StopSoundTest()
    {
        // The timer stops first, so no tick reads levels after the audio is released.
        _soundTimer?.Stop();
        _soundTimer = null;
        _soundOpening = null; // an open still in flight disposes its own audio when it finishes
        var audio = _soundTest;
        _soundTest = null;
        if (audio is not null)
        {
            Task.Run(audio.Dispose); // never block the UI on device shutdown
        }
        ThemTestLevel.Value = 0;
        MeTestLevel.Value = 0;
        SoundTestButton.Content = UiText.T("Test the sound");
    }

    public void Refresh()
    {
        var s = CallsModule.Settings;
        StartButton.Content = UiText.T(CallsModule.InCall ? "Show the interpreter" : "Start interpreting");
        // Speech counts as ready only when Talk Flow runs and its transcriber is configured.
        var speechReady = FlowModule.IsRunning && FlowModule.Host.Engines.Transcriber.IsConfigured;
        SpeechStatus.Text = speechReady
            ? "Speech recognition: " + FlowModule.Host.Engines.Transcriber.Status
            : "Speech recognition: Calls uses Talk Flow's speech model. Turn Talk Flow on and choose a model under Talk Flow → Speech recognition.";
        SpeechStatus.Foreground = Brush(speechReady ? "RfSuccess" : "RfWarning");
        var model = CallsModule.Model();
        ModelStatus.Text = model.Problem is null
            ? "Translation: " + model.Name + " (the same model as Write)"
            : "Translation: " + model.Problem;
        ModelStatus.Foreground = Brush(model.Problem is null ? "RfSuccess" : "RfWarning");
        // The start check's message replaces the translation line only when speech and model are
        // both fine, so each line shows at most one warning.
        var startIssue = CallSession.Check(s, out _);
        if (startIssue is not null && speechReady && model.Problem is null)
        {
            ModelStatus.Text = startIssue;
            ModelStatus.Foreground = Brush("RfWarning");
        }
        LoadCalls();
    }

    /// <summary>Theme brush by resource key — never a hardcoded colour.</summary>
    private Brush Brush(string key) => (Brush)FindResource(key);

    /// <summary>
    /// BeginInvoke queues Refresh on the page's dispatcher, so it runs on the UI thread whatever
    /// thread raised Changed.
    /// </summary>
    private void OnModuleChanged() => Dispatcher.BeginInvoke(Refresh);

    private void LoadCalls()
    {
        var calls = CallsModule.Store.All();
        CallList.ItemsSource = calls.Select(c => new CallItem(c)).ToList();
        // With no calls, the empty text shows and the delete-all button hides; otherwise the
        // reverse.
        NoCallsText.Visibility = calls.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DeleteAllButton.Visibility = calls.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        // The test is stopped first so its devices are free for the call window.
        StopSoundTest();
        CallsModule.OpenWindow(startListening: true);
    }

    private void OnOpenWindow(object sender, RoutedEventArgs e)
    {
        StopSoundTest();
        CallsModule.OpenWindow(startListening: false);
    }

    private void OnMicChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || MicBox.SelectedValue is not string key)
        {
            return;
        }
        CallsModule.Settings.MicrophoneSource = key;
        RestartSoundTest();
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        // Events before the page is loaded, or during filling, do not refresh.
        if (!_loading && IsLoaded)
        {
            Refresh();
        }
    }

    /// <summary>
    /// How fast is the loop on this machine? Speaks a known German sentence
    /// with a Windows voice (the speech quality is not part of the question),
    /// then times recognition + translation exactly as a call would. A short
    /// warm-up run comes first, so the measured run shows what the loop does in
    /// the middle of a call — when the models are warm.
    /// </summary>
    private async void OnSpeedTest(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole run so runs cannot overlap; finally re-enables
        // it.
        TestButton.IsEnabled = false;
        TestResult.Visibility = Visibility.Visible;
        TestResult.Foreground = Brush("RfText");
        try
        {
            if (!FlowModule.IsRunning || !FlowModule.Host.Engines.Transcriber.IsConfigured)
            {
                throw new InvalidOperationException(
                    "Choose a speech model under Talk Flow → Speech recognition first.");
            }
            TestResult.Text = UiText.T("Speaking the test sentence…");
            var samples = await SpeakGermanAsync(TestSentence);

            TestResult.Text = UiText.T("Loading the models (only the first time)…");
            await FlowModule.Host.Engines.Transcriber.WarmUpAsync(CancellationToken.None);
            // The spoken sentence is German, so a German user language is swapped for Arabic: "de"
            // gives "ar", "en" stays "en".
            var to = CallsModule.Settings.MyLanguage == "de"
                ? "ar" : CallsModule.Settings.MyLanguage;

            // Warm-up on the first 16000 samples, one second at 16 kHz including the 0.2 s
            // lead-in; its result is discarded.
            await Task.Run(() => CallSession.TestAsync(samples[..16000], "de", to, CancellationToken.None));

            TestResult.Text = UiText.T("Measuring…");
            var (heard, translated, whisperMs, translateMs) =
                await Task.Run(() => CallSession.TestAsync(samples, "de", to, CancellationToken.None));

            // Example: 2400 ms recognition plus 3100 ms translation gives 5.5 s, which is under 7
            // and so "Usable".
            var total = (whisperMs + translateMs) / 1000.0;
            var verdict = total < 3
                ? "Fast — like a real interpreter."
                : total < 7
                    ? "Usable: the translation follows a few seconds after each sentence."
                    : "Slow: good for following the call, not for quick answers. A graphics card (GPU) makes it several times faster.";
            // The reported delay adds the pause setting; with 5.5 s and an 800 ms pause it shows
            // about 6.3 s, while the verdict uses 5.5 s.
            TestResult.Text =
                $"Heard ({whisperMs / 1000.0:0.0} s): {heard}\n" +
                $"Translated ({translateMs / 1000.0:0.0} s): {translated}\n\n" +
                $"About {total + CallsModule.Settings.PauseMs / 1000.0:0.0} s from the end of a sentence to its translation (including the {CallsModule.Settings.PauseMs} ms pause). {verdict}";
            Log.Info($"Calls speed test: whisper {whisperMs} ms, translation {translateMs} ms");
        }
        catch (Exception error)
        {
            // Every failure, including a missing model or German voice, is logged and shown in the
            // warning colour.
            Log.Error("Calls speed test failed", error);
            TestResult.Text = "The speed test failed: " + error.Message;
            TestResult.Foreground = Brush("RfWarning");
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    /// <summary>The fixed test sentence, with a fifth of a second of silence
    /// around it so the recogniser does not clip its first and last word.</summary>
    private static async Task<float[]> SpeakGermanAsync(string text)
    {
        // Target rate the resampler converts the synthesised audio to.
        const int sampleRate = 16000; // whisper's rate
        // The first installed voice whose language code starts with "de" is used; with none the
        // exception ends the speed test with its message.
        var voice = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices
                        .FirstOrDefault(v => v.Language.StartsWith("de", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException(
                        "The speed test needs a German Windows voice. Add one in Windows Settings → Time & language → Speech → Add voices.");
        using var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer { Voice = voice };
        using var speech = await synth.SynthesizeTextToStreamAsync(text);
        using var wav = new MemoryStream();
        // The synthesised wave data is copied into memory and rewound, because the reader starts
        // at the stream's current position.
        await speech.AsStreamForRead().CopyToAsync(wav);
        wav.Position = 0;
        using var reader = new NAudio.Wave.WaveFileReader(wav);
        var provider = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(reader);
        var all = new List<float>();
        // The buffer holds one second of interleaved samples; reading repeats until the provider
        // returns zero.
        var buffer = new float[provider.WaveFormat.SampleRate * provider.WaveFormat.Channels];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            all.AddRange(buffer.AsSpan(0, read));
        }
        // The resampler gets the source rate, channel count and the 16 kHz target.
        var pcm = new Resampler(provider.WaveFormat.SampleRate, provider.WaveFormat.Channels, sampleRate).Process(all.ToArray());
        // 16000 / 5 = 3200 samples, 0.2 s at 16 kHz, placed before and after the speech.
        var pad = new float[sampleRate / 5]; // 0.2 s of silence
        return [.. pad, .. pcm, .. pad];
    }

    private void OnOpenCall(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the transcript; anything else is ignored.
        if ((sender as FrameworkElement)?.Tag is not CallTranscript call)
        {
            return;
        }
        var path = CallsModule.Store.MarkdownPath(call);
        // The Markdown file is written only when missing, so an existing file is never
        // overwritten.
        if (!File.Exists(path))
        {
            File.WriteAllText(path, call.ToMarkdown());
        }
        // Opens in the Note module when it runs, otherwise in the shell's default program for the
        // file.
        if (Ralrorex.Note.App.NoteModule.IsRunning)
        {
            Ralrorex.Note.App.NoteModule.Open([path]);
        }
        else
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    private void OnDeleteCall(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not CallTranscript call)
        {
            return;
        }
        if (RalrorexDialog.Show(Window.GetWindow(this), $"Delete \"{call.Title}\"?", "Ralrorex Calls",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Deletion happens only after Yes; the list is then rebuilt.
        CallsModule.Store.Delete(call);
        LoadCalls();
    }

    private void OnDeleteAll(object sender, RoutedEventArgs e)
    {
        if (RalrorexDialog.Show(Window.GetWindow(this), "Delete the text of all saved calls?", "Ralrorex Calls",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // All saved calls are removed after Yes, and the empty state shows once the list is
        // reloaded.
        CallsModule.Store.DeleteAll();
        LoadCalls();
    }

    private sealed record LanguageChoice(string Code, string Name);

    /// <summary>
    /// Display wrapper for one saved call in the list.
    /// </summary>
    private sealed class CallItem(CallTranscript call)
    {
        public CallTranscript Call { get; } = call;
        public string Title => call.Title;
        /// <summary>
        /// Line count, both language names, and a marker when a summary exists.
        /// </summary>
        public string Meta => $"{call.Lines.Count} sentences · {LanguageInfo.EnglishName(call.TheirLanguage)} ⇄ {LanguageInfo.EnglishName(call.MyLanguage)}"
                              + (call.Summary is null ? string.Empty : " · with summary");
        /// <summary>
        /// The summary if present; otherwise the first three lines, with their lines shown
        /// translated and own lines shown as spoken, joined by " · ".
        /// </summary>
        public string Preview => call.Summary
                                 ?? string.Join(" · ", call.Lines.Take(3)
                                     .Select(l => l.Speaker == Speaker.Them ? l.Translation : l.Original));
    }
}
