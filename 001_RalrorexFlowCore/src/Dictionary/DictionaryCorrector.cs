using System.Text.RegularExpressions;

namespace Ralrorex.Flow.Core.Dictionary;

/// <summary>One replacement the dictionary made in a transcript.</summary>
public sealed record AppliedCorrection(string From, string To);

/// <summary>
/// Applies the enabled dictionary entries to a text: each heard form, and the written term in
/// another letter case, becomes the written term. Matches are whole words, ignoring case.
/// </summary>
public sealed class DictionaryCorrector
{
    private readonly List<(Regex Pattern, string To)> _rules = [];

    public DictionaryCorrector(IEnumerable<DictionaryEntry> entries)
    {
        var pairs = new List<(string From, string To)>();
        foreach (var entry in entries.Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.Written)))
        {
            var to = entry.Written.Trim();
            pairs.Add((to, to));
            foreach (var heard in entry.Heard.Split([',', '،', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                pairs.Add((heard, to));
        }

        // Longer forms go first, so "open ai" is replaced before a rule for "ai" can split it.
        foreach (var (from, to) in pairs.OrderByDescending(p => p.From.Length))
            _rules.Add((new Regex(@"(?<![\p{L}\p{M}\p{N}])" + Regex.Escape(from) + @"(?![\p{L}\p{M}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), to));
    }

    /// <summary>Returns the corrected text and adds each change made to <paramref name="applied"/>.</summary>
    public string Apply(string text, ICollection<AppliedCorrection> applied)
    {
        foreach (var (pattern, to) in _rules)
        {
            text = pattern.Replace(text, m =>
            {
                if (m.Value != to) applied.Add(new AppliedCorrection(m.Value, to));
                return to;
            });
        }
        return text;
    }
}
