namespace Ralrorex.X.Core;

/// <summary>Cutting what a page holds into pieces that fit one model call.</summary>
public static class Batches
{
    /// <summary>Prose as numbered blocks of about <paramref name="size"/> characters, cut at paragraph, line or word ends.</summary>
    public static IReadOnlyList<PageItem> FromText(string text, int size) =>
        Text(text, size).Select((block, i) => new PageItem("b" + (i + 1), string.Empty, block)).ToList();

    /// <summary>
    /// The items in page order, a new batch starting when the next item (counted at most
    /// <see cref="Budget.ItemChars"/>, as the prompt cuts it) would pass
    /// <see cref="Budget.BatchChars"/> or the batch holds <see cref="Budget.MaxItemsPerBatch"/>.
    /// </summary>
    public static List<List<PageItem>> Items(IReadOnlyList<PageItem> items, Budget budget)
    {
        var batches = new List<List<PageItem>>();
        var size = 0;
        foreach (var item in items)
        {
            var chars = Math.Min(item.Section.Length + item.Title.Length + item.Text.Length + 8, budget.ItemChars + 8);
            if (batches.Count == 0 || batches[^1].Count >= budget.MaxItemsPerBatch || size + chars > budget.BatchChars)
            {
                batches.Add([]);
                size = 0;
            }

            batches[^1].Add(item);
            size += chars;
        }

        return batches;
    }

    /// <summary>The text in pieces of at most <paramref name="size"/> characters; empty text gives none.</summary>
    public static List<string> Text(string text, int size)
    {
        var pieces = new List<string>();
        var rest = text.Replace("\r\n", "\n").Trim();
        while (rest.Length > size)
        {
            // The latest paragraph end in the second half of the piece, else a line end, else a space.
            var cut = Cut(rest, size, "\n\n");
            if (cut < 0) cut = Cut(rest, size, "\n");
            if (cut < 0) cut = Cut(rest, size, " ");
            if (cut < 0) cut = size;
            pieces.Add(rest[..cut].Trim());
            rest = rest[cut..].Trim();
        }

        if (rest.Length > 0) pieces.Add(rest);
        return pieces;
    }

    private static int Cut(string text, int size, string separator)
    {
        var at = text.LastIndexOf(separator, size, StringComparison.Ordinal);
        return at >= size / 2 ? at : -1;
    }
}
