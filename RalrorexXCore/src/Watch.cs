using System.Text.RegularExpressions;
using Ralrorex.Flow.Core.Ai;

namespace Ralrorex.X.Core;

/// <summary>A verdict on a condition watch: notify yes/no + one informative sentence.</summary>
public sealed record WatchVerdict(bool Notify, string Summary);

/// <summary>
/// The AI half of the condition watch: the check task, the headline from the stored
/// result, and the verdict from a fresh result.
/// </summary>
public static partial class Watch
{
  /// <summary>The research task for one check run.</summary>
  public static string TaskFor(string task, string condition, string previous)
    => $"This is a regular check the person set up. Find the current state now: {task.Trim()}\n"
       + $"They want to be told when: {condition.Trim()}\n"
       + (previous.Trim().Length > 0 ? "Result of the last check: " + previous.Trim() + "\n" : string.Empty)
       + "Look at the real offers (prices, dates, new entries) and answer with what you found now.";

  /// <summary>One headline line from the stored result (for the watch list).</summary>
  public static string Headline(string report)
  {
    // first content line
    foreach (var raw in report.Split('\n'))
    {
      // Bold markers and leading heading or bullet characters are dropped so "## • Price fell"
      // gives "Price fell".
      var line = raw.Replace("**", string.Empty).Trim().TrimStart('#', '•', '-', '*', ' ').Trim();
      line = CiteRegex().Replace(line, string.Empty).Trim();
      // Lines under 15 characters, such as short headings, are skipped as headlines.
      if (line.Length >= 15)
      {
        return line.Length <= 180 ? line : line[..180].TrimEnd() + "…";
      }
    }
    // When no line is long enough, the whole report is condensed to 180 characters.
    return PageSnapshot.Clean(report, 180, false);
  }

  /// <summary>Strips the citation markers: "[3]".</summary>
  [GeneratedRegex(@"\s*\[\d{1,3}\]")]
  private static partial Regex CiteRegex();

  /// <summary>The verdict prompt: "Should the person hear from me now?" with short, concrete answer format.</summary>
  public static LlmPrompt Verdict(string task, string condition, string previous, string answer, string language)
    => new(
    [
      new("system",
        "Decide whether the person must be told now. NOTIFY yes only when the current result meets their condition " +
        "(or, without a clear condition, when something important changed since the last check). Answer exactly two lines:\n" +
        "NOTIFY: yes or no\nSUMMARY: one short sentence in " + Prompts.LanguageName(language) + " with the key fact (price, date, what is new)"),
      new("user",
        $"Task: {task.Trim()}\nCondition: {condition.Trim()}\nLast check: {(previous.Trim().Length > 0 ? previous.Trim() : "(first check)")}\n\nResult now:\n" + PageSnapshot.Clean(answer, 4000, true))
    ], MaxTokens: 120, Temperature: 0.1);

  /// <summary>Parses the answer tolerantly: without a readable NOTIFY line there is no notification, without a SUMMARY line the result itself is summarised.</summary>
  public static WatchVerdict ParseVerdict(string text, string fallback)
  {
    // Any NOTIFY value other than yes, ja, نعم or true, or a missing NOTIFY line, means no
    // notification.
    var notify = NotifyRegex().Match(text) is { Success: true } n && n.Groups[1].Value.ToLowerInvariant() is "yes" or "ja" or "نعم" or "true";
    var match = SummaryRegex().Match(text);
    var summary = match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    if (summary.Length == 0)
    {
      // Without a usable SUMMARY line, the fallback text stands in after bold markers are removed.
      summary = PageSnapshot.Clean(fallback.Replace("**", string.Empty), 180, false);
    }

    // Summaries longer than 240 characters are cut there with an ellipsis.
    return new WatchVerdict(notify, summary.Length > 240 ? summary[..240] + "…" : summary);
  }

  /// <summary>
  /// A full-width colon is accepted, and bold stars before the value are skipped, so "NOTIFY:
  /// **yes" still reads as yes.
  /// </summary>
  [GeneratedRegex(@"NOTIFY\s*[:：]\s*\**\s*(\w+)", RegexOptions.IgnoreCase)]
  private static partial Regex NotifyRegex();

  /// <summary>
  /// Takes only the rest of the SUMMARY line, since . does not match a newline.
  /// </summary>
  [GeneratedRegex(@"SUMMARY\s*[:：]\s*(.+)", RegexOptions.IgnoreCase)]
  private static partial Regex SummaryRegex();

  /// <summary>The research task of a freeform report: current information, well sourced, sectioned.</summary>
  public static string ReportTask(string task, DateTime now)
    => $"This is a scheduled report the person set up (now: {now.ToString("dddd d MMMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture)}). {task.Trim()}\n" +
       "Look for the current information (today's news, today's prices…), open the best sources, and write a complete report: " +
       "the most important first, short sections or lines starting with '• ', and the sources as [n].";
}
