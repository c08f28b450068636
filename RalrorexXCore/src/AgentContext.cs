namespace Ralrorex.X.Core;

/// <summary>What the research agent may do: the notebook, the internet, asking back.</summary>
/// <param name="Memory">Notes of required terms/names across earlier rounds (shown every round).</param>
/// <param name="CanBrowse">May open pages ([nav]) and take screenshots ([see]).</param>
/// <param name="CanRemember">May write to the notebook ([remember]).</param>
public sealed record AgentContext(
    IReadOnlyList<string> Memory, bool CanBrowse, bool CanRemember)
{
  /// <summary>May ask back ([ask]).</summary>
  public bool CanAsk { get; init; }

  /// <summary>What the model is shown of its browser tab (its last actions and what the tab holds), or empty.</summary>
  public string Browser { get; init; } = string.Empty;

  /// <summary>The agent runs as a real agent with tool calling.</summary>
  public bool NativeTools { get; init; }

  /// <summary>A screenshot comes as a real image part, not as a sentence in a bus message.</summary>
  public bool Screenshot { get; init; }
}

/// <summary>A verdict per checked result: yes, maybe, no + one-line reason.</summary>
public sealed record ItemVerdict(int Number, Verdict Verdict, string Reason, int? Source = null);

public static partial class Verdicts
{
  /// <summary>Reads multi-result verdict lines ("7: YES - reason") from a moderator answer.</summary>
  public static IReadOnlyList<ItemVerdict> Parse(string answer, int maxNumber)
  {
    // Keyed by result number so a repeated number keeps only its first verdict line; numbers
    // outside 1..maxNumber are dropped.
    var byNumber = new Dictionary<int, ItemVerdict>();
    foreach (var line in answer.Split('\n'))
    {
      // Bold markers are removed first so "**7: YES**" still matches the line pattern.
      var match = LineRegex().Match(line.Replace("**", string.Empty).Trim());
      if (!match.Success || !int.TryParse(match.Groups["n"].Value, out var n) || n < 1 || n > maxNumber)
      {
        continue;
      }

      var (reason, source) = ReasonAndSource(match.Groups["r"].Value);
      // TryAdd keeps the earliest line for a number; a later contradicting line is ignored.
      byNumber.TryAdd(n, new ItemVerdict(n, Word(match.Groups["v"].Value), reason, source));
    }

    // Output is sorted by number and may have gaps where the answer skipped a result; an empty
    // answer gives an empty list.
    return byNumber.Values.OrderBy(v => v.Number).ToList();
  }

  /// <summary>Reads a short, self-contained result line ("Ja, es gibt eine Antwort: …") from a first exchange.</summary>
  public static string FirstLine(string answer, string fallback)
  {
    foreach (var raw in answer.Split('\n'))
    {
      // Surrounding quotes, backticks and a final period are trimmed so a quoted sentence counts
      // as its plain text.
      var line = raw.Replace("**", string.Empty).Trim().Trim('"', '\'', '`', '.', '“', '”').Trim();

      // "Result: …" / "Answer: …" prefix → the actual content
      var colon = line.IndexOf(':');
      // Only a colon within the first 19 characters is treated as a label, and only if more than
      // one character follows it, so "Result: x" keeps "x" while a colon inside a long sentence is
      // left alone.
      if (colon is > 0 and < 20 && line.Length - colon > 2)
      {
        line = line[(colon + 1)..].Trim().Trim('"', '“', '”');
      }

      // The first non-empty line of at most 120 characters wins; longer lines are skipped, not
      // cut.
      if (line.Length is > 0 and <= 120)
      {
        return line;
      }
    }

    return fallback;
  }

  /// <summary>Splits a trailing source reference off a verdict reason: "… | 3" → reason + 3.</summary>
  private static (string Reason, int? Source) ReasonAndSource(string text)
  {
    // Leading separators left over from "7: YES - reason" or "7 | YES | reason" are stripped.
    var trimmed = text.Trim().TrimStart('|', '-', '–', ':', ' ').Trim();
    int? source = null;
    var m = SourceRegex().Match(trimmed);
    if (m.Success && int.TryParse(m.Groups["s"].Value, out var n))
    {
      source = n;
      // The reason keeps only the text before the source marker, e.g. "price matches | 3" gives
      // "price matches" and 3.
      trimmed = trimmed[..m.Index].TrimEnd(' ', '|', '-', '–', ',', ';').Trim();
    }

    // Reasons are capped at 200 characters plus an ellipsis.
    if (trimmed.Length > 200)
    {
      trimmed = trimmed[..200].TrimEnd() + "…";
    }

    return (trimmed, source);
  }
}
