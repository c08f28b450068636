/*
 * Resolves an interface language code and translates English interface phrases into Arabic or
 * German from a JSON dictionary embedded in the assembly. Use and Resolve set Code, which T, F and
 * TryTranslate then read. TryTranslate and Entries call EnsureLoaded, which reads the resource
 * once, on first need. Dictionary keys and incoming phrases both pass through Normalize, so
 * differences in spacing do not block a match. A phrase that misses but ends in punctuation is
 * retried without it, and the result keeps the original's outer whitespace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ralrorex.Shared.Localization
{
    /// <summary>Interface language that follows the app's dictionary rule: unknown means English.</summary>
    public static partial class UiText
    {
        /// <summary>
        /// Lookup treats an empty Ar or De value as missing for that language, so the English
        /// phrase is returned instead.
        /// </summary>
        public sealed class Entry
        {
            [System.Text.Json.Serialization.JsonPropertyName("ar")] public string Ar { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("de")] public string De { get; set; } = "";
        }

        /// <summary>
        /// EnsureLoaded replaces this with a dictionary of normalized keys. It stays empty if the
        /// resource is absent or fails to load.
        /// </summary>
        private static Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>
        /// This is set before the load starts, so a load that fails is not tried again.
        /// </summary>
        private static bool _loaded;

        public static string Code { get; private set; } = "en";

        public static bool IsRightToLeft => Code == "ar";

        public static bool IsEnglish => Code == "en";

        internal static IReadOnlyDictionary<string, Entry> Entries
        {
            get
            {
                EnsureLoaded();
                return _entries;
            }
        }

        /// <summary>Applies the app language. The caller refreshes its views afterwards.</summary>
        public static void Use(LanguageChoice choice, CultureInfo windowsLanguage = null)
        {
            Code = Resolve(choice, windowsLanguage ?? CultureInfo.InstalledUICulture);
        }

        public static string Resolve(LanguageChoice choice, CultureInfo windowsLanguage)
        {
            switch (choice)
            {
                case LanguageChoice.Arabic: return "ar";
                case LanguageChoice.German: return "de";
                case LanguageChoice.System:
                    // Example: the culture "de-AT" gives "de", and a French culture gives "en".
                    // Only this branch reads windowsLanguage.
                    switch (windowsLanguage.TwoLetterISOLanguageName)
                    {
                        case "ar": return "ar";
                        case "de": return "de";
                        default: return "en";
                    }
                default: return "en";
            }
        }

        /// <summary>The shown text. Phrases without a translation fall back to English.</summary>
        public static string T(this string english)
        {
            // English mode, null or blank input returns the argument unchanged, and the dictionary
            // is never loaded.
            if (IsEnglish || string.IsNullOrWhiteSpace(english)) return english;
            return TryTranslate(english, out string translated) ? translated : english;
        }

        /// <summary>Translates a phrase whose words carry variable parts, for example "Close {0}?".</summary>
        public static string F(string english, params object[] args)
        {
            string phrase = T(english);
            // The items going in stay left to right inside the phrase even in Arabic.
            if (IsRightToLeft)
                args = args.Select(a => a is string s ? "\u2068" + s + "\u2069" : a).ToArray();

            // Placeholders in the translated phrase must stay within the range of args, or
            // string.Format throws a FormatException.
            return string.Format(CultureInfo.CurrentCulture, phrase, args);
        }

        public static bool TryTranslate(string english, out string translated)
        {
            translated = english;
            // English never needs the dictionary, so it is not loaded.
            if (IsEnglish) return false;
            EnsureLoaded();

            string normalized = Normalize(english);
            if (Lookup(normalized, out translated))
            {
                translated = KeepEdges(english, translated);
                return true;
            }

            // Strip a closing colon or sentence punctuation off labels like "Loading:" or "Wait…".
            Match trailing = TrailingMark().Match(normalized);
            // Example: "Loading:" splits into "Loading" and ":". "Wait..." splits into "Wait" and
            // "...", because the first group must end on a character that is not a mark. Any
            // whitespace before the marks is dropped.
            if (trailing.Success && Lookup(trailing.Groups[1].Value, out string textWithoutMark))
            {
                translated = KeepEdges(english, textWithoutMark + Localize(trailing.Groups[2].Value));
                return true;
            }

            translated = english;
            return false;
        }

        private static bool Lookup(string key, out string translated)
        {
            if (_entries.TryGetValue(key, out Entry entry))
            {
                // Any code other than "ar" reads De. TryTranslate has already returned for "en".
                string value = Code == "ar" ? entry.Ar : entry.De;
                if (!string.IsNullOrEmpty(value))
                {
                    translated = value;
                    return true;
                }
            }

            // On a miss the key is echoed back, and TryTranslate overwrites it.
            translated = key;
            return false;
        }

        /// <summary>
        /// In Arabic, "?" and "," become the Arabic question mark and comma. Every other mark is
        /// kept as it is.
        /// </summary>
        private static string Localize(string mark) => IsRightToLeft
            ? mark.Replace("?", "؟", StringComparison.Ordinal).Replace(",", "،", StringComparison.Ordinal)
            : mark;

        private static string KeepEdges(string original, string translated)
        {
            // Example: "  Save " gives leading 2 and trailing 1, so the result is "  " +
            // translated + " ".
            int leading = original.Length - original.TrimStart().Length;
            int trailing = original.Length - original.TrimEnd().Length;
            return original.Substring(0, leading) + translated + original.Substring(original.Length - trailing);
        }

        /// <summary>
        /// Collapses each run of whitespace, including tabs and newlines, to one space and trims
        /// the ends.
        /// </summary>
        public static string Normalize(string text) => Whitespace().Replace(text, " ").Trim();

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                using (Stream stream = typeof(UiText).Assembly
                           .GetManifestResourceStream("Ralrorex.Shared.Localization.strings.json"))
                {
                    if (stream == null) return;
                    var raw = JsonSerializer.Deserialize<Dictionary<string, Entry>>(stream)
                              ?? new Dictionary<string, Entry>();
                    _entries = new Dictionary<string, Entry>(raw.Count, StringComparer.Ordinal);
                    // When two raw keys normalize to the same text, the later one wins.
                    foreach ((string key, Entry value) in raw) _entries[Normalize(key)] = value;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Interface translations could not be loaded", e);
            }
        }

        [GeneratedRegex(@"\s+")]
        private static partial Regex Whitespace();

        [GeneratedRegex(@"^(.*?[^\s:.…?!,])\s*([:.…?!,]+)$")]
        private static partial Regex TrailingMark();
    }
}
