/*
 * Holds persisted Notebook preferences as properties whose setters normalise input before passing
 * it to the base Set. Null strings become empty, and the language and audio length are kept within
 * fixed values.
 */
using System.Text.Json;
using Ralrorex.Shared;

namespace Ralrorex.Notebook.App;

/// <summary>Persisted Notebook preferences.</summary>
public sealed class NotebookSettings : ObservableObject
{
    public int SchemaVersion { get; set; } = 1;

    private string _onlineModel = string.Empty;

    private string _language = "auto";     // auto | ar | en | de

    private int _audioMinutes = 5;

    private string _lastNotebook = string.Empty;

    public string OnlineModel
    {
        get => _onlineModel;
        set => Set(ref _onlineModel, value ?? string.Empty);
    }

    public string Language
    {
        get => _language;
        // Any other value, including null or "EN", is stored as "auto".
        set => Set(ref _language, value is "ar" or "en" or "de" ? value : "auto");
    }

    public int AudioMinutes
    {
        get => _audioMinutes;
        // Out-of-range input is clamped, so 30 becomes 20 and 0 becomes 2.
        set => Set(ref _audioMinutes, Math.Clamp(value, 2, 20));
    }

    public string LastNotebook
    {
        get => _lastNotebook;
        set => Set(ref _lastNotebook, value ?? string.Empty);
    }
}
