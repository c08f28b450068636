using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Flow.App.Services;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Snap.Core.Text;
using AppHost = Ralrorex.Snap.App.Services.AppHost;

// The Voices page — a cloud voice (ElevenLabs, or OpenAI or a server that speaks that API),
// a natural voice downloaded onto the PC, how fast, and the Windows voices, which read
// while there is neither.
namespace Ralrorex.Snap.App.UI.Pages;

/// <summary>
/// Picks the voices that read text aloud — a cloud voice, a downloaded natural voice, or
/// the installed Windows voices — for Arabic, English and German, and how fast they speak.
/// </summary>
public partial class VoicesPage : UserControl, IRefreshable
{
    /// <summary>The sentences the test buttons speak, by language — in that language, so
    /// that what you hear is what that voice sounds like.</summary>
    private static readonly Dictionary<string, string> Samples = new()
    {
        ["ar"] = "مرحباً، هذا اختبار للصوت العربي في ريجل.",
        ["en"] = "Hello, this is a test of the English voice in Ralrorex.",
        ["de"] = "Hallo, das ist ein Test der deutschen Stimme in Ralrorex.",
    };

    private bool _loading, _downloading;

    /// <summary>The voices your ElevenLabs account can use, fetched with your key; null
    /// until they have been loaded.</summary>
    private IReadOnlyList<CloudVoice>? _elevenVoices;

    public VoicesPage()
    {
        InitializeComponent();
    }

    /// <inheritdoc/>
    public void Refresh()
    {
        _loading = true;
        var speech = AppHost.Current.Settings.Speech;
        var missing = new List<string>();
        Fill(ArabicBox, "ar", speech.ArabicVoice, "Arabic", missing);
        Fill(EnglishBox, "en", speech.EnglishVoice, "English", missing);
        Fill(GermanBox, "de", speech.GermanVoice, "German", missing);
        FillCloud();
        NaturalBox.IsChecked = speech.Natural;
        FillNatural();
        RateSlider.Value = speech.Rate;
        // The rate is printed here as well because OnRateChanged ignores changes made while
        // _loading is set.
        RateText.Text = $"{speech.Rate:0.0}×";
        MissingCard.Visibility = missing.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The text is set even when the card is hidden. With two languages missing it reads "No
        // Arabic / German voice is installed on this PC."
        MissingText.Text = "No " + string.Join(" / ", missing) + " voice is installed on this PC.";
        _loading = false;
    }

    /// <summary>The cloud voice — which service reads, who speaks for it, how it is told
    /// to, and the model behind them. The ElevenLabs voices come from your account once
    /// they have been loaded.</summary>
    private void FillCloud()
    {
        var speech = AppHost.Current.Settings.Speech;
        // Refresh calls this with _loading already true. Keep that value and restore it at the end
        // instead of clearing it, or Refresh's own guard would end early. While the flag is set,
        // the SelectionChanged events raised by setting ItemsSource and SelectedValue below do not
        // write back to the settings.
        var wasLoading = _loading;
        _loading = true;
        CloudBox.ItemsSource = new List<Choice>
        {
            new(string.Empty, "Off — use the local voices"),
            new("elevenlabs", "ElevenLabs"),
            new("openai", "OpenAI (or a compatible server)"),
        };
        CloudBox.SelectedValue = speech.Cloud;
        var eleven = speech.Cloud == "elevenlabs";
        var on = speech.Cloud.Length > 0;
        foreach (var box in new FrameworkElement[] { CloudKeyBox, CloudModelBox, CloudVoiceBox })
        {
            box.IsEnabled = on;
        }

        CloudModelBox.ItemsSource = (eleven ? CloudVoices.ElevenLabsModels : CloudVoices.OpenAiModels).Select(m => new Choice(m.Id, m.Name)).ToList();
        // With no saved model, the first entry of the service's model list is shown. That list
        // must not be empty. The setting itself stays empty until the user picks a model.
        CloudModelBox.SelectedValue = speech.CloudModel.Length > 0 ? speech.CloudModel : (eleven ? CloudVoices.ElevenLabsModels : CloudVoices.OpenAiModels)[0].Id;

        // ElevenLabs: the voices loaded from your account, if any. OpenAI: its fixed list.
        var voices = eleven ? _elevenVoices ?? [] : CloudVoices.OpenAiVoices;
        var voiceChoices = voices.Select(v => new Choice(v.Id, v.Name + (v.Description.Length > 0 ? " — " + v.Description : string.Empty))).ToList();

        // A voice you saved but that the account list no longer has shows as-is rather
        // than silently changing the saved choice.
        if (eleven && speech.CloudVoice.Length > 0 && voiceChoices.All(c => !Equals(c.Value, speech.CloudVoice)))
        {
            // The saved voice goes first, so the selection below finds it even before the
            // account's voices are loaded.
            voiceChoices.Insert(0, new Choice(speech.CloudVoice, "Your chosen voice (" + speech.CloudVoice + ")"));
        }

        // With no loaded voices and nothing saved, this placeholder has an empty value. Choosing
        // it stores an empty CloudVoice, as if no voice had been chosen.
        if (eleven && voiceChoices.Count == 0)
        {
            voiceChoices.Add(new Choice(string.Empty, "George — a premade voice that speaks every language"));
        }

        CloudVoiceBox.ItemsSource = voiceChoices;
        // FirstOrDefault is null only when the list is empty. The placeholder above means
        // ElevenLabs never has an empty list.
        CloudVoiceBox.SelectedValue = speech.CloudVoice.Length > 0 ? speech.CloudVoice : voiceChoices.FirstOrDefault()?.Value;

        LoadVoicesButton.Visibility = eleven ? Visibility.Visible : Visibility.Collapsed;
        var openAi = speech.Cloud == "openai" ? Visibility.Visible : Visibility.Collapsed;
        StyleLabel.Visibility = CloudStyleBox.Visibility = AddressLabel.Visibility = CloudAddressBox.Visibility = openAi;
        CloudStyleBox.Text = speech.CloudStyle;
        CloudAddressBox.Text = speech.CloudBaseUrl;

        CloudStatus.Text = !on
            ? string.Empty
            : speech.CloudKey.Length > 0
                ? "✓ Key saved (encrypted for your Windows user). Read aloud now uses this voice."
                : "Paste your key and press Save key.";
        // This puts back the caller's state. From Refresh it stays true until Refresh finishes.
        _loading = wasLoading;
    }

