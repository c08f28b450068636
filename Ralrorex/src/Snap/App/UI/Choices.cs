using Ralrorex.Shared.Localization;
using Ralrorex.Snap.Core.Settings;
using ThemePreference = Ralrorex.Flow.Core.Settings.ThemePreference;

namespace Ralrorex.Snap.App.UI;

/// <summary>A value with the text the settings window shows for it.</summary>
/// <param name="Value">The value stored in settings, which is what gets compared, not the label.</param>
public sealed record Choice(object Value, string Label)
{
    // The label is what's on screen, so it's the part that gets translated.
    public override string ToString() => UiText.T(Label);
}

/// <summary>Options the settings window offers.</summary>
public static class Choices
{
    /// <summary>
    /// Labels are what UiText.T receives, so rewording a label changes what gets translated.
    /// </summary>
    public static IReadOnlyList<Choice> TextEngines { get; } =
    [
        new (Core.Settings.TextEngine.Automatic, "Automatic — AI model when downloaded, otherwise Windows OCR"),
        new (Core.Settings.TextEngine.Platform, "Windows OCR — instant, no download"),
        new (Core.Settings.TextEngine.Ai, "AI model — best for Arabic, tables and hard text"),
    ];

    /// <summary>
    /// The value is a bool: true selects Arabic descriptions, false English.
    /// </summary>
    public static IReadOnlyList<Choice> DescribeLanguages { get; } =
    [
        new (true, "العربية — Arabic"),
        new (false, "English"),
    ];

    public static IReadOnlyList<Choice> Themes { get; } =
    [
        new (ThemePreference.Dark, "Dark"),
        new (ThemePreference.Light, "Light"),
        new (ThemePreference.FollowSystem, "Follow Windows"),
    ];
}
