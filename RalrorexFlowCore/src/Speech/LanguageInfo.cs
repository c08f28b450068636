/*
 * Maps the language enums to two-letter codes, turns codes into display names or short labels,
 * names Arabic dialects, and guesses whether text is mostly Arabic script. Codes from Code feed
 * EnglishName and ShortLabel, and null or unknown codes fall back to "the same language" or
 * "AUTO".
 */
namespace Ralrorex.Flow.Core.Speech;

/// <summary>Language code/name/detection helpers.</summary>
public static class LanguageInfo
{
    /// <summary>
    /// Enum members not listed here return null, which the name and label helpers treat as
    /// automatic.
    /// </summary>
    public static string? Code(SpokenLanguage language) => language switch
    {
        SpokenLanguage.Arabic => "ar",
        SpokenLanguage.English => "en",
        SpokenLanguage.German => "de",
        _ => null
    };

    public static string? Code(OutputLanguage language) => language switch
    {
        OutputLanguage.Arabic => "ar",
        OutputLanguage.English => "en",
        OutputLanguage.German => "de",
        _ => null
    };

    /// <summary>
    /// An unrecognized non-empty code is returned unchanged as its own name.
    /// </summary>
    public static string EnglishName(string? code) => code switch
    {
        "ar" => "Arabic",
        "en" => "English",
        "de" => "German",
        "" or null => "the same language",
        _ => code
    };

    public static string ShortLabel(string? code) => code switch
    {
        "ar" => "AR",
        "en" => "EN",
        "de" => "DE",
        _ => "AUTO"
    };

    public static string DialectName(ArabicDialect dialect) => dialect switch
    {
        ArabicDialect.Levantine => "Levantine Arabic (Syrian, Lebanese, Palestinian, Jordanian)",
        ArabicDialect.Egyptian => "Egyptian Arabic",
        ArabicDialect.Gulf => "Gulf Arabic",
        ArabicDialect.Iraqi => "Iraqi Arabic",
        ArabicDialect.Maghrebi => "Maghrebi Arabic",
        _ => "Modern Standard Arabic"
    };

    public static bool IsMostlyArabic(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var arabic = 0;
        var latin = 0;
        foreach (var ch in text)
        {
            // Counts characters in the Arabic, Arabic Supplement and Arabic Presentation Forms
            // Unicode blocks.
            if (ch is >= '\u0600' and <= '\u06FF'
                or >= '\u0750' and <= '\u077F'
                or >= '\uFB50' and <= '\uFEFF')
            {
                arabic++;
            }
            else if (char.IsLetter(ch))
            {
                // Any other letter counts here, not only Latin ones, while digits, spaces and
                // punctuation are ignored.
                latin++;
            }
        }

        // Ties return false, so three Arabic letters plus "abc" is not mostly Arabic.
        return arabic > latin;
    }
}
