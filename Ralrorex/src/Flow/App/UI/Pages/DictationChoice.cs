/*
 * View-model for one dictation model in the model chooser. Its computed properties, IsChosen and
 * ActionText, derive from the engine's state and from Busy. Because they do not raise change
 * notifications themselves, ChooseAsync and UpdateState raise them explicitly. ChooseAsync either
 * cancels a running download or installs the model, reporting progress, and returns true when the
 * model can be selected.
 */
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;

namespace Ralrorex.Flow.App.UI.Pages;

public sealed class DictationChoice : ObservableObject
{
    private double _progress;
    private bool _busy;
    /// <summary>
    /// Non-null only while a download is running. The finally block in ChooseAsync disposes it and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _state = string.Empty;

    public DictationChoice(DictationModel model)
    {
        Model = model;
        UpdateState();
    }

    public DictationModel Model { get; }
    private static Services.DictationEngine Engine => Services.AppHost.Current.Dictation;

    public string Name => Model.Name;
    public string Details => Model.IsWhisper ? Model.Description
        : $"{Model.SizeText} · {Model.License} · {Model.Description}{LanguageNote}";

    /// <summary>A model that needs a language only transcribes the ones it lists;
    /// saying so next to it keeps it from looking broken on other profiles.</summary>
    private string LanguageNote => Model.NeedsLanguage && Model.Languages is { Count: > 0 } langs
        ? $" · Used only when the profile's language is set ({string.Join(", ", langs.Select(LanguageName))}); "
          + "profiles on Automatic use Whisper."
        : string.Empty;

    private static string LanguageName(string code) => code switch
    {
        "ar" => "Arabic", "en" => "English", "de" => "German", _ => code
    };
    /// <summary>
    /// Compares by Id against the engine's current choice.
    /// </summary>
    public bool IsChosen => Engine.Chosen.Id == Model.Id;

    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public string State { get => _state; private set => Set(ref _state, value); }
    public bool Busy { get => _busy; private set => Set(ref _busy, value); }
    /// <summary>
    /// Busy outranks everything else. Whisper models and installed models offer "Use", and
    /// everything else offers "Download".
    /// </summary>
    public string ActionText => Busy ? "Cancel"
        : IsChosen ? "In use"
        : Engine.IsInstalled(Model) || Model.IsWhisper ? "Use"
        : "Download";

    public async Task<bool> ChooseAsync()
    {
        if (Busy)
        {
            // When a download is already running, this call acts as Cancel. The running call ends
            // in its OperationCanceledException branch and performs the cleanup.
            _cts?.Cancel();
            return false;
        }
        // Whisper has nothing to download, and one already installed skips the network.
        if (Model.IsWhisper || Engine.IsInstalled(Model)) return true;
        _cts = new CancellationTokenSource();
        Busy = true;
        // ActionText depends on Busy but does not notify by itself.
        OnPropertyChanged(nameof(ActionText));
        try
        {
            var progress = new Progress<(long read, long total)>(p =>
            {
                // Progress<T> posts these updates to the context it was created on. Reading
                // 50,000,000 of 200,000,000 bytes gives 25 percent and "50 / 200 MB". An unknown
                // total of 0 shows 0 percent.
                Progress = p.total > 0 ? p.read * 100.0 / p.total : 0;
                State = $"Downloading… {p.read / 1e6:0} / {p.total / 1e6:0} MB";
            });
            await Engine.InstallAsync(Model, progress, _cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            State = "Stopped — click Download to continue";
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Dictation model download failed", ex);
            State = "Download failed: " + ex.Message;
            return false;
        }
        finally
        {
            Busy = false;
            // Disposed here because nothing else releases it once the download ends, whether it
            // finished, was cancelled or failed.
            _cts.Dispose();
            _cts = null;
            OnPropertyChanged(nameof(ActionText));
        }
    }

    public void UpdateState()
    {
        var installed = Engine.IsInstalled(Model);
        State = IsChosen
            ? (Model.IsWhisper ? "In use"
                : installed ? "In use for dictation"
                : "Chosen — download it to use it (Whisper is used until then)")
            : Model.IsWhisper ? string.Empty
            : installed ? "Downloaded"
            : $"To download: {Engine.MissingBytes(Model) / 1e9:0.0} GB, once";
        // Only installed models show a full bar. All others reset to 0, which also clears the
        // progress left by a stopped download.
        Progress = installed ? 100 : 0;
        OnPropertyChanged(nameof(IsChosen));
        OnPropertyChanged(nameof(ActionText));
    }
}
