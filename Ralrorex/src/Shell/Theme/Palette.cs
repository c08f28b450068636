/*
 * Two dictionaries with the same keys map each resource key to a color string, one for the dark
 * theme and one for the light; Brush turns such a string into a brush.
 */
using System.Windows.Media;

namespace Ralrorex.Shared.Theme;

/// <summary>The two sets of brushes, by resource key, that <see cref="ThemeManager"/> swaps.</summary>
public static class Palette
{
    /// <summary>
    /// Keeps the same keys as Light, so every key has a color in both themes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Dark = new Dictionary<string, string>
    {
        ["RfBackground"] = "#1E1F24", ["RfSurface"] = "#272930", ["RfSurfaceAlt"] = "#30333B",
        ["RfBorder"] = "#3B3F48", ["RfChip"] = "#353944", ["RfText"] = "#ECEEF2", ["RfTextMuted"] = "#9AA1AD",
        ["RfAccent"] = "#7B93FF", ["RfAccentSoft"] = "#2E3763", ["RfOnAccent"] = "#FFFFFF",
        ["RfDanger"] = "#F0716A", ["RfSuccess"] = "#4CC38A", ["RfWarning"] = "#E8B04B",
        ["RfEasy"] = "#4CC38A", ["RfMedium"] = "#E8B04B", ["RfHard"] = "#F0716A", ["RfNew"] = "#7B93FF",
    };

    public static readonly IReadOnlyDictionary<string, string> Light = new Dictionary<string, string>
    {
        ["RfBackground"] = "#F4F5F8", ["RfSurface"] = "#FFFFFF", ["RfSurfaceAlt"] = "#ECEEF3",
        ["RfBorder"] = "#D9DCE3", ["RfChip"] = "#E6E9F0", ["RfText"] = "#1D2027", ["RfTextMuted"] = "#5F6673",
        ["RfAccent"] = "#4A63E0", ["RfAccentSoft"] = "#DEE4FF", ["RfOnAccent"] = "#FFFFFF",
        ["RfDanger"] = "#C9372C", ["RfSuccess"] = "#1F8A5B", ["RfWarning"] = "#A86A00",
        ["RfEasy"] = "#1F8A5B", ["RfMedium"] = "#A86A00", ["RfHard"] = "#C9372C", ["RfNew"] = "#4A63E0",
    };

    public static SolidColorBrush Brush(string hex)
    {
        // A string ColorConverter cannot read makes it throw.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Frozen, so the brush cannot be changed afterward and can be shared, also across threads.
        brush.Freeze();
        return brush;
    }
}
