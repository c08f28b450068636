using System.Text.Json;
using Ralrorex.Flow.Core.Ai;

namespace Ralrorex.Snap.Core.Prompts;

/// <summary>An image-generation prompt style: how the prompt for one image generator is written.</summary>
public sealed record PromptStyle(string Id, string Name, string Instructions)
{
    public override string ToString() => Name;
}

/// <summary>
/// The instructions the vision model gets for each snap action, and the image-prompt styles: the
/// built-in set, with every *.json file of the prompts folder laid over it in name order. A file
/// may hold any of the prompts and styles (a style with a known id replaces it); a file that
/// cannot be read is skipped and named in <see cref="Errors"/>.
/// </summary>
/// <remarks>Placeholder: {style}, the chosen style's instructions, in the image prompts.</remarks>
public sealed class PromptLibrary
{
    private static readonly string[] Keys = ["extractText", "describe", "describeArabic", "imagePrompt", "imagePromptArabic"];

    private readonly Dictionary<string, string> _prompts;
    private readonly List<PromptStyle> _styles;

    private PromptLibrary(Dictionary<string, string> prompts, List<PromptStyle> styles, IReadOnlyList<PromptSource> sources, IReadOnlyList<string> errors)
    {
        _prompts = prompts;
        _styles = styles;
        Sources = sources;
        Errors = errors;
    }

    public IReadOnlyList<PromptSource> Sources { get; }
    public IReadOnlyList<string> Errors { get; }
    public IEnumerable<PromptStyle> Styles => _styles;

    /// <summary>The style with this id, or null when none has it.</summary>
    public PromptStyle? Style(string id) => _styles.FirstOrDefault(s => s.Id == id);

    /// <summary>The prompt under one of the keys ("extractText", "describe", ...).</summary>
    public string this[string key] => _prompts[key];

    public static string BuiltInJson { get; } = """
        {
          "version": "1",
          "extractText": "Copy all the text in this image exactly as written, in its own language and script (Arabic stays Arabic). Keep the reading order, line breaks, lists and table rows (cells separated by \" | \"). Do not translate, explain or add anything. If the image holds no text, reply with (no text).",
          "describe": "Describe this screenshot in English for someone who cannot see it: what it shows, the important text on it and anything that stands out. Be clear and concise.",
          "describeArabic": "صف لقطة الشاشة هذه باللغة العربية لشخص لا يستطيع رؤيتها: ماذا تعرض، والنص المهم فيها، وأي شيء لافت. كن واضحاً وموجزاً.",
          "imagePrompt": "Write one prompt in English that would make an image generator recreate this image: subject, composition, setting, lighting, colours, mood and style. {style} Reply with the prompt only.",
          "imagePromptArabic": "اكتب باللغة العربية وصفاً واحداً (prompt) يجعل مولّد الصور يعيد إنشاء هذه الصورة: الموضوع والتكوين والمكان والإضاءة والألوان والأجواء والأسلوب. {style} أجب بالوصف فقط.",
          "styles": [
            { "id": "midjourney", "name": "Midjourney", "instructions": "Write it for Midjourney: a comma-separated list of short descriptive phrases, most important first, ending with parameters such as --ar 16:9 --v 6." },
            { "id": "stable-diffusion", "name": "Stable Diffusion", "instructions": "Write it for Stable Diffusion: comma-separated tags and phrases with quality tags (masterpiece, highly detailed), then a line starting with \"Negative prompt:\" listing what to avoid." },
            { "id": "flux", "name": "Flux", "instructions": "Write it for Flux: two or three natural, detailed sentences, as a photographer or art director would describe the picture." }
          ]
        }
        """;

    public static PromptLibrary BuiltIn { get; } = FromBuiltIn();

    /// <summary>The built-in prompts with this one file laid over them; throws InvalidDataException when the file is not a prompts file.</summary>
    public static PromptLibrary Parse(string json, string fileName)
    {
        var sources = new List<PromptSource>(BuiltIn.Sources);
        var library = new PromptLibrary(new(BuiltIn._prompts), [.. BuiltIn._styles], sources, []);
        library.Apply(Read(json, fileName), fileName, sources);
        return library;
    }

    /// <summary>The built-in prompts with every readable *.json file in <paramref name="folder"/> over them.</summary>
    public static PromptLibrary Create(string folder)
    {
        var errors = new List<string>();
        var sources = new List<PromptSource>(BuiltIn.Sources);
        var library = new PromptLibrary(new(BuiltIn._prompts), [.. BuiltIn._styles], sources, errors);
        PromptFiles.LayerFolder(folder, errors, (json, name) => library.Apply(Read(json, name), name, sources));
        return library;
    }

    private void Apply((Dictionary<string, string> Prompts, List<PromptStyle> Styles, string Version) file, string name, List<PromptSource> sources)
    {
        foreach (var (key, value) in file.Prompts) _prompts[key] = value;
        foreach (var style in file.Styles)
        {
            var at = _styles.FindIndex(s => s.Id == style.Id);
            if (at >= 0) _styles[at] = style;
            else _styles.Add(style);
        }
        sources.Add(new PromptSource(name, file.Version));
    }

    private static PromptLibrary FromBuiltIn()
    {
        var (prompts, styles, version) = Read(BuiltInJson, "built-in");
        return new(prompts, styles, new List<PromptSource> { new("built-in", version) }, []);
    }

    private static (Dictionary<string, string> Prompts, List<PromptStyle> Styles, string Version) Read(string json, string fileName)
    {
        var (root, prompts, version) = PromptFiles.Read(json, fileName, Keys);
        var styles = new List<PromptStyle>();
        if (root.TryGetProperty("styles", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException($"\"styles\" in {fileName} must be a list.");
            foreach (var item in list.EnumerateArray())
            {
                var id = Text(item, "id");
                var instructions = Text(item, "instructions");
                if (id is null || instructions is null)
                    throw new InvalidDataException($"Every style in {fileName} needs an \"id\" and \"instructions\".");
                styles.Add(new PromptStyle(id, Text(item, "name") ?? id, instructions));
            }
        }
        if (prompts.Count == 0 && styles.Count == 0)
            throw new InvalidDataException($"{fileName} holds none of the prompts ({string.Join(", ", Keys)}) and no styles.");
        return (prompts, styles, version);
    }

    private static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString() : null;
}
