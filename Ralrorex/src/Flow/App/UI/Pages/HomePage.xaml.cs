/*
 * Drives the Flow home page. Refresh checks whether the speech model file exists and whether the
 * chosen AI provider is usable, then fills the status texts, the setup card and the microphone
 * label from those checks. The test pad is press-and-hold. Mouse-down suspends push-to-talk
 * through the shared FlowModule controller and starts its microphone. Mouse-up stops the
 * microphone, lifts the suspension and sends the samples through the controller's manual pipeline
 * for the profile picked in TryProfile. The _recording flag pairs the two handlers, so a release
 * with no started recording does nothing.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using Ralrorex.Flow.App.Services;
using Ralrorex.Flow.Core.Pipeline;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Shell;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Flow.App.UI.Pages;

/// <summary>The Flow home page: setup checklist, profiles and a press-and-hold test pad.</summary>
public partial class HomePage : UserControl, IRefreshable
{
    private bool _recording;
    /// <summary>Push-to-talk is muted while the test pad records, as the controller's Suspend is meant for.</summary>
    private IDisposable? _suspended;

    public HomePage()
    {
        InitializeComponent();
        ProfileList.ItemsSource = AppHost.Current.Settings.Profiles;
        TryProfile.ItemsSource = AppHost.Current.Settings.Profiles;
        // Preselecting index 0 gives the test pad the first profile; with no profile selected,
        // OnTryUp discards the recording.
        TryProfile.SelectedIndex = 0;
    }

    public void Refresh()
    {
        AppHost host = AppHost.Current;
        // Speech counts as ready only when the configured model file exists on disk, so a stored
        // path whose file is gone reads as not set up.
        bool speechReady = File.Exists(host.Settings.Speech.ModelPath);
        AiSettings ai = host.Settings.Ai;
        // Each provider has its own readiness test: Local needs its model file, Server only a
        // non-blank endpoint URL (nothing is contacted), and Online needs the engines to return a
        // text processor; any other value counts as not ready.
        bool chatReady = ai.Provider switch
        {
            AiProvider.Local => File.Exists(ai.LocalModelPath),
            AiProvider.Server => !string.IsNullOrWhiteSpace(ai.EndpointUrl),
            AiProvider.Online => host.Engines.GetTextProcessor() is not null,
            _ => false,
        };

        SpeechStatus.Text = speechReady
            ? Path.GetFileName(host.Settings.Speech.ModelPath) + (host.Settings.Speech.UseGpu ? " · GPU" : " · CPU")
            : "Not set up";
        // Local and Online show their model only when ready and otherwise fall through to the off
        // text; Server shows its URL without checking chatReady, even when the URL is blank.
        AiStatus.Text = ai.Provider switch
        {
            AiProvider.Local when chatReady => Path.GetFileName(ai.LocalModelPath),
            AiProvider.Server => "Server: " + ai.EndpointUrl,
            AiProvider.Online when chatReady => "Online: " + Shell.Online.OnlineAi.Describe(ai.OnlineModel),
            _ => "Off — rule cleanup only",
        };

        var mics = MicrophoneRecorder.ListDevices();
        int chosen = host.Settings.General.MicrophoneDevice;
        // The stored index -1 (what the settings page writes for the default) and any index past
        // the listed devices both show as the Windows default; e.g. chosen 2 with two devices
        // listed falls back.
        MicStatus.Text = mics.Count == 0 ? "No microphone found"
            : chosen >= 0 && chosen < mics.Count ? mics[chosen] : "Windows default";

        // The card hides only when both parts are ready, while the speech button hides as soon as
        // speech alone is ready.
        SetupCard.Visibility = speechReady && chatReady ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        SetupSpeechButton.Visibility = speechReady ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // When the card is visible and speech is ready, the AI model must be the missing part, so
        // only that step is listed.
        SetupText.Text = !speechReady
            ? "1. Download a speech model (recommended: Whisper Large v3 Turbo) — needed to turn speech into text.\n"
              + "2. Download an AI model (recommended: Gemma 3 4B) — needed to translate into English or German, and to apply corrections like \"لا لا\"."
            : "Download an AI model (recommended: Gemma 3 4B) to translate into English or German and to apply "
              + "self-corrections (\"لا لا، قصدي…\"). Arabic → Arabic dictation already works without it.";
    }

    private void OnGoSpeech(object sender, System.Windows.RoutedEventArgs e) => Navigate("speech");
    private void OnGoAi(object sender, System.Windows.RoutedEventArgs e) => Navigate("ai");
    private void OnGoShortcuts(object sender, System.Windows.RoutedEventArgs e) => Navigate("shortcuts");

    /// <summary>
    /// Tags get the "flow." prefix, so OnGoAi goes to "flow.ai".
    /// </summary>
    private static void Navigate(string tag) => Navigation.Go("flow." + tag);

    // The test pad records only while the button is held, then runs the pipeline.
    private void OnTryDown(object sender, MouseButtonEventArgs e)
    {
        // A second press during a recording is ignored, so the microphone starts and push-to-talk
        // is suspended only once per hold.
        if (_recording)
        {
            return;
        }
        try
        {
            // The handle from Suspend is kept until mouse-up disposes it, or is disposed right
            // away in the catch if starting fails.
            _suspended = FlowModule.Controller!.Suspend();
            FlowModule.Controller.Microphone.Start(AppHost.Current.Settings.General.MicrophoneDevice, 120);
            // The flag is set only after Start returns, so a failed start leaves OnTryUp nothing
            // to stop.
            _recording = true;
            // Mouse capture lets the button still receive the release after the pointer leaves it.
            TryButton.CaptureMouse();
            TryButton.Content = UiText.T("Listening… release to stop");
            TryStatus.Text = string.Empty;
        }
        catch (Exception ex)
        {
            _suspended?.Dispose();
            TryStatus.Text = "Microphone unavailable: " + ex.Message;
        }
    }

    private async void OnTryUp(object sender, MouseButtonEventArgs e)
    {
        if (!_recording)
        {
            return;
        }
        // The flag is cleared before any await, so a repeated release is ignored.
        _recording = false;
        TryButton.ReleaseMouseCapture();
        TryButton.Content = UiText.T("Hold to talk");

        // Push-to-talk is resumed right after the samples are taken, before the possibly long
        // pipeline run.
        float[] audio = FlowModule.Controller.Microphone.Stop();
        _suspended?.Dispose();
        if (TryProfile.SelectedItem is not DictationProfile profile)
        {
            return;
        }

        // Disabling the button blocks a new recording during processing; finally re-enables it on
        // success and failure alike.
        TryButton.IsEnabled = false;
        TryStatus.Text = "Transcribing…";
        try
        {
            // Progress<T> posts reports to the context it was created on, here the UI thread, so
            // TryStatus can be set directly; stages other than Cleaning and Translating read as
            // transcribing.
            var progress = new Progress<PipelineStage>(stage => TryStatus.Text = stage switch
            {
                PipelineStage.Cleaning => "Polishing…",
                PipelineStage.Translating => "Translating…",
                _ => "Transcribing…",
            });
            DictationResult result = await FlowModule.Controller.ProcessManualAsync(audio, profile, progress);

            TryResult.Text = result.Outcome == DictationOutcome.Success ? result.Text : string.Empty;
            // For example, 3.24 s of audio with 800 ms speech and 400 ms AI and no message gives
            // "3.2s audio · speech 800 ms · AI 400 ms".
            TryStatus.Text = result.Outcome == DictationOutcome.Success
                ? $"{result.AudioSeconds:0.0}s audio · speech {result.TranscribeMs} ms"
                  + (result.UsedAi ? $" · AI {result.AiMs} ms" : "")
                  + (result.Message is null ? "" : " · " + result.Message)
                : result.Message ?? "Nothing recognised";
            // The raw transcript is shown for every outcome, so it stays visible even when the
            // result is not a success.
            TryRaw.Text = string.IsNullOrEmpty(result.RawTranscript) ? string.Empty : "Raw transcript: " + result.RawTranscript;
        }
        catch (Exception ex)
        {
            TryStatus.Text = "Failed: " + ex.Message;
        }
        finally
        {
            TryButton.IsEnabled = true;
            // Status cards are rechecked after every attempt.
            Refresh();
        }
    }
}
