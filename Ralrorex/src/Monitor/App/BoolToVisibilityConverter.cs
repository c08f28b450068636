/*
 * Two WPF value converters turn a bound value into Visible or Collapsed, and each flips its result
 * when Invert is set by XOR-ing Invert into its test. The bool converter also converts back,
 * reading Visible as true before the same flip, while the null converter only converts one way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralrorex.Monitor.App;

/// <summary>bool ⇄ Visibility (Collapsed/Visible). With <see cref="Invert"/>, the visibility is reversed.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>Invert.</summary>
    public bool Invert { get; set; }

    /// <summary>Convert.</summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is true) ^ Invert ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>ConvertBack.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is Visibility v && v == Visibility.Visible) ^ Invert;
}

/// <summary>null/empty → Collapsed, otherwise Visible (with <see cref="Invert"/>, reversed).</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>Invert.</summary>
    public bool Invert { get; set; }

    /// <summary>Convert.</summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Because && binds tighter than ||, this reads as a non-null value that isn't a string, or
        // a string of at least one character; for example "" gives false and, without Invert,
        // Collapsed.
        bool has = value is not null && value is not string s || (value is string st && st.Length > 0);
        return has ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>ConvertBack.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
