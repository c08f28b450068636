/*
 * Draws Values as one open line, scaled against Maximum or the largest value, and placed so the
 * newest value sits on the right edge whatever the count. Every property is registered with
 * AffectsRender, so assigning a new value redraws, while changing the items of the same list does
 * not.
 */
using System.Windows;
using System.Windows.Media;

namespace Ralrorex.Monitor.App.UI;

/// <summary>
/// A line over the latest values, newest at the right: the cards' history and the detail chart.
/// A NaN <see cref="Maximum"/> scales to the loudest value shown; <see cref="Capacity"/> is the
/// number of samples the full width stands for.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IReadOnlyList<double>), typeof(Sparkline),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(Sparkline),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CapacityProperty = DependencyProperty.Register(nameof(Capacity), typeof(int), typeof(Sparkline),
        new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Sparkline),
        new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double>? Values { get => (IReadOnlyList<double>?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public int Capacity { get => (int)GetValue(CapacityProperty); set => SetValue(CapacityProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var values = Values;
        // Fewer than two values make no line, and a zero size has nothing to scale to.
        if (values is not { Count: >= 2 } || ActualWidth <= 0 || ActualHeight <= 0) return;
        // The 1e-9 floor keeps an all-zero or all-negative series from dividing by zero.
        var max = double.IsNaN(Maximum) ? Math.Max(values.Max(), 1e-9) : Maximum;
        // Capacity 60 with 10 values gives slots 59 and first 50, so the points run from 50/59 of
        // the width to the right edge; with more values than Capacity, first is 0 and they fill
        // the width.
        var slots = Math.Max(Capacity, values.Count) - 1;
        var first = slots + 1 - values.Count;
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            for (int i = 0; i < values.Count; i++)
            {
                var point = new Point((first + i) * ActualWidth / slots,
                    ActualHeight - Math.Clamp(values[i] / max, 0, 1) * ActualHeight);
                if (i == 0) g.BeginFigure(point, false, false);
                else g.LineTo(point, true, true);
            }
        }
        geometry.Freeze();
        dc.DrawGeometry(null, new Pen(Stroke, 1.5), geometry);
    }
}
