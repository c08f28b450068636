/*
 * Shows a live call as a scrolling list of speech bubbles: it starts and stops a CallSession away
 * from the UI thread and passes the session's events back through the dispatcher. StartCall runs
 * CallSession.Check, clears the screen and starts the session on a worker thread. It then
 * subscribes to LineAdded, LineChanged and Problem, and starts a 100 ms timer that polls audio
 * levels, the clock and the status. StopCallAsync stops and disposes the session, keeps its
 * transcript as the last call, saves it if settings allow and offers a summary. The _starting,
 * _stopping and _closeAfterStop flags coordinate these steps with OnClosing, so a close request
 * during a call becomes a stop followed by a close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ralrorex.Calls.App.Services;
using Ralrorex.Calls.Core;
using Ralrorex.Flow.App;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Calls.App.UI;

/// <summary>The window that translates a live call — one bubble per utterance.</summary>
public partial class CallWindow : Window
{
    /// <summary>
    /// Drives Tick ten times a second while a session runs; StartCall starts it once the session
    /// exists and StopCallAsync stops it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Keyed by the CallLine instance the session raises, so UpdateBubble can find the header and
    /// translation of the same bubble when its line changes later.
    /// </summary>
    private readonly Dictionary<CallLine, (TextBlock Header, TextBlock Translation)> _bubbles = new();

    private CallSession? _session;
    private CallTranscript? _lastCall;
    private CancellationTokenSource? _summaryCts;
    private bool _stopping;
    /// <summary>
    /// Covers the await in StartCall, while _session is still null, so OnClosing and a second
    /// StartCall can tell that a start is in progress.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Set by OnClosing and checked after a start and after a stop, so the deferred close is
    /// carried out.
    /// </summary>
    private bool _closeAfterStop;

    public CallWindow()
    {
        InitializeComponent();

        var screen = SystemParameters.WorkArea;
        // Places the window 24 pixels inside the top-right corner of the work area; for example, a
        // right edge of 1920 and a Width of 400 give Left 1496.
        Left = screen.Right - Width - 24;
        Top = screen.Top + 24;
        // Reads CallsModule.Settings, so the module must be started before this window is created.
        Frame.Opacity = CallsModule.Settings.Opacity;

        _timer.Tick += (_, _) => Tick();
        UpdateState();
    }

    /// <summary>Whether a session is running and not winding down.</summary>
    internal bool IsListening => _session is not null && !_stopping;

    internal async void StartCall()
    {
        // Refuses a second start while a session runs or is still being created.
        if (_session is not null || _starting)
        {
            return;
        }

        var settings = CallsModule.Settings;
        // A non-null result is a message for the user, and no session is started.
        var problem = CallSession.Check(settings, out _);
        if (problem is not null)
        {
            ShowStatus(problem, problem: true);
            return;
        }

        // A new call starts with a clean screen.
        foreach (var line in _bubbles.Keys.ToList())
        {
            _bubbles.Remove(line);
        }

        LinesPanel.Children.Clear();
        LinesPanel.Children.Add(EmptyText);
        SummaryBar.Visibility = Visibility.Collapsed;
        SummaryBox.Visibility = Visibility.Collapsed;
        SummaryBox.Text = string.Empty;
        _lastCall = null;

        try
        {
            _starting = true;
            StartStopButton.IsEnabled = false;
            ShowStatus("Starting…", problem: false);

            // Opening the session runs on a worker thread so the window stays responsive; the
            // await brings the assignment back to the UI thread.
            _session = await Task.Run(() => CallSession.Start(settings));
        }
        catch (Exception ex)
        {
            Log.Error("Calls: starting failed", ex);
            ShowStatus("The call could not start: " + ex.Message, problem: true);
            _session = null;
            UpdateState();
            // A close was requested during the failed start, and with no session to stop, the
            // window closes now.
            if (_closeAfterStop)
            {
                // Cleared here because finally runs only after Close, which would otherwise be
                // cancelled again.
                _starting = false;
                Close();
            }

            return;
        }
        finally
        {
            _starting = false;
        }

        // The window was asked to close while the session was starting.
        if (_closeAfterStop)
        {
            // Stops the session that has just started; because _closeAfterStop is set, the end of
            // StopCallAsync then closes the window.
            _ = StopCallAsync();
            return;
        }

        // Session events can arrive on other threads, so each handler posts its UI work to the
        // dispatcher.
        _session.LineAdded += line => Dispatcher.BeginInvoke(() => AddBubble(line));
        _session.LineChanged += line => Dispatcher.BeginInvoke(() => UpdateBubble(line));
        _session.Problem += message => Dispatcher.BeginInvoke(() => ShowStatus(message, problem: true));

        _timer.Start();
        ShowStatus("Listening · translation with " + _session.ModelName, problem: false);
        UpdateState();
        CallsModule.RaiseChanged();

        // Load the speech model now so the first sentence is not the one that
        // waits for it.
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs without being awaited; a failure is only logged and the call continues.
                await FlowModule.Host.Engines.Transcriber.WarmUpAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warn("Calls: speech model warm-up failed", ex);
            }
        });
    }

    internal async Task StopCallAsync()
    {
        // Returns when there is nothing to stop or a stop is already running, so repeated clicks
        // or closes do not stop the session twice.
        if (_session is null || _stopping)
        {
            return;
        }

        // Setting this first makes IsListening false and lets UpdateState disable the button while
        // the last sentences are translated.
        _stopping = true;
        UpdateState();
        ShowStatus("Stopping… translating the last sentences", problem: false);

        // The local copy keeps the transcript reachable after _session is cleared below.
        var session = _session;
        try
        {
            try
            {
                await session.StopAsync();
            }
            finally
            {
                // Disposal runs even if StopAsync throws; errors from either are logged and the
                // window still resets.
                await session.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Calls: stopping failed", ex);
        }

        _timer.Stop();
        ThemLevel.Value = 0;
        MeLevel.Value = 0;
        _session = null;
        _stopping = false;

        var call = session.Transcript;
        // An empty call is not kept, so no summary bar or save is offered for it.
        _lastCall = call.Lines.Count > 0 ? call : null;

        if (_lastCall is not null)
        {
            SummaryBar.Visibility = Visibility.Visible;
            SummaryButton.IsEnabled = true;
            // Save returns false both when keeping calls is off and when writing fails, and both
            // cases show the same text.
            SavedText.Text = UiText.T(Save(call) ? "Saved under Calls → Past calls." : "Not saved (keeping calls is off).");
        }

        ShowStatus(
            call.Lines.Count == 0 ? "Call ended. Nothing was heard." : $"Call ended · {call.Lines.Count} sentences.",
            problem: false);
        UpdateState();
        CallsModule.RaiseChanged();

        if (_closeAfterStop)
        {
            // Close is posted so that it runs after this method returns; the IsLoaded check skips
            // it if the window is no longer loaded.
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded)
                {
                    Close();
                }
            });
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While a session exists or is starting, the close is cancelled and turned into a stop;
        // the later Close call then passes this check.
        if (_session is not null || _starting)
        {
            // Finish the call properly — the own-translation tail must not be
            // lost — and close once the session has stopped.
            e.Cancel = true;
            _closeAfterStop = true;
            _ = StopCallAsync();
            return;
        }

        // Cancels a running summary, which OnSummarize catches silently.
        _summaryCts?.Cancel();
        base.OnClosing(e);
    }

    // -------------------------------------------------------------------------
    // The conversation
    // -------------------------------------------------------------------------

    private void Tick()
    {
        // A local copy, because StopCallAsync can set _session to null between ticks.
        var session = _session;
        if (session is null)
        {
            return;
        }

        ThemLevel.Value = session.Audio.ThemLevel;
        MeLevel.Value = session.Audio.MeLevel;

        var elapsed = DateTime.Now - session.Transcript.Started;
        // The format changes at one hour: 59 min 59 s shows "59:59" and 1 h 2 min 5 s shows
        // "1:02:05".
        ClockText.Text = elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");

        // A Tag of true marks a problem message, and the live status does not overwrite it until
        // ShowStatus's 8-second timer clears the tag.
        if (!_stopping && StatusText.Tag is not true)
        {
            var source = session.Audio.ThemSourceName.Length > 0 ? " to " + session.Audio.ThemSourceName : string.Empty;
            var state = session.Audio.ThemSpeaking
                ? "They are speaking…"
                : session.Audio.MeSpeaking ? "You are speaking…" : "Listening" + source;
            // For example, Waiting 2 adds " · 2 being translated".
            var waiting = session.Waiting > 0 ? $" · {session.Waiting} being translated" : string.Empty;
            StatusText.Text = state + waiting + " · " + session.ModelName;
        }
    }

    private void AddBubble(CallLine line)
    {
        // Removing the placeholder when it is not a child has no effect, so every bubble can make
        // this call.
        LinesPanel.Children.Remove(EmptyText);

        var them = line.Speaker == Speaker.Them;
        var size = CallsModule.Settings.FontSize;

        var who = new TextBlock
        {
            FontSize = 11,
            Foreground = (Brush)FindResource("RfTextMuted"),
            Margin = new Thickness(0, 0, 0, 3)
        };

        // Shows an ellipsis until LineChanged delivers the translation through UpdateBubble.
        var translation = new TextBlock
        {
            Text = "…",
            FontSize = size,
            FontFamily = (FontFamily)FindResource("RfBrandFont"),
            TextWrapping = TextWrapping.Wrap,
            FlowDirection = IsRtl(line.TranslationLanguage) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Left
        };

        // The original text is 4 points smaller but never below 11: size 18 gives 14, and size 13
        // gives 11.
        var original = new TextBlock
        {
            Text = line.Original,
            FontSize = Math.Max(11, size - 4),
            Foreground = (Brush)FindResource("RfTextMuted"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            FlowDirection = IsRtl(line.OriginalLanguage) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };

        var stack = new StackPanel();
        stack.Children.Add(who);
        stack.Children.Add(translation);
        stack.Children.Add(original);

        // Their lines leave 36 pixels free on the right and yours 36 on the left, so the two sides
        // read as a chat.
        var bubble = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 9),
            Margin = them ? new Thickness(0, 0, 36, 8) : new Thickness(36, 0, 0, 8),
            Background = (Brush)FindResource(them ? "RfSurface" : "RfAccentSoft"),
            BorderBrush = (Brush)FindResource("RfBorder"),
            BorderThickness = new Thickness(1),
            ToolTip = UiText.T("Double-click to copy the translation")
        };

        bubble.MouseLeftButtonDown += (_, e) =>
        {
            // Reads line.Translation at click time, so a double-click copies the latest
            // translation.
            if (e.ClickCount == 2 && !string.IsNullOrEmpty(line.Translation))
            {
                TryCopy(line.Translation);
                ShowStatus("Translation copied.", problem: false);
            }
        };

        _bubbles[line] = (who, translation);
        SetHeader(line, who);

        // Keep up with the conversation unless the reader scrolled away.
        var atBottom = Scroller.VerticalOffset >= Scroller.ScrollableHeight - 4;
        LinesPanel.Children.Add(bubble);
        // The bottom test is made before the bubble is added, because adding it raises
        // ScrollableHeight; the 4-pixel slack absorbs rounding.
        if (atBottom)
        {
            Scroller.ScrollToEnd();
        }
    }

    private void UpdateBubble(CallLine line)
    {
        if (!_bubbles.TryGetValue(line, out var bubble))
        {
            return;
        }

        bubble.Translation.Text = line.Translation;
        SetHeader(line, bubble.Header);

        // Uses an 80-pixel slack, wider than AddBubble's, so a reader near the end keeps following
        // when a translation grows the last bubble.
        if (Scroller.VerticalOffset >= Scroller.ScrollableHeight - 80)
        {
            Scroller.ScrollToEnd();
        }
    }

    private static void SetHeader(CallLine line, TextBlock header)
    {
        var who = line.Speaker == Speaker.Them ? "Them" : "You";
        var languages = LanguageInfo.ShortLabel(line.OriginalLanguage) + " → " + LanguageInfo.ShortLabel(line.TranslationLanguage);
        // A LatencyMs of 0 or less means the line is still being translated; 2400 ms shows " · 2.4
        // s".
        var latency = line.LatencyMs > 0 ? $" · {line.LatencyMs / 1000.0:0.0} s" : " · translating…";
        header.Text = $"{who} · {line.Time:HH:mm:ss} · {languages}{latency}";
    }

    // -------------------------------------------------------------------------
    // Small helpers
    // -------------------------------------------------------------------------

    private void UpdateState()
    {
        // The same test as IsListening.
        var listening = _session is not null && !_stopping;
        StartStopButton.Content = _stopping ? "Stopping…" : listening ? "Stop" : "Start";
        StartStopButton.IsEnabled = !_stopping;
        StateDot.Fill = (Brush)FindResource(listening ? "RfSuccess" : "RfTextMuted");

        var settings = CallsModule.Settings;
        // The text for which sides are heard follows ListenToCall first; ListenToMe only matters
        // when the call itself is heard.
        var sides = settings.ListenToCall
            ? (settings.ListenToMe ? "both sides" : "the other person only")
            : "your microphone only";
        LanguagesText.Text = $"{LanguageInfo.EnglishName(settings.TheirLanguage)} ⇄ {LanguageInfo.EnglishName(settings.MyLanguage)} · " + sides;
    }

    private void ShowStatus(string text, bool problem)
    {
        StatusText.Text = text;
        StatusText.Foreground = (Brush)FindResource(problem ? "RfWarning" : "RfTextMuted");
        StatusText.Tag = problem;

        // A problem stays highlighted for 8 seconds by a one-shot timer, after which the color
        // returns to muted and Tick may write the status again.
        if (problem)
        {
            var clear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            clear.Tick += (_, _) =>
            {
                clear.Stop();
                StatusText.Tag = null;
                StatusText.Foreground = (Brush)FindResource("RfTextMuted");
            };
            clear.Start();
        }
    }

    /// <summary>Right-to-left for Arabic; everything else flows left to right.</summary>
    private static bool IsRtl(string language) => language == "ar";

    private static void TryCopy(string text)
    {
        try
        {
            // Clipboard access can throw when another process has the clipboard open; the failure
            // is only logged.
            Clipboard.SetText(text);
        }
        catch (Exception ex)
        {
            Log.Warn("Calls: copying failed", ex);
        }
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private async void OnStartStop(object sender, RoutedEventArgs e)
    {
        // Decides by _session alone; while a start is running, _session is null but the button is
        // disabled.
        if (_session is null)
        {
            StartCall();
        }
        else
        {
            await StopCallAsync();
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // During a call this copies the live transcript, and afterwards the last call that ended.
        var call = _session?.Transcript ?? _lastCall;
        if (call is null || call.Lines.Count == 0)
        {
            return;
        }

        TryCopy(call.ToMarkdown());
        ShowStatus("The conversation was copied.", problem: false);
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Only the screen is cleared; the transcript keeps its lines, and later changes to cleared
        // lines find no bubble and are ignored.
        _bubbles.Clear();
        LinesPanel.Children.Clear();
        LinesPanel.Children.Add(EmptyText);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private async void OnSummarize(object sender, RoutedEventArgs e)
    {
        var call = _lastCall;
        if (call is null)
        {
            return;
        }

        SummaryButton.IsEnabled = false;
        SummaryBox.Visibility = Visibility.Visible;
        // A placeholder shown while the model works, replaced by the summary or by an error.
        SummaryBox.Text = "جارٍ تلخيص المكالمة…";

        _summaryCts = new CancellationTokenSource();
        try
        {
            // The summary is stored on the transcript before saving, so the saved call includes
            // it.
            call.Summary = await CallsModule.SummarizeAsync(call, _summaryCts.Token);
            SummaryBox.Text = call.Summary;
            if (Save(call))
            {
                SavedText.Text = UiText.T("Saved with the summary under Calls → Past calls.");
                CallsModule.RaiseChanged();
            }
        }
        catch (OperationCanceledException)
        {
            // Closed while the model was working.
        }
        catch (Exception ex)
        {
            Log.Error("Calls: summary failed", ex);
            SummaryBox.Text = "The summary failed: " + ex.Message;
            // The button is re-enabled only after a failure, so a retry is possible; after success
            // it stays disabled.
            SummaryButton.IsEnabled = true;
        }
    }

    private static bool Save(CallTranscript call)
    {
        // With keeping calls turned off, nothing is written and callers report the call as not
        // saved.
        if (!CallsModule.Settings.SaveTranscripts)
        {
            return false;
        }

        try
        {
            CallsModule.Store.Save(call);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Calls: saving the call failed", ex);
            return false;
        }
    }
}
