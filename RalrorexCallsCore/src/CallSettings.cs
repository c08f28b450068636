using Ralrorex.Shared;

namespace Ralrorex.Calls.Core;

/// <summary>The Calls settings, bound by the Calls page and saved as JSON a moment after each change.</summary>
public sealed class CallSettings : ObservableObject
{
    private string _theirLanguage = "de";
    private string _myLanguage = "ar";
    private bool _listenToCall = true;
    private bool _listenToMe = true;
    private double _sensitivity = 0.5;
    private int _pauseMs = 700;
    private string _theirSource = "default";
    private string _microphoneSource = "default";
    private double _opacity = 0.95;
    private double _fontSize = 16;
    private bool _saveTranscripts = true;

    /// <summary>The other person's language: "de" or "en".</summary>
    public string TheirLanguage { get => _theirLanguage; set => Set(ref _theirLanguage, value); }

    /// <summary>The user's language: "ar", "en" or "de".</summary>
    public string MyLanguage { get => _myLanguage; set => Set(ref _myLanguage, value); }

    /// <summary>Capture the call's sound (what they say).</summary>
    public bool ListenToCall { get => _listenToCall; set => Set(ref _listenToCall, value); }

    /// <summary>Capture the microphone (what the user says).</summary>
    public bool ListenToMe { get => _listenToMe; set => Set(ref _listenToMe, value); }

    /// <summary>0 to 1: how quiet a voice still counts as speech.</summary>
    public double Sensitivity { get => _sensitivity; set => Set(ref _sensitivity, value); }

    /// <summary>The silence that ends a sentence.</summary>
    public int PauseMs { get => _pauseMs; set => Set(ref _pauseMs, value); }

    /// <summary>"default", "app:&lt;name&gt;", "out:&lt;device id&gt;" or "in:&lt;device id&gt;".</summary>
    public string TheirSource { get => _theirSource; set => Set(ref _theirSource, value); }

    /// <summary>"default" (the communications microphone) or "in:&lt;device id&gt;".</summary>
    public string MicrophoneSource { get => _microphoneSource; set => Set(ref _microphoneSource, value); }

    /// <summary>The call window's opacity.</summary>
    public double Opacity { get => _opacity; set => Set(ref _opacity, value); }

    /// <summary>The bubbles' text size.</summary>
    public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }

    /// <summary>Keep each call's text under Past calls.</summary>
    public bool SaveTranscripts { get => _saveTranscripts; set => Set(ref _saveTranscripts, value); }

    /// <summary>The saved settings, or the defaults when the file is missing or broken.</summary>
    public static CallSettings Load(string path) => JsonFile.LoadOrDefault(path, () => new CallSettings());

    public void Save(string path) => JsonFile.Save(path, this);
}
