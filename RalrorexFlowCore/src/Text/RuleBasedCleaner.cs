using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralrorex.Flow.Core.Text
{
    /// <summary>
    /// Deterministic, zero-LLM transcript cleanup for dictation. Removes bracketed
    /// annotations ([music], (Lachen), *Applaus*), hallucinated subtitle-credit and
    /// YouTube boilerplate lines, and filler words, then tidies spacing/punctuation.
    /// </summary>
    public static partial class RuleBasedCleaner
    {
        public static string Clean(string text, string languageCode, bool removeFillers = true)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Non-breaking spaces become plain spaces so MultiSpace, which matches only spaces and
            // tabs, can collapse them later.
            var output = text.Replace('\u00A0', ' ');

            // Matches are replaced with a space, not removed, so the words on either side of an
            // annotation do not fuse.
            output = Annotations().Replace(output, " ");
            output = RemoveHallucinations(output);

            if (removeFillers)
            {
                output = RemoveFillerTokens(output, languageCode);
                output = CollapseStutters(output);
            }

            // Case is read from the original text, because the cleaned text may now start with
            // what was a later word.
            return RestoreSentenceCase(text, NormalizeSpacing(output));
        }

        /// <summary>
        /// True if the text contained nothing but bracketed annotations or credit
        /// lines — i.e. there was no spoken real content.
        /// </summary>
        public static bool IsHallucinationOnly(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return true;

            // Fillers are not removed here, so a filler-only transcript counts as content.
            var stripped = RemoveHallucinations(Annotations().Replace(text, " "));
            return string.IsNullOrWhiteSpace(StripPunctuation(stripped));
        }

        internal static string RemoveHallucinations(string s)
        {
            // Drop each known credit/promo PHRASE plus the rest of the sentence it
            // sits in.
            foreach (var fragment in HallucinationFragments)
            {
                // Each pass searches again from the start. Every removal shortens the string by at
                // least the fragment's length, so the loop ends.
                var index = s.IndexOf(fragment, System.StringComparison.OrdinalIgnoreCase);
                while (index >= 0)
                {
                    // Text before the fragment in the same sentence stays. E.g. "Hallo. Thanks for
                    // watching! Bis dann" keeps "Hallo." and " Bis dann".
                    var end = SentenceEnd(s, index + fragment.Length);
                    s = s.Remove(index, end - index);
                    index = s.IndexOf(fragment, System.StringComparison.OrdinalIgnoreCase);
                }
            }
            return s;
        }

        internal static string RemoveFillerTokens(string s, string languageCode)
        {
            // Arabic fillers are stripped for every language code, unlike the English and German
            // sets.
            s = ArabicFiller().Replace(s, " ");
            // SAFE Latin-script fillers — hm/mm hums, äh/öh, uh/um.
            s = SafeLatinFiller().Replace(s, " ");
            // English dictation additionally strips `uh`, `um`, `erm`.
            if (languageCode == "en")
                s = EnglishFiller().Replace(s, " ");
            // German dictation additionally strips standalone `ä`/`ö` filler vowels.
            else if (languageCode == "de")
                s = GermanFiller().Replace(s, " ");
            return s;
        }

        // Genuine intentional repetitions that collapsing would destroy.
        // Stops "no no no" -> "no" etc.
        private static readonly HashSet<string> IntentionalRepeats = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "لا", "إي", "اي", "ايه", "إيه", "نعم", "أي", "بس", "شوي", "شوية", "شوي،", "كتير", "كثير", "هلق", "يلا", "يالله", "طيب", "خلص", "حبة", "واحد",
            "no", "yes", "very", "so", "bye", "ha", "go", "really", "well",
            "ja", "nein", "sehr", "so", "tschüss", "na", "gut"
        };

        internal static string CollapseStutters(string s)
        {
            // A run of one word, matched case-insensitively and split by spaces or commas, becomes
            // its first occurrence: "The the the" -> "The".
            return Stutter().Replace(s, m =>
            {
                var word = m.Groups["w"].Value;
                // Intentional repeats keep the whole run, separators included.
                return IntentionalRepeats.Contains(word) ? m.Value : word;
            });
        }

        internal static string NormalizeSpacing(string s)
        {
            s = MultiSpace().Replace(s, " ");
            // Collapse a space stranded before punctuation from an annotation/
            // filler removal ("Nachrichten ." -> "Nachrichten.").
            s = SpaceBeforePunctuation().Replace(s, "$1");
            // Remove stray leading punctuation ("، نعم") left behind at the start.
            s = LeadingPunctuation().Replace(s, string.Empty);
            // Collapse runs of commas ("كدا، ، هلق") to one.
            s = DoubledComma().Replace(s, "$1");
            return s.Trim();
        }

        /// <summary>
        /// Restores a sentence-initial uppercase if removals lowercased the text's
        /// first word, e.g. after a leading annotation/hallucination was removed.
        /// </summary>
        private static string RestoreSentenceCase(string original, string cleaned)
        {
            // FirstOrDefault yields '\0' when the original has no letter. char.IsUpper('\0') is
            // false, so nothing changes.
            var firstLetter = original.TrimStart().FirstOrDefault(char.IsLetter);
            return cleaned.Length > 0 && char.IsUpper(firstLetter) && char.IsLower(cleaned[0])
                ? char.ToUpperInvariant(cleaned[0]) + cleaned[1..]
                : cleaned;
        }

        private static int SentenceEnd(string s, int from)
        {
            // The terminator is removed too. If none is found, everything to the end of the text
            // goes.
            for (var i = from; i < s.Length; i++)
                if (s[i] is '\n' or '.' or '!' or '?' or '؟') return i + 1;
            return s.Length;
        }

        private static string StripPunctuation(string s)
            => PunctuationOnly().Replace(s, string.Empty);

        // ---- Compiled once (hot path on every dictation) ----

        [GeneratedRegex(@"\[[^\]]{0,40}\]|\((?:[^)]{0,30})\)(?=\s|$|[.,!?،؟])|\*[^*]{0,30}\*|♪[^♪]*♪|♪", RegexOptions.CultureInvariant)]
        private static partial Regex Annotations();

        /// <summary>
        /// Matched literally and case-insensitively, in this order. A longer fragment comes before
        /// a shorter one it contains, so the longer one's leading words are not left behind.
        /// </summary>
        private static readonly string[] HallucinationFragments = new[]
        {
            "ترجمة سلمى حداد", "سلمى حداد", "اشتركوا في القناة", "اشترك في القناة",
            "لا تنسوا الاشتراك", "شكرا للمشاهدة", "شكراً للمشاهدة", "شكرا على المشاهدة",
            "شكراً على المشاهدة", "المترجم للقناة", "Thanks for watching",
            "Thank you for watching", "Please subscribe",
            "Subtitles by the Amara.org community",
            "Untertitel der Amara.org-Community", "Untertitel im Auftrag des ZDF",
            "Untertitelung des ZDF", "Untertitel von Maria Muster",
            "Vielen Dank fürs Zuschauen", "Copyright WDR"
        };

        /// <summary>
        /// Lookarounds forbid letters or marks on either side, so fillers inside real words
        /// survive. One trailing comma goes with the filler.
        /// </summary>
        [GeneratedRegex(@"(?<![\p{L}\p{M}])(?:[اأإآ]?م{2,}|[اأإآ]{2,}|ه?م{3,}|هم{2,}|ء{2,}|[اأإآ]{2,}ه+|ا+ه{2,})(?![\p{L}\p{M}])[،,]?", RegexOptions.CultureInvariant)]
        private static partial Regex ArabicFiller();

        // SAFE Latin-script fillers ONLY: hm/mm/hmm hums, äh/öh/äähm/öhm, ehm,
        // umm/uhh. Every alternative requires a repeat or a consonant tail, so
        // real short words (`so`, `ah`, `oh`) are never cut.
        [GeneratedRegex(@"(?<![\p{L}\p{M}])(?:h+m{2,}|hm|m+h+m+|ä+h+m*|ö+h+m*|e+h+m+|u+m{2,}|u+h{2,})(?![\p{L}\p{M}])[,]?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex SafeLatinFiller();

        // English dictation fillers — um/uh/erm.
        [GeneratedRegex(@"(?<![\p{L}\p{M}])(?:u+m+|u+h+|e+r+m+)(?![\p{L}\p{M}])[,]?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex EnglishFiller();

        // Standalone German filler vowels — `ä`, `ö` and their stretched forms.
        [GeneratedRegex(@"(?<![\p{L}\p{M}])(?:ä+|ö+)(?![\p{L}\p{M}])[,]?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex GermanFiller();

        /// <summary>
        /// The trailing lookahead stops partial-word matches, so "the theme" is not collapsed.
        /// </summary>
        [GeneratedRegex(@"(?<![\p{L}\p{M}])(?<w>[\p{L}\p{M}]+)(?:[\s,،]+\k<w>)+(?![\p{L}\p{M}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex Stutter();

        [GeneratedRegex("[ \\t]{2,}")]
        private static partial Regex MultiSpace();

        [GeneratedRegex(@"\s+([.,!?;:،؛؟])")]
        private static partial Regex SpaceBeforePunctuation();

        [GeneratedRegex(@"^[\s.,;:،؛]+")]
        private static partial Regex LeadingPunctuation();

        [GeneratedRegex(@"([,،])(?:\s*[,،])+")]
        private static partial Regex DoubledComma();

        [GeneratedRegex(@"[\s\p{P}\p{S}]+")]
        private static partial Regex PunctuationOnly();
    }
}
