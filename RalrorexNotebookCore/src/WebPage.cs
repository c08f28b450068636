using System.Net;
using System.Text.RegularExpressions;

namespace Ralrorex.Notebook.Core;

/// <summary>Web pages as sources: a page fetched and kept as its readable text.</summary>
public static partial class WebPage
{
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Fetches the page at <paramref name="address"/> and adds it to the notebook as a web source named
    /// after the page's title. Throws, adding nothing, for a bad address, a failed fetch or a page without text.
    /// </summary>
    public static async Task<NotebookSource> AddAsync(NotebookDocument notebook, string address, CancellationToken ct)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("This is not a web address. It starts with http:// or https://.");
        var (title, text) = Readable(await Http.GetStringAsync(uri, ct));
        if (text.Length == 0) throw new InvalidDataException("This page has no text to read.");
        var source = new NotebookSource { Kind = "web", Title = title.Length > 0 ? title : uri.Host, Origin = address, Text = text };
        notebook.Sources.Add(source);
        return source;
    }

    /// <summary>The page's title and its text: scripts, styles and tags dropped, entities decoded, a line a block.</summary>
    private static (string Title, string Text) Readable(string html)
    {
        var title = Spaces().Replace(WebUtility.HtmlDecode(Title().Match(html).Groups[1].Value), " ").Trim();
        var text = Tag().Replace(Block().Replace(Hidden().Replace(html, string.Empty), "\n"), string.Empty);
        return (title, Lines().Replace(Spaces().Replace(WebUtility.HtmlDecode(text), " "), "\n").Trim());
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Ralrorex");
        return client;
    }

    [GeneratedRegex(@"<title\b[^>]*>(.*?)</title\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Title();

    [GeneratedRegex(@"<(script|style|noscript|template|title)\b.*?</\1\s*>|<!--.*?-->", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Hidden();

    [GeneratedRegex(@"</?(?:p|div|br|li|h[1-6]|tr|td|th|section|article|header|footer|blockquote|pre|dt|dd)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Block();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"[^\S\n]+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\s*\n\s*")]
    private static partial Regex Lines();
}
