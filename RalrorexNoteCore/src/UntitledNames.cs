using System.Text.RegularExpressions;

namespace Ralrorex.Note.Core;

/// <summary>Numbers for "Untitled n" tabs.</summary>
public static class UntitledNames
{
    /// <summary>The smallest n from 1 that no "Untitled n" among <paramref name="existing"/> has.</summary>
    public static int Next(IEnumerable<string> existing)
    {
        var used = existing
            .Select(name => Regex.Match(name ?? string.Empty, @"^Untitled (\d+)$"))
            .Where(m => m.Success && int.TryParse(m.Groups[1].Value, out _))
            .Select(m => int.Parse(m.Groups[1].Value))
            .ToHashSet();
        var n = 1;
        while (used.Contains(n)) n++;
        return n;
    }
}
