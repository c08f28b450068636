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
    private readonly Dictionary<string, string> _targets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Regex? _pattern;

    public DictionaryCorrector(IEnumerable<DictionaryEntry> entries)
    {
        foreach (var entry in entries.Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.Written)))
        {
            var to = entry.Written.Trim();
            _targets.TryAdd(to, to);
            foreach (var heard in entry.Heard.Split([',', '،', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                _targets.TryAdd(heard, to);
        }

        // Longer forms go first, so "open ai" is replaced before "ai" can split it; one pass over
        // the text, so a written term is never matched again by a shorter heard form inside it.
        if (_targets.Count > 0)
            _pattern = new Regex(@"(?<![\p{L}\p{M}\p{N}])(?:" + string.Join("|", _targets.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape))
                + @")(?![\p{L}\p{M}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Returns the corrected text and adds each change made to <paramref name="applied"/>.</summary>
    public string Apply(string text, ICollection<AppliedCorrection> applied) =>
        _pattern is null ? text : _pattern.Replace(text, m =>
        {
            if (!_targets.TryGetValue(m.Value, out var to)) return m.Value;
            if (m.Value != to) applied.Add(new AppliedCorrection(m.Value, to));
            return to;
        });
}
