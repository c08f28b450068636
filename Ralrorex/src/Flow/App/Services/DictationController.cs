/*
 * Turns low-level keyboard events into push-to-talk dictation: hook callbacks are timestamped from
 * a stopwatch and marshalled onto the HUD dispatcher, where a PushToTalkTracker decides when
 * dictation arms, activates, cancels or completes. Arming starts the microphone and a 30 ms poll
 * timer and warms the models; completion stops the microphone and runs the pipeline on a worker
 * thread, then inserts the text, updates the HUD and adds a history entry. A suspend counter and
 * the Paused setting gate key handling, and an idle timer unloads models once a minute. Start must
 * be called to apply settings and install the hook.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Ralrorex.Flow.App.Native;
using Ralrorex.Flow.App.UI;
using Ralrorex.Flow.Core.Dictionary;
using Ralrorex.Flow.Core.History;
using Ralrorex.Flow.Core.Hotkeys;
using Ralrorex.Flow.Core.Pipeline;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Engines;
using Ralrorex.Shared;

namespace Ralrorex.Flow.App.Services;

/// <summary>Wires hotkeys → mic → pipeline → HUD → insertion → history.</summary>
internal sealed class DictationController : IDisposable
{
    private readonly AppHost _host;
    private readonly HudWindow _hud;
    private readonly KeyboardHook _hook;
    private readonly PushToTalkTracker _tracker;
    private readonly MicrophoneRecorder _mic;
    private readonly DictationPipeline _pipeline;
    private readonly DispatcherTimer _tick;
    private readonly DispatcherTimer _idleTimer;
    private readonly Stopwatch _clock;
    /// <summary>
    /// Count of outstanding Suspend handles; key handling resumes only when it is back to zero.
    /// </summary>
    private int _suspended;
    /// <summary>
    /// Consecutive poll ticks in which the trigger key was reported up while the tracker still held
    /// a dictation.
    /// </summary>
    private int _missedKeyUpTicks;
    /// <summary>
    /// Stopwatch milliseconds at activation, the base for the maximum-length check.
    /// </summary>
    private long _activatedAt;

    public event Action<int, bool>? RawKey;          // key-rebind listener (vk, isDown)
    public event Action<HistoryEntry>? DictationFinished;

    public DictationController(AppHost host, HudWindow hud)
    {
        _host = host;
        _hud = hud;
        _hook = new KeyboardHook();
        _tracker = new PushToTalkTracker();
        _mic = new MicrophoneRecorder();
        _clock = Stopwatch.StartNew();

        // Passed as factories so each run uses the current text processor and the prompt library
        // from the latest reload.
        _pipeline = new DictationPipeline(
            host.Dictation,
            () => host.Engines.GetTextProcessor(),
            () => host.Prompts);

        _tick = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(30) };
        _tick.Tick += delegate { OnTick(); };

        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _idleTimer.Tick += delegate
        {
            // With UnloadModelsAfterMinutes at 10, models unused for 10 minutes are unloaded at
            // the next minute tick.
            var idle = TimeSpan.FromMinutes(_host.Settings.General.UnloadModelsAfterMinutes);
            _host.Engines.UnloadIdle(idle);
            _host.Dictation.UnloadIfIdle(idle);
        };

        _hook.KeyDown += vk =>
        {
            // The time is taken in the hook callback, before queueing, so hold durations reflect
            // when the key really moved; Send priority runs the handler ahead of other queued
            // dispatcher work.
            var time = Now;
            _hud.Dispatcher.BeginInvoke(DispatcherPriority.Send, () => OnKeyDown(vk, time));
        };
        _hook.KeyUp += vk =>
        {
            var time = Now;
            _hud.Dispatcher.BeginInvoke(DispatcherPriority.Send, () => OnKeyUp(vk, time));
        };

        _tracker.Armed += OnArmed;
        _tracker.Activated += OnActivated;
        // Profile switches update the HUD only while it is shown.
        _tracker.ProfileChanged += p => { if (_hud.IsVisible) _hud.SetProfile(p); };
        _tracker.Cancelled += OnCancelled;
        _tracker.Completed += OnCompleted;

        _mic.Level += level => _hud.Dispatcher.BeginInvoke(() => _hud.PushLevel(level));
        _host.SettingsChanged += ApplySettings;
    }

    public void Start()
    {
        ApplySettings();
        _hook.Install();
        _idleTimer.Start();
        Log.Info("Keyboard hook installed");
    }

    /// <summary>Mutes dictation (used while recording a manual utterance or the hotkey listener is open).</summary>
    public IDisposable Suspend()
    {
        // A counter rather than a flag, so nested suspends work; clearing the tracker's keys drops
        // any hold in progress.
        _suspended++;
        _tracker.ClearKeys();
        return new Resumer(this);
    }

    /// <summary>Processes an utterance dictated in-app (no insertion, no HUD thrash beyond stages).</summary>
    public Task<DictationResult> ProcessManualAsync(float[] samples, DictationProfile profile, IProgress<PipelineStage>? progress)
        => Task.Run(() => _pipeline.ProcessAsync(samples, profile, _host.Settings, _host.Dictionary, progress, CancellationToken.None));

    public MicrophoneRecorder Microphone => _mic;

    public void Dispose()
    {
        _tick.Stop();
        _idleTimer.Stop();
        _hook.Dispose();
        _mic.Dispose();
    }

    // ---------------------------------------------------------------- internals

    private void ApplySettings()
    {
        // Out-of-range values are clamped, so 50 becomes 100 and 3000 becomes 1500.
        _tracker.MinHoldMs = Math.Clamp(_host.Settings.General.MinHoldMs, 100, 1500);
        _tracker.SetProfiles(_host.Settings.Profiles);
    }

    private sealed class Resumer : IDisposable
    {
        private readonly DictationController _owner;
        private bool _disposed;
        public Resumer(DictationController owner) => _owner = owner;
        public void Dispose()
        {
            // A second Dispose does nothing, so one handle cannot decrement the counter twice.
            if (_disposed) return;
            _disposed = true;
            _owner._suspended--;
        }
    }

    private long Now => _clock.ElapsedMilliseconds;

    private void OnKeyDown(int vk, long time)
    {
        // Raised before the suspend check so a rebind listener still sees keys while dictation is
        // suspended.
        RawKey?.Invoke(vk, true);
        if (_suspended > 0) return;
        // Paused blocks only key-downs; key-ups still reach the tracker so a hold already in
        // progress can end.
        if (_host.Settings.General.Paused) return;
        _tracker.KeyDown(vk, time);
    }

    private void OnKeyUp(int vk, long time)
    {
        RawKey?.Invoke(vk, false);
        if (_suspended > 0) return;
        _tracker.KeyUp(vk, time);
    }

    private void OnArmed(DictationProfile profile)
    {
        try
        {
            _mic.Start(_host.Settings.General.MicrophoneDevice, _host.Settings.General.MaxRecordingSeconds);
        }
        catch (Exception ex)
        {
            Log.Error("Microphone could not start", ex);
            // A failed start cancels the tracker so it does not stay armed without audio.
            _tracker.Cancel(CancelReason.RecordingFailed);
            _hud.ShowError("Microphone unavailable. Check Windows Settings → Privacy → Microphone.");
            return;
        }

        _missedKeyUpTicks = 0;
        // The counter is reset so misses from an earlier dictation do not count toward this one.
        _tick.Start();
        // Pre-load models while the user is still holding the key, so transcription starts hot.
        _ = WarmUpAsync(profile);
    }

    private void OnActivated(DictationProfile profile)
    {
        _activatedAt = Now;
        _hud.ShowListening(profile);
    }

    private void OnCancelled(DictationProfile profile, CancelReason reason)
    {
        _mic.Stop();
        _tick.Stop();
        // For a suspiciously short press the HUD is left as it is.
        if (reason != CancelReason.SuspiciouslyShort)
            _hud.HideNow();
    }

    private void OnCompleted(DictationProfile profile)
    {
        _tick.Stop();
        // Stopping returns the recorded samples that feed the pipeline.
        var samples = _mic.Stop();
        _ = ProcessAsync(profile, samples);
    }

    private void OnTick()
    {
        // Lets the tracker make its time-based transitions before the state is checked.
        _tracker.Tick(Now);

        if (_tracker.State == PushToTalkState.Idle)
        {
            _tick.Stop();
            return;
        }

        var profile = _tracker.Current;
        if (profile is null)
        {
            _tick.Stop();
            return;
        }

        var vk = profile.Hotkey.TriggerKey;
        // Polls the key's real state in case the hook missed the release; at 30 ms per tick, four
        // misses in a row is about 120 ms.
        _missedKeyUpTicks = NativeMethods.IsKeyDown(vk) ? 0 : _missedKeyUpTicks + 1;

        // Only counts once active and is measured from activation, so with MaxRecordingSeconds at
        // 60 a release is forced after 60000 ms.
        var over = _tracker.State == PushToTalkState.Active
                   && Now - _activatedAt > _host.Settings.General.MaxRecordingSeconds * 1000L;
        if (_missedKeyUpTicks >= 4 || over)
        {
            Log.Info(over ? "Max recording length reached" : "Missed key-up detected; releasing");
            _tracker.ForceRelease(vk, Now);
        }
    }

    private async Task WarmUpAsync(DictationProfile profile)
    {
        try
        {
            if (_host.Dictation.IsConfigured && !_host.Dictation.IsLoaded)
                await _host.Dictation.WarmUpAsync(CancellationToken.None);

            // The text model is warmed only when the profile uses it and the processor is a
            // LlamaTextProcessor.
            if (profile.AiCleanup || profile.Translates)
            {
                if (_host.Engines.GetTextProcessor() is LlamaTextProcessor ai && !ai.IsLoaded)
                    await ai.WarmUpAsync(CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Warm-up failed", ex);
        }
    }

    private async Task ProcessAsync(DictationProfile profile, float[] samples)
    {
        _hud.ShowProcessing(PipelineStage.Transcribing);
        // Progress is created on the UI thread, so stage reports from the worker are posted back
        // to it for the HUD.
        var progress = new Progress<PipelineStage>(stage => _hud.ShowProcessing(stage));

        DictationResult result;
        try
        {
            result = await Task.Run(() => _pipeline.ProcessAsync(samples, profile, _host.Settings, _host.Dictionary, progress, CancellationToken.None));
        }
        catch (Exception ex)
        {
            Log.Error("Dictation failed", ex);
            _hud.ShowError("Something went wrong: " + ex.Message);
            // A pipeline exception ends here, before any history entry is written.
            return;
        }

        Log.Info($"Dictation {result.Outcome}: {result.AudioSeconds:0.0}s audio, whisper {result.TranscribeMs} ms, ai {result.AiMs} ms, profile '{profile.Name}'");

        var inserted = false;
        switch (result.Outcome)
        {
            case DictationOutcome.Success:
                try
                {
                    // If insertion throws, inserted stays false and the entry is still saved so
                    // the text is not lost.
                    await TextInserter.InsertAsync(result.Text, _host.Settings.General.InsertMethod, _host.Settings.General.RestoreClipboard);
                    inserted = true;
                    _hud.ShowDone(result.Message);
                }
                catch (Exception ex)
                {
                    Log.Error("Text insertion failed", ex);
                    _hud.ShowError("Could not insert the text. It is saved in History.");
                }
                break;
            case DictationOutcome.NoSpeech:
                _hud.ShowInfo(result.Message ?? "No speech detected");
                break;
            default:
                _hud.ShowError(result.Message ?? "Dictation failed");
                break;
        }

        // Silence with an empty transcript is dropped; all other outcomes, failures included, are
        // recorded.
        if (result.Outcome == DictationOutcome.NoSpeech && string.IsNullOrWhiteSpace(result.RawTranscript))
            return;

        var entry = new HistoryEntry
        {
            ProfileName = profile.Name,
            Text = result.Text,
            RawTranscript = result.RawTranscript,
            SpokenLanguage = result.SpokenLanguage,
            OutputLanguage = result.OutputLanguage,
            UsedAi = result.UsedAi,
            Inserted = inserted,
            AudioSeconds = Math.Round(result.AudioSeconds, 1),
            TranscribeMs = result.TranscribeMs,
            AiMs = result.AiMs,
            Message = result.Message,
            Corrections = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(result.Corrections, c => $"{c.From} → {c.To}")))
        };
        // HistoryLimit is passed on each add, so a changed limit takes effect with the next entry.
        _host.History.Add(entry, _host.Settings.General.HistoryLimit);

        DictationFinished?.Invoke(entry);
    }
}
