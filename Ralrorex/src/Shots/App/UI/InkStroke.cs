/*
 * Describes one annotation mark as the points captured for it, plus a tool and a colour, and turns
 * that mark into WPF drawing objects. Thickness, Brush and Pen are worked out from Tool each time
 * they are read, and Geometry builds the outline from Points on every call, so a stroke that is
 * still growing can be redrawn as points are added. Shape wraps the same geometry and styling in a
 * Path element that can go into a visual tree. ShotInk draws with Pen and Geometry when it burns
 * the marks into an image.
 */
using System.Windows;
using System.Windows.Media;

namespace Ralrorex.Shots.App.UI;

internal sealed class InkStroke
{
    public List<Point> Points { get; } = [];
    public required InkTool Tool { get; init; }
    public required Color Color { get; init; }

    /// <summary>
    /// Widths are in the stroke's own coordinate units: 3 for the pen, 18 for the marker, and 3.5
    /// for every other tool, including box and arrow.
    /// </summary>
    public double Thickness => Tool switch { InkTool.Pen => 3, InkTool.Marker => 18, _ => 3.5 };

    public Brush Brush
    {
        get
        {
            // The marker colour gets alpha 112 of 255, about 44% opaque, so the shot shows through
            // it. Other tools keep the colour as given, alpha included. A new frozen brush is
            // built on every read.
            var brush = new SolidColorBrush(Tool == InkTool.Marker
                ? Color.FromArgb(112, Color.R, Color.G, Color.B)
                : Color);
            brush.Freeze();
            return brush;
        }
    }

    public Pen Pen
    {
        get
        {
            // Marker ends are square and all other tools get round caps. Every tool uses round
            // joins.
            var pen = new Pen(Brush, Thickness)
            {
                StartLineCap = Tool == InkTool.Marker ? PenLineCap.Square : PenLineCap.Round,
                EndLineCap = Tool == InkTool.Marker ? PenLineCap.Square : PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            pen.Freeze();
            return pen;
        }
    }

    public Geometry Geometry()
    {
        if (Points.Count == 0) return System.Windows.Media.Geometry.Empty;
        var start = Points[0];
        var end = Points[^1];

        switch (Tool)
        {
            case InkTool.Box:
                // Box and arrow use only the first and last points, so the drag path in between is
                // ignored. Rect normalises the two corners whatever the drag direction.
                return new RectangleGeometry(new Rect(start, end), 3, 3);
            case InkTool.Arrow:
            {
                var geo = new StreamGeometry();
                using (var context = geo.Open())
                {
                    context.BeginFigure(start, false, false);
                    context.LineTo(end, true, true);
                    var delta = end - start;
                    var length = delta.Length;
                    if (length > 1)
                    {
                        // Back points from the tip toward the start and is 18 units long, or 60%
                        // of the line if that is shorter: a 10-unit line gets 6-unit wings and a
                        // 100-unit line gets 18-unit wings. A line of length 1 or less gets no
                        // head, which also avoids dividing by a near-zero length.
                        var back = (start - end) / length * Math.Min(18, length * 0.6);
                        foreach (var flare in new[] { 28.0, -28.0 })
                        {
                            var wing = Rotate(back, flare);
                            context.BeginFigure(end + wing, false, false);
                            context.LineTo(end, true, true);
                        }
                    }
                }
                geo.Freeze();
                return geo;
            }
            default:
            {
                var geo = new StreamGeometry();
                using (var context = geo.Open())
                {
                    context.BeginFigure(start, false, false);
                    // A single point has no segment to stroke, so a 0.1-unit stub gives the caps
                    // something to draw and the point shows as a dot.
                    if (Points.Count == 1)
                        context.LineTo(new Point(start.X + 0.1, start.Y), true, true);
                    else
                        context.PolyLineTo(Points.Skip(1).ToList(), true, true);
                }
                geo.Freeze();
                return geo;
            }
        }
    }

    public System.Windows.Shapes.Path Shape()
    {
        return new System.Windows.Shapes.Path
        {
            Data = Geometry(),
            Stroke = Brush,
            StrokeThickness = Thickness,
            StrokeStartLineCap = Pen.StartLineCap,
            StrokeEndLineCap = Pen.EndLineCap,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        };
    }

    private static Vector Rotate(Vector v, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Vector(v.X * Math.Cos(radians) - v.Y * Math.Sin(radians),
                          v.X * Math.Sin(radians) + v.Y * Math.Cos(radians));
    }
}
