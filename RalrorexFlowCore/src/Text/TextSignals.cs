using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Flow.Core.Text;

/// <summary>Cheap checks on what a text is written in.</summary>
public static class TextSignals
{
    /// <summary>
    /// True when <paramref name="text"/> is written in the script of <paramref name="lang"/>:
    /// mostly Arabic script for "ar", and not mostly Arabic for the Latin-script languages.
    /// </summary>
    public static bool IsInLanguageScript(string text, string lang) =>
        lang == "ar" ? LanguageInfo.IsMostlyArabic(text) : !LanguageInfo.IsMostlyArabic(text);
}
