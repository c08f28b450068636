namespace Ralrorex.Pdf.Core;

/// <summary>
/// Page ranges as the person types them: "1-3, 4-9", "5", "8-" (page 8 to the end). Pages are
/// 1-based. A malformed part, or a page outside 1..count, makes the whole text invalid (null).
/// </summary>
public static class PageRanges
{
    /// <summary>One group of pages per typed range, in the order typed.</summary>
    public static IReadOnlyList<IReadOnlyList<int>>? Parse(string text, int count)
    {
        var groups = new List<IReadOnlyList<int>>();

        foreach (var part in (text ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Range(part, count) is not { } range)
            {
                return null;
            }

            groups.Add(Enumerable.Range(range.From, range.To - range.From + 1).ToList());
        }

        return groups.Count == 0 ? null : groups;
    }

    /// <summary>Every page the text names, each once.</summary>
    public static IReadOnlySet<int>? ParseSet(string text, int count) =>
        Parse(text, count) is { } groups ? groups.SelectMany(g => g).ToHashSet() : null;

    private static (int From, int To)? Range(string part, int count)
    {
        var dash = part.IndexOf('-');
        var first = dash < 0 ? part : part[..dash].Trim();
        var last = dash < 0 ? part : part[(dash + 1)..].Trim();

        if (!int.TryParse(first, out var from))
        {
            return null;
        }

        // "8-" runs to the last page.
        var to = count;
        if (last.Length > 0 && !int.TryParse(last, out to))
        {
            return null;
        }

        return from >= 1 && from <= to && to <= count ? (from, to) : null;
    }
}
