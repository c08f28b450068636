using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Media.App.Services;
using Ralrorex.Media.App.UI;
using Ralrorex.Media.Core;
using Ralrorex.Shared;
using Ralrorex.Shell;
using Ralrorex.Write.App.Services;

namespace Ralrorex.Media.App;

/// <summary>
/// Ralrorex Media's engine inside the single executable: its settings file, its
/// transcription list, its own FFmpeg and the screen recording. The speech
/// model used for transcribing belongs to Talk Flow.
/// </summary>
internal static class MediaModule
{
    /// <summary>The loaded settings; null when Media is turned off.</summary>
    public static MediaSettings? Settings { get; private set; }

    /// <summary>Tells the settings window which files there are and how they went.</summary>
    public static event Action<MediaJob>? JobFinished;
    /// <summary>Tells the status line about transcriptions and recordings.</summary>
    public static event Action<string, string, string?>? Notice;

    public static bool IsRunning => Settings is not null;

    public static ObservableCollection<MediaTask> Tasks { get; } = new();

    public static List<MediaJob> Jobs { get; private set; } = new();

    /// <summary>
    /// The transcription list lives in Ralrorex's own folder, not inside the
    /// settings window, so what was processed while the window is closed is
    /// there the next time it opens.
    /// </summary>
    private static string _folder = string.Empty;
    private static DispatcherTimer? _saveTimer;
    private static string SettingsFile => Path.Combine(_folder, "settings.json");
    private static string JobsFile => Path.Combine(_folder, "jobs.json");

    private static WriteEngine? _ownEngine;
    private static Dispatcher? _ui;

    /// <summary>
    /// The engine needs the speech models of Ralrorex Write. Write's engine of
    /// the same executable is used when Write is on; otherwise its own copy,
    /// created on demand.
    /// </summary>
    public static WriteModel Model()
        => (Ralrorex.Write.App.WriteModule.IsRunning
                ? Ralrorex.Write.App.WriteModule.Engine
                : _ownEngine ??= new WriteEngine(new Ralrorex.Write.Core.WriteSettings()))
            .Resolve();

    /// <summary>
    /// Starts the engine; the error line when Media cannot run.
    /// </summary>
    public static string? Start(RalrorexPaths paths)
    {
        _ui = Dispatcher.CurrentDispatcher;
        _folder = paths.MediaDir;
        // CreateDirectory has to run before anything is read or written under the folder; on a
        // first run it does not exist yet.
        Directory.CreateDirectory(_folder);
        Settings = MediaSettings.Load(SettingsFile);
        Jobs = JsonFile.LoadOrDefault(JobsFile, () => new List<MediaJob>());
        // Settings changes are batched: every change restarts a 600 ms timer, so a burst of edits
        // ends in one write once they stop.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();
        Settings.PropertyChanged += (_, _) =>
        {
            // Recording and transcribing happen in the background while the
            // settings window is closed too — keep what changed.
            _saveTimer!.Stop();
            _saveTimer.Start();
        };
        Ffmpeg.OwnPath = Path.Combine(_folder, "ffmpeg", "ffmpeg.exe");
        // The slot reads and writes its key and on/off flag through Settings, so a change made in
        // the settings window reaches the hotkey without a re-register here.
        Hotkey = new HotkeySlot(
            "Media",
            "Record the screen / stop",
            "media.record",
            () => Settings.RecordHotkey,
            h => Settings.RecordHotkey = h,
            () => Settings.RecordHotkeyEnabled,
            on => Settings.RecordHotkeyEnabled = on,
            MediaSettings.DefaultRecordHotkey,
            () => _ui.BeginInvoke(ToggleRecording));
        Log.Info("Media starting");
        return Hotkey.Register();
    }

    // Recording the screen — Talk Flow's "On screen" setting without Talk Flow
    // ------------------------------------------------------------------

    private static IRecorder? _recorder;
    private static RecordingBar? _bar;
    private static RecordingFrame? _frame;
    private static string? _failure;
    public static HotkeySlot? Hotkey { get; private set; }
    /// <summary>The folder recordings are saved to.</summary>
    public static string RecordingsFolder =>
        !string.IsNullOrWhiteSpace(Settings!.RecordingsFolder)
            ? Settings!.RecordingsFolder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ralrorex");
    public static bool IsRecording => _recorder is not null;
    public static event Action? RecordingChanged;

