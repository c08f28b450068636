using System.Text;
using System.Text.RegularExpressions;

namespace Ralrorex.Notebook.Core;

public static partial class SourceSearch
{
    /// <summary>
    /// The passages as one numbered context, [1] for the first, with a citation for each number
    /// that points back to its source.
    /// </summary>
    public static SourceContext Context(IReadOnlyList<Passage> passages, int excerptChars = 240)
    {
        var text = new StringBuilder();
        var citations = new List<Citation>();
        foreach (var passage in passages)
        {
            var number = citations.Count + 1;
            text.Append('[').Append(number).Append("] ").AppendLine(passage.SourceTitle)
                .AppendLine(passage.Text).AppendLine();
            citations.Add(new Citation
            {
                Number = number,
                SourceId = passage.SourceId,
                SourceTitle = passage.SourceTitle,
                Excerpt = passage.Text.Length > excerptChars ? passage.Text[..excerptChars].TrimEnd() + "…" : passage.Text,
            });
        }
        return new SourceContext(text.ToString().TrimEnd(), citations);
    }

    /// <summary>The citations an answer refers to by number ("[2]", "[1, 3]", "[١، ٣]"), in number order.</summary>
    public static IReadOnlyList<Citation> Cited(SourceContext context, string answer)
    {
        var numbers = CitationMark().Matches(answer)
            .SelectMany(m => m.Groups[1].Value.Split([',', '،']))
            // Arabic-Indic digits count as digits too.
            .Select(n => n.Trim().Aggregate(0, (v, c) => v * 10 + (int)char.GetNumericValue(c)))
            .ToHashSet();
        return context.Citations.Where(c => numbers.Contains(c.Number)).ToList();
    }

    [GeneratedRegex(@"\[(\d+(?:\s*[,،]\s*\d+)*)\]")]
    private static partial Regex CitationMark();
}
