using System.Text.Json;

namespace Ralrorex.Flow.Core.Ai;

/// <summary>How a prompt library reads its JSON files and lays a folder of them over its built-in set.</summary>
public static class PromptFiles
{
    /// <summary>
    /// The file's root object, the texts it holds under <paramref name="keys"/> and the version it declares;
    /// throws InvalidDataException when it is not one JSON object or one of those keys is not a non-empty text.
    /// </summary>
    public static (JsonElement Root, Dictionary<string, string> Prompts, string Version) Read(string json, string fileName, IEnumerable<string> keys)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            root = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{fileName} is not valid JSON: {ex.Message}", ex);
        }
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"{fileName} must hold one JSON object.");

        var prompts = new Dictionary<string, string>();
        foreach (var key in keys)
        {
            if (!root.TryGetProperty(key, out var value)) continue;
            if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
                throw new InvalidDataException($"\"{key}\" in {fileName} must be a non-empty text.");
            prompts[key] = value.GetString()!;
        }

        var version = root.TryGetProperty("version", out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? v.ToString() : string.Empty;
        return (root, prompts, version);
    }

    /// <summary>
    /// Hands every *.json file in <paramref name="folder"/>, in name order, with its name to <paramref name="layer"/>;
    /// a file that cannot be read, or that <paramref name="layer"/> rejects with InvalidDataException, is named in <paramref name="errors"/>.
    /// </summary>
    public static void LayerFolder(string folder, ICollection<string> errors, Action<string, string> layer)
    {
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : [];
        foreach (var file in files.Order(StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(file);
            try { layer(File.ReadAllText(file), name); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                errors.Add($"{name}: {ex.Message}");
            }
        }
    }
}
