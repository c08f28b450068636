using System.Diagnostics;
using System.Threading.Channels;
using Ralrorex.Calls.Core;
using Ralrorex.Flow.App;
using Ralrorex.Shared;
using Ralrorex.Write.App.Services;

namespace Ralrorex.Calls.App.Services;

/// <summary>A live call: captured audio → speech recognition → translation → transcript.</summary>
/// <remarks>
/// <para>Two asynchronous queues connect the stages — callers hear, people talk, and translation
/// is slower than speech — and each queue is drained by one task, so translations stay in the
/// order the lines happened. The counter <see cref="Waiting"/> reaches zero only when every
/// sentence has been translated or dropped, which is what makes it trustworthy as the progress
/// indicator.</para>
/// </remarks>
internal sealed class CallSession : IAsyncDisposable
{
    private readonly CallSettings _settings;
    private readonly CallAudio _audio;
    private readonly WriteModel _model;
    /// <summary>
    /// Both queues are unbounded, and each has exactly one reader task, so sentences are recognised
    /// and translated in the order they were captured, however slow each stage is.
    /// </summary>
    private readonly Channel<(Speaker Speaker, float[] Samples, DateTime End)> _heard = Channel.CreateUnbounded<(Speaker, float[], DateTime)>();
    private readonly Channel<(CallLine Line, DateTime End)> _toTranslate = Channel.CreateUnbounded<(CallLine, DateTime)>();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private Task? _hearing, _translating;
    /// <summary>
    /// Goes up once per captured utterance and comes down exactly once for it: when it is skipped
    /// as echo, dropped as noise, fails recognition, or finishes translation (even a failed one).
    /// </summary>
    private int _waiting;

    private CallSession(CallSettings settings, WriteModel model)
    {
        _settings = settings;
        _model = model;
        _audio = new CallAudio(settings);
        Transcript = new CallTranscript { TheirLanguage = settings.TheirLanguage, MyLanguage = settings.MyLanguage };
    }

    /// <summary>The conversation, from the first sentence onward.</summary>
    public CallTranscript Transcript { get; }

    /// <summary>A line was added to the transcript — its text is final, its translation may not be.</summary>
    public event Action<CallLine>? LineAdded;
    /// <summary>A line's translation arrived.</summary>
    public event Action<CallLine>? LineChanged;
    /// <summary>A part of the call has failed; the call goes on.</summary>
    public event Action<string>? Problem;

    /// <summary>The name of the AI model translating the call, as the user configured it.</summary>
    public string ModelName => _model.Name;

    /// <summary>The levels being captured — what the activity panel shows while the call runs.</summary>
    public CallAudio Audio => _audio;

    /// <summary>Sentences that have been heard or said but not yet translated.</summary>
    public int Waiting => Volatile.Read(ref _waiting);

    /// <summary>What stands between the settings and a running call, or why nothing does.</summary>
    public static string? Check(CallSettings settings, out WriteModel? model)
    {
        model = null;
        if (settings.ListenToCall == false && settings.ListenToMe == false)
        {
            return "Turn on at least one side to translate: the call's sound or your microphone.";
        }
        if (settings.TheirLanguage == settings.MyLanguage)
        {
            return "Your language and the other person's language are the same. Choose two different languages.";
        }
        if (FlowModule.IsRunning == false)
        {
            return "Calls uses Talk Flow's speech model. Turn Talk Flow on under Ralrorex → General.";
        }
        if (FlowModule.Host.Engines.Transcriber.IsConfigured == false)
        {
            return "Calls uses Talk Flow's speech model, and none is chosen yet. Choose one under Talk Flow → Speech recognition.";
        }
        model = CallsModule.Model();
        return model.Processor is not null ? null : model.Problem ?? "No AI model is available for translation.";
    }

