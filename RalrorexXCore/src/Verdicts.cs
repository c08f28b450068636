/*
 * Holds the patterns Parse uses to split a verdict line into number, verdict word and reason, and
 * to find a trailing source number.
 */
using System.Text.RegularExpressions;

namespace Ralrorex.X.Core;

public static partial class Verdicts
{
  [GeneratedRegex(@"^[\s\-\*•]*\[?#?(?<n>\d{1,4})\]?\s*[|:\-–.)]?\s*(?<v>YES|MAYBE|UNSURE|UNKNOWN|NO|JA|NEIN|VIELLEICHT|UNKLAR|نعم|ربما|لا)\b\s*(?<r>.*)$", RegexOptions.IgnoreCase)]
  private static partial Regex LineRegex();

  /// <summary>
  /// Any word not listed, including NO, NEIN and لا, maps to No.
  /// </summary>
  private static Verdict Word(string word) => word.ToUpperInvariant() switch
  {
    "YES" or "نعم" or "JA" => Verdict.Yes,
    "MAYBE" or "UNSURE" or "UNKLAR" or "UNKNOWN" or "VIELLEICHT" or "ربما" => Verdict.Maybe,
    _ => Verdict.No
  };

  [GeneratedRegex(@"(\|\s*|\[|\(|\b(source|evidence|quelle)\s*#?)\s*(?<s>\d{1,2})\s*[\])]?\s*$", RegexOptions.IgnoreCase)]
  private static partial Regex SourceRegex();
}
