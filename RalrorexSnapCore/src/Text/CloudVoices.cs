using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ralrorex.Snap.Core.Text;

/// <summary>A cloud voice as a list shows it.</summary>
public sealed record CloudVoice(string Id, string Name, string Description);

/// <summary>A cloud speech model.</summary>
public sealed record CloudModel(string Id, string Name);

/// <summary>
/// The requests of the cloud voices: ElevenLabs and OpenAI-compatible speech endpoints, both
/// asked for raw 24 kHz 16-bit mono PCM, and the text cut into pieces each request can take.
/// </summary>
public static class CloudVoices
{
    /// <summary>George, a premade ElevenLabs voice that speaks every language, for when none is chosen.</summary>
    public const string GeorgeVoiceId = "JBFqnCBsd6RMkjVDRZzb";

    public static IReadOnlyList<CloudModel> ElevenLabsModels { get; } =
    [
        new("eleven_multilingual_v2", "Multilingual v2 — most natural"),
        new("eleven_flash_v2_5", "Flash v2.5 — fastest, cheapest"),
        new("eleven_turbo_v2_5", "Turbo v2.5 — fast"),
        new("eleven_v3", "v3 — most expressive"),
    ];

    public static IReadOnlyList<CloudModel> OpenAiModels { get; } =
    [
        new("gpt-4o-mini-tts", "gpt-4o-mini-tts — follows the style"),
        new("tts-1", "tts-1 — fast"),
        new("tts-1-hd", "tts-1-hd — higher quality"),
    ];

    public static IReadOnlyList<CloudVoice> OpenAiVoices { get; } =
        new[] { "alloy", "ash", "ballad", "coral", "echo", "fable", "nova", "onyx", "sage", "shimmer", "verse" }
            .Select(v => new CloudVoice(v, char.ToUpperInvariant(v[0]) + v[1..], string.Empty)).ToList();

    /// <summary>The text in pieces of at most <paramref name="maxChars"/>, cut between sentences where possible, then between words.</summary>
    public static IEnumerable<string> Parts(string text, int maxChars)
    {
        var piece = string.Empty;
        foreach (var raw in Regex.Split(text.Trim(), @"(?<=[.!?؟…\n])\s+"))
        {
            var sentence = raw.Trim();
            if (sentence.Length == 0) continue;
            if (piece.Length > 0 && piece.Length + 1 + sentence.Length <= maxChars)
            {
                piece += " " + sentence;
                continue;
            }
            if (piece.Length > 0) yield return piece;
            // A sentence longer than a piece is cut at the last space that fits, or hard.
            while (sentence.Length > maxChars)
            {
                var cut = sentence.LastIndexOf(' ', maxChars);
                if (cut <= 0) cut = maxChars;
                yield return sentence[..cut].Trim();
                sentence = sentence[cut..].Trim();
            }
            piece = sentence;
        }
        if (piece.Length > 0) yield return piece;
    }

    /// <summary>ElevenLabs' streaming speech request; an empty voice reads with George.</summary>
    public static (string Endpoint, JsonObject Body) ElevenLabsRequest(string voice, string model, string text, double rate)
    {
        var endpoint = $"https://api.elevenlabs.io/v1/text-to-speech/{Uri.EscapeDataString(voice.Length > 0 ? voice : GeorgeVoiceId)}/stream?output_format=pcm_24000";
        return (endpoint, new JsonObject
        {
            ["text"] = text,
            ["model_id"] = model.Length > 0 ? model : ElevenLabsModels[0].Id,
            // ElevenLabs accepts speeds from 0.7 to 1.2.
            ["voice_settings"] = new JsonObject { ["speed"] = Math.Clamp(rate, 0.7, 1.2) },
        });
    }

    /// <summary>The /audio/speech request of an OpenAI-compatible server; the style goes along only when set.</summary>
    public static (string Endpoint, JsonObject Body) OpenAiRequest(string baseUrl, string voice, string model, string style, string text, double rate)
    {
        var root = (baseUrl.Trim().Length > 0 ? baseUrl.Trim() : "https://api.openai.com/v1").TrimEnd('/');
        var endpoint = root.EndsWith("/audio/speech", StringComparison.OrdinalIgnoreCase) ? root : root + "/audio/speech";
        var body = new JsonObject
        {
            ["model"] = model.Length > 0 ? model : OpenAiModels[0].Id,
            ["input"] = text,
            ["voice"] = voice.Length > 0 ? voice : OpenAiVoices[0].Id,
            // "pcm" is 24 kHz 16-bit mono little-endian.
            ["response_format"] = "pcm",
            ["speed"] = Math.Clamp(rate, 0.25, 4.0),
        };
        if (style.Trim().Length > 0) body["instructions"] = style.Trim();
        return (endpoint, body);
    }

    /// <summary>The voices in ElevenLabs' GET /v1/voices answer.</summary>
    public static IReadOnlyList<CloudVoice> ParseElevenLabsVoices(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("voices", out var voices) || voices.ValueKind != JsonValueKind.Array) return [];
        var result = new List<CloudVoice>();
        foreach (var voice in voices.EnumerateArray())
        {
            var id = Text(voice, "voice_id");
            if (id.Length == 0) continue;
            // Without a description the labels (accent, age, gender...) describe the voice.
            var description = Text(voice, "description");
            if (description.Length == 0 && voice.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Object)
                description = string.Join(", ", labels.EnumerateObject().Select(l => l.Value.ToString()).Where(l => l.Length > 0));
            result.Add(new CloudVoice(id, Text(voice, "name") is { Length: > 0 } name ? name : id, description));
        }
        return result;
    }

    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
}
