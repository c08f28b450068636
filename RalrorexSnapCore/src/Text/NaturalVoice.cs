namespace Ralrorex.Snap.Core.Text;

/// <summary>
/// A natural on-device voice (Piper) that can be downloaded: its id is the voice's file name,
/// "language_REGION-name-quality".
/// </summary>
public sealed record NaturalVoice(string Id, string Name, string Description, string Language)
{
    private const string Repository = "https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/";

    public static IReadOnlyList<NaturalVoice> All { get; } =
    [
        new("ar_JO-kareem-medium", "Kareem", "Arabic, male, clear", "ar"),
        new("ar_JO-kareem-low", "Kareem (small)", "Arabic, male, smaller and faster", "ar"),
        new("de_DE-thorsten-medium", "Thorsten", "German, male", "de"),
        new("de_DE-thorsten-high", "Thorsten (high quality)", "German, male, larger", "de"),
        new("de_DE-kerstin-low", "Kerstin", "German, female", "de"),
        new("en_US-lessac-medium", "Lessac", "American English, female", "en"),
        new("en_US-amy-medium", "Amy", "American English, female", "en"),
        new("en_GB-alan-medium", "Alan", "British English, male", "en"),
    ];

    public static NaturalVoice? Find(string? id) => id is null ? null : All.FirstOrDefault(v => v.Id == id);

    /// <summary>The voice model's address; its settings are at the same address plus ".json".</summary>
    public string ModelUrl
    {
        get
        {
            // "de_DE-thorsten-medium" lives under de/de_DE/thorsten/medium/.
            var parts = Id.Split('-');
            var locale = parts[0];
            return $"{Repository}{locale.Split('_')[0]}/{locale}/{parts[1]}/{parts[2]}/{Id}.onnx";
        }
    }

    public string ConfigUrl => ModelUrl + ".json";
}
