namespace Ralrorex.X.Core;

/// <summary>A search hit: title, address and snippet.</summary>
public sealed record SearchResult(string Title, string Url, string Snippet)
{
  public string Domain => Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.Host.Replace("www.", string.Empty, StringComparison.OrdinalIgnoreCase) : string.Empty;
}

public sealed record Source(int Number, string Title, string Url);
