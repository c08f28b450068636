using System.Linq;
using System.Windows;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Shell;

/// <summary>
/// The shell's message box: text and caption follow the chosen language, and in a
/// right-to-left language it reads right to left.
/// </summary>
internal static class RalrorexDialog
{
    public static MessageBoxResult Show(string text, string caption = "Ralrorex",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => MessageBox.Show(Lines(text), UiText.T(caption), button, icon, defaultResult, Options);

    /// <summary>
    /// Without an owner, this falls back to the ownerless overload.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text,
        string caption = "Ralrorex", MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => owner is null ? Show(text, caption, button, icon, defaultResult)
            : MessageBox.Show(owner, Lines(text), UiText.T(caption), button, icon, defaultResult, Options);

    /// <summary>
    /// RtlReading sets the reading order and RightAlign sets the alignment; a right-to-left box
    /// needs both.
    /// </summary>
    private static MessageBoxOptions Options
        => UiText.IsRightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None;

    /// <summary>
    /// Translates the whole text where the phrase book has it, else line by line; a line
    /// with no entry stays as it was.
    /// </summary>
    private static string Lines(string text)
    {
        // English text is the source text and goes through unchanged.
        if (UiText.IsEnglish) return text;
        // The whole text is tried first, so a multi-line entry wins over line-by-line translation.
        // Lines are joined again with "\n".
        return UiText.TryTranslate(text, out var whole)
            ? whole                                            // one text with its own translation
            : string.Join("\n", text.Split('\n').Select(UiText.T));
    }
}