    /// <summary>Which encoder to use: "windows" always; otherwise FFmpeg when there is one, else Windows.</summary>
    public static (string Name, string? FfmpegPath) ChooseEngine()
    {
        if (Settings!.RecordEngine == "windows") return ("Windows", null);
        var ffmpeg = Ralrorex.Media.App.Services.Ffmpeg.Find(Settings!.FfmpegPath);
        return ffmpeg is not null ? ("FFmpeg", ffmpeg) : ("Windows", null);
    }

    /// <summary>Starts recording the region; the message when it cannot start.</summary>
    public static string? StartRecording(System.Drawing.Rectangle area)
    {
        // _starting covers the countdown and the encoder start-up, when _recorder is still null;
        // without it a second hotkey press would begin a second recording.
        if (_recorder is not null || _starting) return "A recording is already running.";
        _ = StartRecordingAsync(area, Settings!.RecordCountdown);
        return null;
    }

    public static string? StartRecordingScreen() => StartRecording(ScreenUnderMouse());

    /// <summary>The app's hotkey for recording: start on the screen, or, while one runs, stop it.</summary>
    public static void ToggleRecording()
    {
        // The stop task is not awaited: a hotkey has nobody to report to, and StopRecordingAsync
        // sends its own notices.
        if (_recorder is not null) StopRecordingAsync();
        else if (!_starting && StartRecordingScreen() is { } error)
            Notice?.Invoke("Recording", error, null);
    }

    private static System.Drawing.Rectangle ScreenUnderMouse()
        => System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;

