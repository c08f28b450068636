using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralrorex.Shell;

/// <summary>The "TextDirection" resource: right to left for text whose first letter is Arabic, left to right otherwise.</summary>
public sealed class TextDirectionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        foreach (var c in value as string ?? "")
        {
            if (c is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\uFB50' and <= '\uFEFF')
                return FlowDirection.RightToLeft;
            if (char.IsLetter(c)) break;
        }
        return FlowDirection.LeftToRight;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
