using System.Text.RegularExpressions;

namespace Ralrorex.Letters.Core;

/// <summary>
/// Daten, wie sie in deutschen Briefen stehen: ISO (<c>2025-03-14</c>), numerisch
/// (<c>14.03.2025</c>, <c>14.3.25</c>) und mit Monatsnamen (<c>14. März 2025</c>).
/// </summary>
public static partial class GermanDates
{
    private static readonly string[] Months =
        ["jan", "feb", "mär", "apr", "mai", "jun", "jul", "aug", "sep", "okt", "nov", "dez"];

    /// <summary>Alle gültigen Daten im Text, in der Reihenfolge, in der sie stehen.</summary>
    public static IEnumerable<DateOnly> Find(string text)
    {
        var found = new List<(int Index, DateOnly Date)>();

        foreach (Match m in Iso().Matches(text))
            Add(m, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
        foreach (Match m in Numeric().Matches(text))
            Add(m, m.Groups[3].Value, m.Groups[2].Value, m.Groups[1].Value);
        foreach (Match m in Named().Matches(text))
        {
            var name = m.Groups[2].Value.ToLowerInvariant().Replace("ae", "ä").Replace("jän", "jan");
            var month = Array.FindIndex(Months, x => name.StartsWith(x, StringComparison.Ordinal)) + 1;
            Add(m, m.Groups[3].Value, month.ToString(), m.Groups[1].Value);
        }

        return found.OrderBy(f => f.Index).Select(f => f.Date).ToList();

        void Add(Match m, string year, string month, string day)
        {
            var y = int.Parse(year);
            // Zweistellige Jahre sind 20xx.
            if (year.Length == 2) y += 2000;
            var (mo, d) = (int.Parse(month), int.Parse(day));
            if (mo is >= 1 and <= 12 && y is >= 1900 and <= 2200 && d >= 1 && d <= DateTime.DaysInMonth(y, mo))
                found.Add((m.Index, new DateOnly(y, mo, d)));
        }
    }

    /// <summary>Das erste Datum in <paramref name="text"/>, oder null.</summary>
    public static DateOnly? Parse(string text) =>
        Find(text ?? string.Empty).Select(d => (DateOnly?)d).FirstOrDefault();

    [GeneratedRegex(@"(?<!\d)(\d{4})-(\d{1,2})-(\d{1,2})(?!\d)")]
    private static partial Regex Iso();

    [GeneratedRegex(@"(?<![\d.])(\d{1,2})\.\s?(\d{1,2})\.\s?(\d{4}|\d{2})(?!\d)")]
    private static partial Regex Numeric();

    [GeneratedRegex(@"(?<!\d)(\d{1,2})\.?\s*(Januar|Jänner|Februar|März|Maerz|April|Mai|Juni|Juli|August|September|Oktober|November|Dezember|Jan|Feb|Mär|Apr|Jun|Jul|Aug|Sept|Sep|Okt|Nov|Dez)\.?\s+(\d{4})(?!\d)", RegexOptions.IgnoreCase)]
    private static partial Regex Named();
}
