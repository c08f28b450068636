using System.Text;
using System.Text.Json.Nodes;

namespace Ralrorex.X.Core;

/// <summary>One entry of a page (a shop, an offer, a result): its id on the page, title, text, link and the section it is listed under.</summary>
public sealed record PageItem(string Id, string Title, string Text, string? Link = null, string Section = "");

/// <summary>
/// What the panel read of the open page: address, title, the entries it found, the page text, its
/// kind (video, article, code or page), its language and a line of meta data (channel, author…).
/// </summary>
public sealed record PageSnapshot(string Url, string Title, IReadOnlyList<PageItem> Items, string Text, string Kind, string Lang, string Meta)
{
    /// <summary>
    /// The page as the panel sends it: <c>{url, title, text, kind, lang, meta, items: [{id, title,
    /// text, link, section}]}</c>. Null gives an empty page; entries without text are left out, and
    /// ids are made unique.
    /// </summary>
    public static PageSnapshot FromJson(JsonObject? json)
    {
        if (json is null) return new(string.Empty, string.Empty, [], string.Empty, "page", string.Empty, string.Empty);

        var items = new List<PageItem>();
        var ids = new HashSet<string>();
        foreach (var node in json["items"] as JsonArray ?? [])
        {
            if (node is not JsonObject o || Str(o, "text") is not { Length: > 0 } text) continue;
            var id = Str(o, "id") is { Length: > 0 } given ? given : "i" + (items.Count + 1);
            while (!ids.Add(id)) id += "_";
            var link = Str(o, "link");
            items.Add(new PageItem(id, Str(o, "title"), text, IsWebLink(link) ? link : null, Str(o, "section")));
        }

        return new PageSnapshot(Str(json, "url"), Str(json, "title"), items, Str(json, "text"),
            Str(json, "kind") is { Length: > 0 } kind ? kind : "page", Str(json, "lang"), Str(json, "meta"));
    }

    /// <summary>
    /// The text with its whitespace collapsed, cut to <paramref name="max"/> characters with "…".
    /// With <paramref name="keepStart"/> each line keeps its start (the line breaks stay, blank
    /// lines go) for blocks such as a tab's element list; otherwise everything becomes one line.
    /// </summary>
    public static string Clean(string text, int max, bool keepStart = false)
    {
        var result = new StringBuilder(Math.Min(text.Length, max + 1));
        foreach (var line in keepStart ? text.Split('\n') : [text])
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (result.Length > 0) result.Append('\n');
            result.AppendJoin(' ', words);
            if (result.Length > max) break;
        }

        return result.Length <= max ? result.ToString() : result.ToString(0, Math.Max(0, max - 1)).TrimEnd() + "…";
    }

    /// <summary>An absolute http or https address.</summary>
    public static bool IsWebLink(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static string Str(JsonObject o, string name) =>
        (o[name] as JsonValue)?.TryGetValue(out string? value) == true ? value.Trim() : string.Empty;
}
