using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Flow.App.UI;

/// <summary>A labelled value for a combo box.</summary>
public sealed record Choice(object Value, string Label)
{
    // Translated when read, not at startup — so switching the app language relabels the
    // choices in place, without restarting.
    public override string ToString() => UiText.T(Label);

    /// <summary>The translated label, for DisplayMemberPath="Name".</summary>
    public string Name => ToString();
}

/// <summary>The lists shown by the language, appearance and insertion pickers.</summary>
public static class Choices
{
    /// <summary>
    /// Label holds the untranslated text handed to UiText.T; Value is what the picker stores. Being
    /// a record, two choices are equal when both Value and Label match.
    /// </summary>
    public static IReadOnlyList<Choice> Spoken { get; } =
    [
        new(SpokenLanguage.Arabic, "Arabic"),
        new(SpokenLanguage.English, "English"),
        new(SpokenLanguage.German, "German"),
        new(SpokenLanguage.Auto, "Detect automatically"),
    ];

    public static IReadOnlyList<Choice> Output { get; } =
    [
        new(OutputLanguage.AsSpeaking, "Same as spoken"),
        new(OutputLanguage.Arabic, "Arabic"),
        new(OutputLanguage.English, "English"),
        new(OutputLanguage.German, "German"),
    ];

    /// <summary>
    /// One list serves every Arabic dialect; the order here is the order shown.
    /// </summary>
    public static IReadOnlyList<Choice> Dialects { get; } =
    [
        new(ArabicDialect.Levant, "Levantine — Syrian, Lebanese, Palestinian, Jordanian"),
        new(ArabicDialect.Egypt, "Egyptian"),
        new(ArabicDialect.Gulf, "Gulf"),
        new(ArabicDialect.Iraq, "Iraqi"),
        new(ArabicDialect.Maghreb, "Maghrebi"),
        new(ArabicDialect.Msa, "Modern Standard Arabic"),
    ];

    public static IReadOnlyList<Choice> ArabicStyles { get; } =
    [
        new(ArabicOutputStyle.MatchSpoken, "Keep my dialect (only clean it up)"),
        new(ArabicOutputStyle.Msa, "Rewrite in Modern Standard Arabic"),
    ];

    public static IReadOnlyList<Choice> Themes { get; } =
    [
        new(ThemePreference.Dark, "Dark"),
        new(ThemePreference.Light, "Light"),
        new(ThemePreference.FollowSystem, "Follow Windows"),
    ];

    /// <summary>
    /// Fully qualified, naming the type in Ralrorex.Flow.Core.Settings.
    /// </summary>
    public static IReadOnlyList<Choice> InsertMethods { get; } =
    [
        new(Ralrorex.Flow.Core.Settings.InsertMethod.Paste, "Paste (fast, recommended)"),
        new(Ralrorex.Flow.Core.Settings.InsertMethod.Type, "Type characters (for apps that block paste)"),
    ];
}

/// <summary>
/// Lays text out right-to-left when it's Arabic and left-to-right otherwise.
/// </summary>
public sealed class TextDirectionConverter : IValueConverter
{
    /// <summary>
    /// A value that is not a string reaches IsMostlyArabic as null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        LanguageInfo.IsMostlyArabic(value as string) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// One-way only; a two-way binding would throw here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
