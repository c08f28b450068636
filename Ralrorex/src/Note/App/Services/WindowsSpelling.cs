using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Ralrorex.Shared;
using UiText = Ralrorex.Shared.Localization.UiText;

namespace Ralrorex.Note.App.Services;

/// <summary>The Windows spell checker, for Arabic, German and English.</summary>
internal sealed class WindowsSpelling
{
    private static readonly string[] Wanted = { "ar", "de", "en" };

    private readonly Dictionary<string, ISpellChecker> _checkers = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> Languages { get; private set; } = new Dictionary<string, string>();

    private WindowsSpelling()
    {
    }

    public static WindowsSpelling? TryCreate()
    {
        try
        {
            // Null here, or an object that is not the factory, means no spell checking on this
            // system.
            var type = Type.GetTypeFromCLSID(new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"));
            if (type is null || Activator.CreateInstance(type) is not ISpellCheckerFactory factory)
            {
                return null;
            }

            var available = new List<string>();
            factory.get_SupportedLanguages(out var languages);
            var next = new string[1];
            // Next returns 0 while it fetched a tag. Any other value ends the list.
            while (languages.Next(1, next, IntPtr.Zero) == 0)
            {
                available.Add(next[0]);
            }

            var spelling = new WindowsSpelling();
            var languageTags = new Dictionary<string, string>();
            foreach (var wanted in Wanted)
            {
                // A language the machine has, under any of its own tags: "en" covers
                // en-AU/en-GB/en-US/en-CA, and "de" and "ar" take whatever variant is installed.
                var tag = available.FirstOrDefault(t => t.Equals(Tag(wanted), StringComparison.OrdinalIgnoreCase))
                          ?? available.FirstOrDefault(t => t.StartsWith(wanted + "-", StringComparison.OrdinalIgnoreCase) || t.Equals(wanted, StringComparison.OrdinalIgnoreCase));
                if (tag is null)
                {
                    continue;
                }

                // Checkers are keyed by the short code, so CheckersFor can single out "ar"
                // whatever variant was installed.
                factory.CreateSpellChecker(tag, out var spellChecker);
                spelling._checkers[wanted] = spellChecker;
                languageTags[wanted] = tag;
            }

            spelling.Languages = languageTags;
            Log.Info("Note spelling: " + (languageTags.Count == 0
                ? "no Arabic, German or English checker in Windows"
                : string.Join(", ", languageTags.Values)));
            return spelling;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or NotSupportedException or TypeLoadException)
        {
            // No spell checker, or a Windows that has never had one.
            Log.Warn("Windows spell checker unavailable", ex);
            return null;
        }
    }

    private static string Tag(string language) => language switch
    {
        "de" => "de-DE",
        "en" => "en-US",
        "ar" => "ar-SA",
        _ => language,
    };

    /// <summary>The checkers that can tell about a word.</summary>
    ///
    /// <remarks>
    /// Arabic is looked at only against Arabic. The English and German checkers count an Arabic
    /// word as a word they cannot find, and then underline every Arabic word they meet; the
    /// Arabic checker says nothing at all about English or German.
    /// </remarks>
    private IEnumerable<ISpellChecker> CheckersFor(string word)
    {
        // A single character in the Arabic blocks or the Arabic presentation forms is enough to
        // route the whole word to Arabic.
        if (IsArabic(word))
        {
            return _checkers.TryGetValue("ar", out var arabic) ? new[] { arabic } : Array.Empty<ISpellChecker>();
        }

        // With no Arabic checker, an Arabic word gets an empty list and so counts as correct.
        return _checkers.Where(c => c.Key != "ar").Select(c => c.Value);
    }

    /// <summary>Whether a word is written in the Arabic script (or its presentation forms).</summary>
    public static bool IsArabic(string word) => word.Any(c => c is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\uFB50' and <= '\uFEFF');

    /// <summary>Whether any of the languages accepts <paramref name="word"/>.</summary>
    public bool IsCorrect(string word)
    {
        var any = false;
        foreach (var checker in CheckersFor(word))
        {
            any = true;
            try
            {
                checker.Check(word, out var errors);
                // 0 means the checker reported an error for the word. S_FALSE means it found none,
                // so the word is accepted.
                var found = errors.Next(out var first) == 0;
                // Both COM objects are released on every pass, so none is held until finalization.
                Marshal.ReleaseComObject(errors);
                if (first is not null)
                {
                    Marshal.ReleaseComObject(first);
                }

                if (!found)
                {
                    // One language accepting the word is enough: German text meets English
                    // names, and Arabic meets Latin script, and neither is a mistake.
                    return true;
                }
            }
            catch (COMException)
            {
                // A checker that refuses the text is not grounds to flag it.
                return true;
            }
        }

        // With no checker for the word, nothing is underlined.
        return !any;
    }

    public IReadOnlyList<string> Suggest(string word, int max = 6)
    {
        var result = new List<string>();
        foreach (var checker in CheckersFor(word))
        {
            try
            {
                checker.Suggest(word, out var enumerator);
                var buffer = new string[1];
                var fetched = 0;
                // The fetched count limits each checker to max suggestions. With max 6 and two
                // checkers, up to 12 are gathered, duplicates are skipped, and the Take below cuts
                // the list back to 6.
                while (fetched++ < max && enumerator.Next(1, buffer, IntPtr.Zero) == 0)
                {
                    if (!result.Contains(buffer[0]))
                    {
                        result.Add(buffer[0]);
                    }
                }

                // If Next throws, the catch skips this release, and the enumerator is left to the
                // runtime.
                Marshal.ReleaseComObject(enumerator);
            }
            catch (COMException)
            {
            }
        }

        return result.Take(max).ToList();
    }

    public void Add(string word)
    {
        // The word goes only to the checkers CheckersFor chose. An Arabic word reaches only the
        // Arabic dictionary, and a Latin-script word reaches every other checker.
        foreach (var checker in CheckersFor(word))
        {
            try { checker.Add(word); } catch (COMException) { }
        }
    }

    public void Ignore(string word)
    {
        foreach (var checker in CheckersFor(word))
        {
            try { checker.Ignore(word); } catch (COMException) { }
        }
    }

    #region COM interop

    // The vtable order is the declaration order below.

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        void get_SupportedLanguages(out IEnumString value);
        void IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag, [MarshalAs(UnmanagedType.Bool)] out bool value);
        void CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out ISpellChecker value);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        void get_LanguageTag([MarshalAs(UnmanagedType.LPWStr)] out string value);
        void Check([MarshalAs(UnmanagedType.LPWStr)] string text, out IEnumSpellingError value);
        void Suggest([MarshalAs(UnmanagedType.LPWStr)] string word, out IEnumString value);
        void Add([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Ignore([MarshalAs(UnmanagedType.LPWStr)] string word);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        [PreserveSig]
        int Next(out ISpellingError value);                            // returns S_FALSE at the end
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellingError
    {
        void get_StartIndex(out uint value);
        void get_Length(out uint value);
    }

    #endregion
}