    /// <summary>Starts listening and translating. Throws when <see cref="Check"/> finds a blocker.</summary>
    public static CallSession Start(CallSettings settings)
    {
        var problem = Check(settings, out var model);
        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }
        var session = new CallSession(settings, model!);
        // Handlers are attached before the audio starts, so no utterance can be raised with nobody
        // listening.
        session._audio.Utterance += (speaker, samples, end) =>
        {
            // Counted before it is queued, so Waiting never shows zero while a sentence sits in
            // the queue.
            Interlocked.Increment(ref session._waiting);
            session._heard.Writer.TryWrite((speaker, samples, end));
        };
        session._audio.Failed += message => session.Problem?.Invoke(message);
        session._hearing = Task.Run(session.HearAsync);
        session._translating = Task.Run(session.TranslateAsync);
        session._audio.Start();
        Log.Info($"Calls: started ({settings.TheirLanguage}→{settings.MyLanguage}, call={settings.ListenToCall}, mic={settings.ListenToMe}, model={model!.Name})");
        return session;
    }

    /// <summary>Stops capturing, then lets the sentences already heard finish their translation.</summary>
    public async Task StopAsync()
    {
        _audio.Stop();
        // Completing the first queue ends HearAsync, whose finally completes the second queue,
        // which ends TranslateAsync; this chain is what lets the wait below finish on its own.
        _heard.Writer.TryComplete();
        var finished = Task.WhenAll(_hearing ?? Task.CompletedTask, _translating ?? Task.CompletedTask);
        // Pending translations get at most 45 seconds; after that the token cancels whatever is
        // still running, and the remaining lines keep no translation.
        if (await Task.WhenAny(finished, Task.Delay(TimeSpan.FromSeconds(45))) != finished)
        {
            Log.Warn("Calls: stopped before the last sentences were translated");
            _cts.Cancel();
        }
        Transcript.Ended = DateTime.Now;
        Log.Info($"Calls: ended with {Transcript.Lines.Count} lines");
    }

    public async ValueTask DisposeAsync()
    {
        // Ended is only set by StopAsync, so this runs the orderly stop only when it has not
        // happened yet.
        if (Transcript.Ended is null)
        {
            await StopAsync();
        }
        // Cancelled only after the stop, so disposal never cuts short the translations StopAsync
        // waited for.
        _cts.Cancel();
        _audio.Dispose();
        _cts.Dispose();
    }

    /// <summary>
    /// Tests one sentence: the recognition and the translation, timed. Used by Settings, so that a
    /// problem with the speech model or the AI model shows before the first real call.
    /// </summary>
    public static async Task<(string Original, string Translation, long HearMs, long TranslateMs)> TestAsync(float[] samples, string from, string to, CancellationToken ct)
    {
        var model = CallsModule.Model();
        if (model.Processor is null)
        {
            throw new InvalidOperationException(model.Problem ?? "No AI model is available for translation.");
        }

        var clock = Stopwatch.StartNew();
        var heard = await FlowModule.Host.Engines.Transcriber.TranscribeAsync(new Ralrorex.Flow.Core.Speech.TranscriptionRequest(samples, from, false, CallPrompts.SpeechHint(from)), ct);
        var hearMs = clock.ElapsedMilliseconds;
        clock.Restart();
        var original = CallPrompts.CleanTranscript(heard.Text);
        var translated = CallPrompts.Clean(await model.Processor.CompleteAsync(CallPrompts.Translate(original, from, to, ""), ct));
        return (original, translated, hearMs, clock.ElapsedMilliseconds);
    }

    private async Task HearAsync()
    {
        var transcriber = FlowModule.Host.Engines.Transcriber;
        try
        {
            await foreach (var (speaker, samples, end) in _heard.Reader.ReadAllAsync(_cts.Token))
            {
                // Treats the samples as 16000 per second; 32000 samples give 2 seconds, and
                // subtracting that from end gives when the utterance began.
                var seconds = samples.Length / 16000d;
                // A microphone utterance that overlaps the other side's speech is taken as their
                // voice coming back through the speakers, and is dropped before any recognition
                // time is spent on it.
                if (speaker == Speaker.Me && _audio.OverlapsThem(end.AddSeconds(-seconds), end))
                {
                    Log.Info("Calls: skipped a microphone sentence while the other person was talking (echo)");
                    Interlocked.Decrement(ref _waiting);
                    continue;
                }
                var language = speaker == Speaker.Them ? _settings.TheirLanguage : _settings.MyLanguage;
                var target = speaker == Speaker.Them ? _settings.MyLanguage : _settings.TheirLanguage;
                try
                {
                    // The other side's language is fixed, but for the microphone it is left null
                    // so the recogniser detects it; the check below needs that detected language
                    // to spot the other person's voice.
                    var heard = await transcriber.TranscribeAsync(new Ralrorex.Flow.Core.Speech.TranscriptionRequest(samples, speaker == Speaker.Them ? language : null, false, CallPrompts.SpeechHint(language)), _cts.Token);
                    var text = CallPrompts.CleanTranscript(heard.Text);
                    if (CallPrompts.IsHallucination(text) || (speaker == Speaker.Me && heard.DetectedLanguage == _settings.TheirLanguage))
                    {
                        // A pause mistaken for a sentence, or the other person's voice picked up by the microphone.
                        Interlocked.Decrement(ref _waiting);
                        continue;
                    }
                    var line = new CallLine
                    {
                        Speaker = speaker,
                        Time = DateTime.Now,
                        Original = text,
                        OriginalLanguage = language,
                        TranslationLanguage = target
                    };
                    // TranslateAsync reads the list under the same lock to build its context.
                    lock (_gate)
                    {
                        Transcript.Lines.Add(line);
                    }
                    // Raised before the line is queued, so listeners always see a line added
                    // before its change.
                    LineAdded?.Invoke(line);
                    _toTranslate.Writer.TryWrite((line, end));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation must end the loop; it is not reported as a recognition problem.
                    throw;
                }
                catch (Exception ex)
                {
                    Interlocked.Decrement(ref _waiting);
                    Log.Error("Calls: speech recognition failed", ex);
                    Problem?.Invoke("Speech recognition failed: " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs however the loop ends, so TranslateAsync always gets to finish.
            _toTranslate.Writer.TryComplete();
        }
    }

    private async Task TranslateAsync()
    {
        try
        {
            await foreach (var (line, end) in _toTranslate.Reader.ReadAllAsync(_cts.Token))
            {
                // The last lines of both sides, as context for the translation.
                string context;
                lock (_gate)
                {
                    // Only lines before this one are context; at index 10 that is lines 6 to 9,
                    // and the first line gets an empty context.
                    var index = Transcript.Lines.IndexOf(line);
                    context = string.Join("\n", Transcript.Lines.Take(index).TakeLast(4)
                        .Select(l => (l.Speaker == Speaker.Them ? "Them" : "Me") + ": " + l.Original));
                }
                try
                {
                    var translated = await _model.Processor!.CompleteAsync(CallPrompts.Translate(line.Original, line.OriginalLanguage, line.TranslationLanguage, context), _cts.Token);
                    line.Translation = CallPrompts.Clean(translated);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error("Calls: translation failed", ex);
                    // A failed translation still counts as done, so Waiting can reach zero and the
                    // line shows a marker rather than staying blank.
                    line.Translation = "(translation failed)";
                    Problem?.Invoke("Translation failed: " + ex.Message);
                }
                // Measured from the end of the speech, so it includes the time spent waiting in
                // both queues as well as recognition and translation.
                line.LatencyMs = (long)(DateTime.UtcNow - end).TotalMilliseconds;
                Interlocked.Decrement(ref _waiting);
                LineChanged?.Invoke(line);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