    /// <summary>Which service reads your text — ElevenLabs, OpenAI, or the local voices.
    /// Switching service clears the saved key, voice and model, so one service's settings
    /// are never left for the other.</summary>
    private void OnCloudChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || CloudBox.SelectedValue is not string service)
        {
            return;
        }

        var speech = AppHost.Current.Settings.Speech;
        // Picking the service that is already saved keeps its key, voice and model and only
        // refreshes the page.
        if (service != speech.Cloud)
        {
            speech.Cloud = service;
            speech.CloudKey = string.Empty;
            speech.CloudVoice = string.Empty;
            speech.CloudModel = string.Empty;
            _elevenVoices = null;
        }

        FillCloud();
    }

    /// <summary>"Save key" — the key is encrypted for your Windows user before it is saved,
    /// so it never sits on disk as text. Cleared from the box once saved. For ElevenLabs it
    /// then fetches the account's voices.</summary>
    private async void OnCloudKey(object sender, RoutedEventArgs e)
    {
        var speech = AppHost.Current.Settings.Speech;
        var key = CloudKeyBox.Password.Trim();
        // An empty box stores an empty key, so saving with nothing typed removes the saved key.
        speech.CloudKey = key.Length == 0 ? string.Empty : WindowsIntegration.Protect(key);
        CloudKeyBox.Clear();
        FillCloud();
        // The key just typed is used directly, so it does not have to be decrypted again.
        if (speech.Cloud == "elevenlabs" && key.Length > 0)
        {
            await LoadVoicesAsync(key);
        }
    }

    /// <summary>"Load my voices" — fetches the voices of your ElevenLabs account with the
    /// saved key.</summary>
    private async void OnLoadVoices(object sender, RoutedEventArgs e)
    {
        var speech = AppHost.Current.Settings.Speech;
        if (speech.CloudKey.Length > 0)
        {
            await LoadVoicesAsync(WindowsIntegration.Unprotect(speech.CloudKey));
        }
    }

    private async Task LoadVoicesAsync(string key)
    {
        CloudStatus.Text = UiText.T("Loading your ElevenLabs voices…");
        try
        {
            // The fetch cannot be cancelled. The page waits until it ends or fails.
            _elevenVoices = await CloudSpeaker.ElevenLabsVoicesAsync(key, CancellationToken.None);
            FillCloud();
            CloudStatus.Text = $"✓ {_elevenVoices.Count} voices. Add more (also Arabic voices) in ElevenLabs' Voice Library, then load again.";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            CloudStatus.Text = "Could not load the voices: " + exception.Message;
        }
    }

    /// <summary>The model behind the cloud voice.</summary>
    private void OnCloudModel(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && CloudModelBox.SelectedValue is string model)
        {
            AppHost.Current.Settings.Speech.CloudModel = model;
        }
    }

    /// <summary>The cloud voice picked in the list.</summary>
    private void OnCloudVoice(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && CloudVoiceBox.SelectedValue is string voice)
        {
            AppHost.Current.Settings.Speech.CloudVoice = voice;
        }
    }

    /// <summary>How the voice is asked to sound — shown for OpenAI only.</summary>
    private void OnCloudStyle(object sender, RoutedEventArgs e)
    {
        AppHost.Current.Settings.Speech.CloudStyle = CloudStyleBox.Text;
    }

    /// <summary>The address of an OpenAI-compatible server.</summary>
    private void OnCloudAddress(object sender, RoutedEventArgs e)
    {
        AppHost.Current.Settings.Speech.CloudBaseUrl = CloudAddressBox.Text;
    }

    /// <summary>Speaks the test sentence for the language whose button was clicked.</summary>
    private async void OnCloudTest(object sender, RoutedEventArgs e)
    {
        // Every button that uses this handler has a language code in its Tag that is a key of
        // Samples.
        var language = (string)((FrameworkElement)sender).Tag;
        CloudStatus.Text = "Speaking…";
        var error = await AppHost.Current.Speech.SpeakAsync(Samples[language], language);
        // A null result means the text was spoken.
        CloudStatus.Text = error ?? "✓ That was the cloud voice.";
    }

    // ----- natural voices -----

    /// <summary>The natural voices — the engine's status and the three voice pickers.
    /// Each picker lists this language's voices; the chosen one's button downloads it if
    /// it is not here yet, or speaks, if it is.</summary>
    private void FillNatural()
    {
        var speech = AppHost.Current.Settings.Speech;
        var engineThere = NaturalSpeaker.EngineInstalled;
        EngineText.Text = UiText.T(engineThere ? "✓ Piper is installed." : "Piper is not installed yet.");
        EngineButton.Visibility = engineThere ? Visibility.Collapsed : Visibility.Visible;
        EngineButton.IsEnabled = !_downloading;

        NaturalRows.Children.Clear();
        foreach (var (language, name) in new[] { ("ar", "Arabic"), ("de", "German"), ("en", "English") })
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var label = new TextBlock { Text = name, Width = 80, VerticalAlignment = VerticalAlignment.Center };

            var box = new ComboBox { Width = 330, DisplayMemberPath = "Label", SelectedValuePath = "Value", Margin = new Thickness(0, 0, 8, 0) };
            var choices = NaturalVoice.All.Where(v => v.Language == language).ToList();
            box.ItemsSource = choices.Select(v => new Choice(v.Id, v.Name + " — " + v.Description + (NaturalSpeaker.IsInstalled(v) ? "  ✓" : string.Empty))).ToList();
            box.SelectedValue = speech.NaturalVoiceFor(language);
            // A saved id that is no longer in the catalogue falls back to the language's first
            // voice. This needs at least one catalogue voice for every language listed here.
            var chosen = NaturalVoice.Find(speech.NaturalVoiceFor(language)) ?? choices[0];
            var installed = NaturalSpeaker.IsInstalled(chosen);

            var action = new Button
            {
                Style = (Style)FindResource("PlainButton"),
                Content = UiText.T(installed ? "Test" : "Download (60 MB)"),
                IsEnabled = !_downloading && (engineThere || !installed),
                Margin = new Thickness(0, 0, 8, 0),
            };

            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedValue is string id)
                {
                    switch (language)
                    {
                        case "ar":
                            speech.NaturalArabic = id;
                            break;
                        case "de":
                            speech.NaturalGerman = id;
                            break;
                        default:
                            speech.NaturalEnglish = id;
                            break;
                    }

                    // Re-render after this click has finished — rebuilding the panel from
                    // inside the event of one of its own controls would remove the control
                    // that is raising it.
                    Dispatcher.BeginInvoke(FillNatural);
                }
            };

            action.Click += async (_, _) =>
            {
                // The voice is read from the settings when the button is clicked, not when the row
                // was built, so a selection made since then is used. It falls back to the row's
                // voice if the id is unknown.
                var voice = NaturalVoice.Find(speech.NaturalVoiceFor(language)) ?? chosen;

                if (NaturalSpeaker.IsInstalled(voice))
                {
                    await TestAsync(language);
                }
                else
                {
                    await DownloadAsync($"Downloading {voice.Name}…",
                        (progress, token) => NaturalSpeaker.DownloadVoiceAsync(voice, progress, token));
                }
            };

            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            row.Children.Add(box);
            row.Children.Add(action);
            NaturalRows.Children.Add(row);
        }
    }

    private void OnNatural(object sender, RoutedEventArgs e)
    {
        // The checkbox is saved even when Piper is missing. The note below says which voices read
        // until it is installed.
        AppHost.Current.Settings.Speech.Natural = NaturalBox.IsChecked == true;

        if (NaturalBox.IsChecked == true && !NaturalSpeaker.EngineInstalled)
        {
            NaturalStatus.Text = UiText.T("Download Piper and at least one voice; until then the Windows voices read.");
        }
    }

    /// <summary>Downloads the Piper engine.</summary>
    private async void OnInstallEngine(object sender, RoutedEventArgs e)
    {
        await DownloadAsync("Downloading Piper…", NaturalSpeaker.InstallEngineAsync);
    }

    /// <summary>Runs a download with the page locked and a live count of how much has come,
    /// then renders again so the new voice can be picked. The work is given the progress
    /// reporter it should drive and a cancellation token.</summary>
    private async Task DownloadAsync(string what, Func<IProgress<(long Done, long Total)>, CancellationToken, Task> work)
    {
        // This is set before rendering, so the rebuilt buttons come out disabled.
        _downloading = true;
        FillNatural();
        NaturalProgress.Visibility = Visibility.Visible;
        NaturalProgress.Value = 0;
        NaturalStatus.Text = what;

        try
        {
            // The Progress is created on the UI thread, so its callback runs there even though the
            // work reports from a pool thread. The value is a fraction to match the bar's Maximum
            // of 1. For example, 30 MB of 60 MB gives 0.5. A total of zero, meaning unknown, keeps
            // the bar at 0.
            var progress = new Progress<(long Done, long Total)>(p => NaturalProgress.Value =
                p.Total > 0 ? (double)p.Done / p.Total : 0);

            // Running the work on the thread pool keeps the page responsive during a long
            // download.
            await Task.Run(() => work(progress, CancellationToken.None));
            NaturalStatus.Text = UiText.T("Done.");
        }
        catch (Exception exception)
        {
            Log.Error("Natural voice download failed", exception);
            NaturalStatus.Text = "The download failed: " + exception.Message;
        }
        finally
        {
            // The page is unlocked and rendered again whether or not the download worked. After a
            // successful download the new voice shows its ✓ and its Test button.
            _downloading = false;
            NaturalProgress.Visibility = Visibility.Collapsed;
            FillNatural();
        }
    }

    /// <summary>Speaks a sample line in a language with whatever voice is ready, and shows
    /// any error.</summary>
    private async Task TestAsync(string language)
    {
        var error = await AppHost.Current.Speech.SpeakAsync(Samples[language], language);
        if (error is not null)
        {
            RalrorexDialog.Show(Window.GetWindow(this), error);
        }
    }

    private static void Fill(ComboBox box, string language, string selected, string name, List<string> missing)
    {
        List<Choice> choices;
        try
        {
            choices = SpeechService.VoicesFor(language).Select(v => new Choice(v.Id, v.DisplayName + " (" + v.Language + ")")).ToList();
        }
        catch (Exception)
        {
            choices = [];
        }

        if (choices.Count == 0)
        {
            missing.Add(name);
        }

        // The Automatic entry is added after the empty check, so it does not count as an installed
        // voice. Its value is the empty string.
        choices.Insert(0, new Choice(string.Empty, "Automatic (first installed)"));
        box.ItemsSource = choices;
        // A saved voice that is no longer installed shows as Automatic. The setting keeps the old
        // id until another voice is picked.
        box.SelectedValue = choices.Any(i => (string)i.Value == selected) ? selected : string.Empty;
    }

    private void OnVoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections set while filling the page or before it is loaded are not user choices, so
        // they are not saved.
        if (_loading || !IsLoaded || sender is not ComboBox box || box.SelectedValue is not string voice || box.Tag is not string language)
        {
            return;
        }

        var speech = AppHost.Current.Settings.Speech;
        switch (language)
        {
            case "ar":
                speech.ArabicVoice = voice;
                break;
            case "de":
                speech.GermanVoice = voice;
                break;
            default:
                speech.EnglishVoice = voice;
                break;
        }
    }

    private void OnRateChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged while InitializeComponent is still running, before
        // RateText exists. Its Minimum of 0.5 pulls the default value of 0 up to 0.5.
        if (_loading || !IsLoaded || RateText is null)
        {
            return;
        }

        AppHost.Current.Settings.Speech.Rate = e.NewValue;
        // One decimal place matches the slider's 0.1 tick, for example 1.5 becomes "1.5×".
        RateText.Text = $"{e.NewValue:0.0}×";
    }

    /// <summary>Speak a sample sentence in a language with the natural voice switched off
    /// for the test.</summary>
    private async void OnTest(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not string language)
        {
            return;
        }

        // The natural voice is off for the duration, so it is not the one heard.
        var speech = AppHost.Current.Settings.Speech;
        var natural = speech.Natural;
        // This changes the live setting, so anything that reads aloud during the test also skips
        // the natural voice.
        speech.Natural = false;
        try
        {
            await TestAsync(language);
        }
        finally
        {
            // The user's choice is restored even if speaking fails.
            speech.Natural = natural;
        }
    }
}
