using Ralrorex.Image.Core;
using Ralrorex.Shared;

namespace Ralrorex.Image.App;

/// <summary>
/// The Image module's own settings. One record holds every knob the app exposes — the models
/// and memory policy the upscaler builds on, and the options the create models take.
/// </summary>
public sealed class ImageSettings : ObservableObject
{
    /// <summary>Which settings file format this is.</summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Set raises a change notification only through these setters. SchemaVersion has no
    /// notification.
    /// </summary>
    private bool _useGpu = true;

    /// <summary>Whether the GPU is used at all. Off runs on the CPU only.</summary>
    public bool UseGpu { get => _useGpu; set => Set(ref _useGpu, value); }

    private bool _bestQuality;

    /// <summary>Spend the most compute instead of the fastest settings, for the best results at the cost of time.</summary>
    public bool BestQuality { get => _bestQuality; set => Set(ref _bestQuality, value); }

    /// <summary>
    /// Any value other than 2 is stored as 4, so 3 or 0 becomes 4.
    /// </summary>
    private int _factor = 4;

    /// <summary>The final scale: <c>2</c> or <c>4</c>.</summary>
    public int Factor { get => _factor; set => Set(ref _factor, value == 2 ? 2 : 4); }

    /// <summary>
    /// The value is clamped: -5 is stored as 0, and 5000 as 1440, which is 24 hours.
    /// </summary>
    private int _unloadAfterMinutes = 10;

    /// <summary>
    /// Drops the loaded models after that many idle minutes, freeing their memory, between
    /// <c>0</c> and a day.
    /// </summary>
    public int UnloadAfterMinutes { get => _unloadAfterMinutes; set => Set(ref _unloadAfterMinutes, Math.Clamp(value, 0, 1440)); }

    private bool _whiteBackground;

    /// <summary>
    /// Replaces a picture's transparency with white when it is put on the clipboard, so an
    /// image with a transparent background pastes onto a light page instead of black.
    /// </summary>
    public bool WhiteBackground { get => _whiteBackground; set => Set(ref _whiteBackground, value); }

    private string _createModel = "z-image-turbo";

    /// <summary>The create model used when a request does not name one (<c>z-image-turbo</c>).</summary>
    public string CreateModel { get => _createModel;
        // A name SdModels cannot find falls back to z-image-turbo instead of being rejected.
        set => Set(ref _createModel, SdModels.Find(value) != null ? value : "z-image-turbo"); }

    /// <summary>
    /// Null is stored as "square", so Size is never null.
    /// </summary>
    private string _size = "square";

    /// <summary>The size preset used when a request does not name one.</summary>
    public string Size { get => _size; set => Set(ref _size, value ?? "square"); }

    /// <summary>
    /// The value is clamped to 1–4: 0 becomes 1, and 9 becomes 4.
    /// </summary>
    private int _count = 1;

    /// <summary>How many images are made for one prompt — alternatives to choose between.</summary>
    public int Count { get => _count; set => Set(ref _count, Math.Clamp(value, 1, 4)); }

    private bool _improvePrompt = true;

    /// <summary>Rewrite the prompt with the language model before creating, so a plain request becomes a detailed one.</summary>
    public bool ImprovePrompt { get => _improvePrompt; set => Set(ref _improvePrompt, value); }

    /// <summary>
    /// Null is stored as an empty string, so PromptModel is never null.
    /// </summary>
    private string _promptModel = string.Empty;

    /// <summary>The text-generation model the improve step uses.</summary>
    public string PromptModel { get => _promptModel; set => Set(ref _promptModel, value ?? string.Empty); }

    private bool _showPreview = true;

    /// <summary>Preview the upscaled picture and ask whether to save it; off saves straight away.</summary>
    public bool ShowPreview { get => _showPreview; set => Set(ref _showPreview, value); }
}
