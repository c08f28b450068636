using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Ralrorex.Snap.Core.Text;

namespace Ralrorex.Snap.App.UI;

/// <summary>Reading order of the text in the preview, so Arabic text lands on the right.</summary>
public sealed class TextDirectionConverter : IValueConverter
{
    /// <summary>
    /// Anything that isn't a string, including null, falls back to left-to-right.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string text && TextTools.GuessLanguage(text) == "ar"
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

    /// <summary>
    /// One-way only; bindings must not write back through this converter.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