    /// <summary>
    /// Counts down and starts recording the region. Returns null on success,
    /// otherwise what the user needs to hear.
    ///
    /// Only one recording can run at a time; a start while another one is
    /// still starting is refused.
    /// </summary>
    public static async Task<string?> StartRecordingAsync(System.Drawing.Rectangle area, bool countdown, string? path = null)
    {
        if (_recorder is not null || _starting) return "A recording is already running.";
        // Everything after this runs inside the try, so each return, including "Cancelled.",
        // clears _starting in the finally.
        _starting = true;
        try
        {
        if (countdown && !await CountdownWindow.RunAsync(area)) return "Cancelled.";
        // Seconds are in the name, so two recordings less than a second apart would get the same
        // path.
        path ??= Path.Combine(RecordingsFolder, $"Recording {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
        // FFmpeg when there is one — it writes a log, so a failure says what
        // happened instead of leaving a file of no seconds and an exit code
        // nobody can read. Windows' own encoder is the fallback for a computer
        // that will not put FFmpeg up.
        var (engine, ffmpeg) = ChooseEngine();
        IRecorder recorder = ffmpeg is null
            ? new ScreenRecorder(area, path, Settings!.FrameRate, Settings!.ShowCursor, Settings!.RecordSystemSound, Settings!.RecordMicrophone)
            : new FfmpegRecorder(ffmpeg, area, path, Settings!.FrameRate, Settings!.ShowCursor, Settings!.RecordSystemSound, Settings!.RecordMicrophone);
        string? error = null;
        try { await Task.Run(recorder.Start); }
        catch (Exception ex)
        {
            Log.Error($"Starting the recording ({engine}) failed", ex);
            error = ex.Message;
            // A recorder that failed to start is disposed before the fallback, so the two encoders
            // never hold the capture or the file together.
            await Task.Run(recorder.Dispose);
        }
        // FFmpeg the computer will not run, or one that could not start: the
        // Windows encoder is the recording — worse than FFmpeg where it
        // works, better than nothing where it does not.
        if (error is not null && recorder is FfmpegRecorder)
        {
            recorder = new ScreenRecorder(area, path, Settings!.FrameRate, Settings!.ShowCursor, Settings!.RecordSystemSound, Settings!.RecordMicrophone);
            try
            {
                await Task.Run(recorder.Start);
                Notice?.Invoke("Recording with Windows' encoder", "FFmpeg did not start: " + error, null);
                error = null;
            }
            catch (Exception ex2)
            {
                Log.Error("Starting the recording (Windows) failed too", ex2);
                // Both messages are kept, so the notice shows why each encoder failed.
                error += " / " + ex2.Message;
                await Task.Run(recorder.Dispose);
            }
        }
        if (error is not null)
        {
            Notice?.Invoke("The recording could not start", error, null);
            return "The recording could not start: " + error;
        }
        _failure = null;
        _recorder = recorder;
        // Failed is raised on the capture thread; it is marshalled to the UI. A late failure from
        // a recorder that was already stopped or replaced is ignored by the identity check.
        recorder.Failed += message => _ui!.BeginInvoke(async () =>
        {
            if (_recorder != recorder) return;
            _failure = message;
            await StopRecordingAsync();
        });
        // A region smaller than its whole screen gets a frame to mark its edges; a full screen
        // needs none.
        if (area != System.Windows.Forms.Screen.FromRectangle(area).Bounds)
        {
            _frame = new RecordingFrame(recorder.Area);
            _frame.Show();
        }
        var sound = (Settings!.RecordSystemSound, Settings!.RecordMicrophone) switch
        {
            (true, true) => "sound + mic",
            (true, false) => "sound",
            (false, true) => "mic",
            _ => "no sound",
        };
        // The bar reads Elapsed from the recorder every tick, so the shown time is the recorder's
        // own clock.
        _bar = new RecordingBar(recorder.Area, () => recorder.Elapsed, sound + " · " + recorder.Engine, Hotkey is { Enabled: true } hotkey ? hotkey.Text : null);
        _bar.StopRequested += () => { _ = StopRecordingAsync(); };
        _bar.Show();
        RecordingChanged?.Invoke();
        return null;
        }
        finally { _starting = false; }
    }

    private static bool _starting;

    /// <summary>
    /// Stops the recording, checks the file against what was recorded, and
    /// (when the user wants it) feeds it to the transcription queue. Returns
    /// what happened.
    ///
    /// Recording and writing the file take place here, in the same process, so
    /// the finished video is already on disk: subtitling it afterwards with
    /// the same speech model as any other video needs nothing new.
    /// </summary>
    public static async Task<RecordingResult?> StopRecordingAsync(bool surface = true)
    {
        var recorder = _recorder;
        if (recorder is null) return null;
        // _recorder is cleared before the first await, so a second stop (bar button and hotkey
        // together, or a Failed event) returns null instead of stopping twice.
        _recorder = null;
        _bar?.Close();
        _bar = null;
        _frame?.Close();
        _frame = null;
        // A failure nobody was watching (a frame that would not encode, a disk
        // that filled up) arrives from the capture thread as an event, or is
        // already waiting — either way it is what this save is judged by.
        string? error = _failure;
        // _failure is taken and cleared here, so a failure of this recording cannot be blamed on
        // the next one.
        _failure = null;
        try
        {
            await Task.Run(recorder.Stop);
        }
        catch (Exception ex)
        {
            error ??= ex.Message;
        }
        finally
        {
            // Dispose runs even when Stop throws, and RecordingChanged fires after it, when
            // IsRecording is already false.
            await Task.Run(recorder.Dispose);
            RecordingChanged?.Invoke();
        }
        var elapsed = recorder.Elapsed;
        // Nobody takes the recorder's word for its own file: writing it can
        // fail after every frame was read, and playing it is the only test
        // that is certain.
        var reported = File.Exists(recorder.Path) ? await VideoCheck.DurationAsync(recorder.Path) : null;
        Log.Info($"Recording check: recorded {elapsed:mm\\:ss}, file says {reported?.ToString("mm\\:ss\\.f") ?? "unreadable"}");
        // A file under half the recorded length counts as broken: 60 s recorded and a 20 s file
        // fails. Recordings of 2 s or less are not judged, and an unreadable length is not judged
        // either.
        if (error is null && reported is { } length && elapsed > TimeSpan.FromSeconds(2) && length < elapsed * 0.5)
            error = $"The saved video is only {length.TotalSeconds:0.0} s long, but {elapsed.TotalSeconds:0} s were recorded.";
        if (error is not null)
        {
            // The tip to get FFmpeg is only given when Windows' encoder was
            // used because no FFmpeg was found.
            var suggestion = recorder.Engine == "Windows" && ChooseEngine().FfmpegPath is null
                ? " Tip: get FFmpeg on Media → Screen recording; it records reliably on every computer." : string.Empty;
            Log.Error($"Recording failed ({recorder.Engine}): {error}");
            Notice?.Invoke("The recording did not work", error + suggestion, File.Exists(recorder.Path) ? recorder.Path : null);
            return new RecordingResult(recorder.Path, recorder.Engine, elapsed, reported, error + suggestion);
        }
        // FFmpeg's note (it could not record the microphone, say) travels with
        // the result into the bubble and the status line.
        var caption = surface && Settings!.SubtitleRecordings && (Settings!.RecordSystemSound || Settings!.RecordMicrophone)
                      && Problem() is null;
        var lengthText = (reported ?? elapsed).ToString("mm\\:ss");
        Notice?.Invoke("Recording saved",
            Path.GetFileName(recorder.Path) + " (" + lengthText + ")"
            + (recorder.Problem is { } _ ? " — " + recorder.Problem : string.Empty)
            + (caption ? " — subtitles are being made" : string.Empty),
            recorder.Path);
        if (caption) Enqueue(new[] { recorder.Path });
        return new RecordingResult(recorder.Path, recorder.Engine, elapsed, reported, null, recorder.Problem);
    }

    /// <summary>
    /// Records three seconds of the screen under the mouse, without a
    /// countdown, so the user can see that the capture works.
    /// </summary>
    public static async Task<RecordingResult> TestRecordingAsync()
    {
        var path = Path.Combine(_folder, "test-recording.mp4");
        // The old test file goes first, so the result can only describe this run's file.
        File.Delete(path);
        if (await StartRecordingAsync(ScreenUnderMouse(), countdown: false, path) is { } error)
            return new RecordingResult(path, ChooseEngine().Name, TimeSpan.Zero, null, error);
        await Task.Delay(3000);
        // A null from stop means the recording already ended, for example by a Failed event during
        // the three seconds.
        return await StopRecordingAsync(surface: false) ?? new RecordingResult(path, "?", TimeSpan.Zero, null, "The recording stopped by itself.");
    }

    public static void SaveNow()
    {
        _saveTimer?.Stop();
        if (IsRunning)
        {
            try { Settings!.Save(SettingsFile); }
            catch (Exception ex) { Log.Warn("Saving Media settings failed", ex); }
        }
    }

    public static void Stop()
    {
        if (!IsRunning) return;
        // Running transcriptions get a cancel request only; they are not awaited.
        foreach (var task in Tasks) task.Cancel.Cancel();
        _recorder?.Dispose();
        _recorder = null;
        _bar?.Close();
        _frame?.Close();
        Hotkey?.Dispose();
        Hotkey = null;
        SaveNow();
        _ownEngine?.Dispose();
        _ownEngine = null;
        Settings = null;
    }

    /// <summary>The engine sweeps through the models' idle timer.</summary>
    public static void UnloadIfIdle(int minutes) => _ownEngine?.UnloadIfIdle(minutes);
    public static void UnloadModel() => _ownEngine?.Unload();

    /// <summary>
    /// Whether speech recognition is ready, and if not, the message to show.
    /// Transcribing uses Talk Flow's speech model, so Talk Flow has to be on.
    /// </summary>
    public static string? Problem()
    {
        if (Ralrorex.Flow.App.FlowModule.IsRunning)
            return Ralrorex.Flow.App.FlowModule.Host.Engines.Transcriber.IsConfigured
                ? null
                : "Choose a speech model under Talk Flow → Speech model first (Whisper Large v3 Turbo is best for long recordings).";
        return "Transcribing uses Talk Flow's speech model. Turn Talk Flow on under Ralrorex → General.";
    }

    /// <summary>
    /// Queues files to transcribe, one at a time in the background. The
    /// window shows how far each is and the text when it is done.
    /// </summary>
    public static void Enqueue(IEnumerable<string> paths)
    {
        foreach (var path in paths.Where(File.Exists))
        {
            var task = new MediaTask(path);
            Tasks.Add(task);
            // Each file is chained after the one before it, so files are transcribed one at a time
            // in the order given, and a failed task still lets the next one run because RunAsync
            // catches its errors.
            _queue = _queue.ContinueWith(_ => RunAsync(task), TaskScheduler.Default).Unwrap();
        }
    }

    public static void Forget(MediaJob job)
    {
        Jobs.Remove(job);
        SaveJobs();
    }

    private static Task _queue = Task.CompletedTask;

    private static async Task RunAsync(MediaTask task)
    {
        var ct = task.Cancel.Token;
        try
        {
            if (Problem() is { } problem) throw new InvalidOperationException(problem);
            _ui!.BeginInvoke(() => task.Step = "Reading the sound…");
            var samples = await Task.Run(
                () => AudioDecoder.Decode(task.SourcePath, new Progress<double>(p => _ui!.BeginInvoke(() => task.Progress = p * 0.05)), ct),
                ct);
            // At 16,000 samples per second this is one second of sound.
            if (samples.Length < AudioChunker.SampleRate) throw new InvalidOperationException("This file has no sound (or less than a second).");

            var settings = Settings!;
            var transcriber = Ralrorex.Flow.App.FlowModule.Host.Engines.Transcriber;
            var model = Model();
            var hint = string.IsNullOrWhiteSpace(settings.HintWords) ? null : settings.HintWords.Trim();
            var recognize = new TimedRecognizer((piece, language, offset, token) =>
                transcriber.TranscribeTimedAsync(
                    new TranscriptionRequest(piece, language, Prompt: hint), offset, token));

            var progress = new Progress<(double Done, string Step)>(p =>
            {
                _ui!.BeginInvoke(() =>
                {
                    // Decoding takes the first 5 % of the bar and the pipeline the other 95 %:
                    // halfway through the pipeline shows 0.05 + 0.5 × 0.95 = 0.525.
                    task.Progress = 0.05 + p.Done * 0.95;
                    task.Step = p.Step;
                });
            });
            var result = await Task.Run(
                () => MediaPipeline.RunAsync(samples, settings, recognize, model.Processor, progress, ct),
                ct);

            var job = Save(task.SourcePath, result);
            _ui!.BeginInvoke(() =>
            {
                task.Done = true;
                task.Progress = 1;
                task.Step = result.Notes.Count > 0 ? "Done · " + string.Join(" ", result.Notes) : "Done";
                // Jobs is changed only on the UI thread, newest first, so the window and SaveJobs
                // never see it half-changed.
                Jobs.Insert(0, job);
                SaveJobs();
                Tasks.Remove(task);
                JobFinished?.Invoke(job);
            });
        }
        catch (OperationCanceledException)
        {
            // A cancelled file leaves the list without a trace; a failed one stays, marked Failed.
            _ui!.BeginInvoke(() => Tasks.Remove(task));
        }
        catch (Exception ex)
        {
            Log.Error("Transcribing " + task.Name + " failed", ex);
            _ui!.BeginInvoke(() =>
            {
                task.Failed = true;
                task.Step = "Failed: " + ex.Message;
                JobFinished?.Invoke(null!);
            });
        }
    }

    /// <summary>
    /// The files go next to the original; a folder that cannot be written to
    /// (a CD, a read-only share) gets them in Documents instead.
    /// </summary>
    private static MediaJob Save(string source, MediaResult result)
    {
        var folder = Path.GetDirectoryName(source)!;
        if (!CanWrite(folder))
        {
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ralrorex", "Transcripts");
            Directory.CreateDirectory(folder);
        }
        var baseName = Path.Combine(folder, Path.GetFileNameWithoutExtension(source));
        var language = result.Language ?? "auto";

        var job = new MediaJob
        {
            SourcePath = source,
            Duration = result.Duration,
            Language = result.Language,
            Summary = result.Summary,
            Preview = string.Join(" ", result.Segments.Take(4).Select(s => s.Text))
        };
        void Write(string path, string text)
        {
            // UTF-8 with a byte order mark, so players and editors read accented subtitles
            // correctly.
            File.WriteAllText(path, text, new System.Text.UTF8Encoding(true));
            job.Outputs.Add(path);
        }
        Write(baseName + ".txt", result.Transcript);
        // The language goes into the name, so subtitles and their translation sit side by side:
        // "Talk.en.srt" and "Talk.de.srt".
        if (result.Subtitles is not null) Write(baseName + "." + language + ".srt", result.Subtitles);
        if (result.TranslatedSubtitles is not null) Write(baseName + "." + result.TranslationLanguage + ".srt", result.TranslatedSubtitles);
        if (result.Summary is not null) Write(baseName + ".summary.md", $"# {Path.GetFileName(source)}\n\n{result.Summary}\n");
        Log.Info($"Media: {Path.GetFileName(source)} → {job.Outputs.Count} files");
        return job;
    }

    private static bool CanWrite(string folder)
    {
        try
        {
            // Writing a file is the only certain test; a random name cannot overwrite anything of
            // the user's.
            var probe = Path.Combine(folder, $".ralrorex-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void SaveJobs()
    {
        // Only the newest 200 entries are saved, because new jobs are inserted at the front.
        try { JsonFile.Save(JobsFile, Jobs.Take(200).ToList()); }
        catch (Exception ex) { Log.Warn("Saving the transcription list failed", ex); }
    }
}
