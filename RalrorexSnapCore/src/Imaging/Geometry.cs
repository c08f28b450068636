namespace Ralrorex.Snap.Core.Imaging;

/// <summary>A rectangle in overlay units.</summary>
public readonly record struct Box(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}

/// <summary>A point in overlay units.</summary>
public readonly record struct Point(double X, double Y);

/// <summary>What part of the selection the pointer is on.</summary>
public enum Handle { None, Move, TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }

/// <summary>The overlay's selection maths: which handle is under the pointer, dragging and resizing, arrow heads.</summary>
public static class Geometry
{
    /// <summary>How far from an edge or corner, in units, the pointer still grabs it.</summary>
    public const double Grip = 8;

    public static Handle HitTest(Box box, double x, double y)
    {
        // Outside the box plus its grip area nothing is grabbed.
        if (x < box.X - Grip || x > box.Right + Grip || y < box.Y - Grip || y > box.Bottom + Grip) return Handle.None;
        bool left = Math.Abs(x - box.X) <= Grip, right = Math.Abs(x - box.Right) <= Grip;
        bool top = Math.Abs(y - box.Y) <= Grip, bottom = Math.Abs(y - box.Bottom) <= Grip;
        if (top && left) return Handle.TopLeft;
        if (top && right) return Handle.TopRight;
        if (bottom && right) return Handle.BottomRight;
        if (bottom && left) return Handle.BottomLeft;
        if (top) return Handle.Top;
        if (bottom) return Handle.Bottom;
        if (left) return Handle.Left;
        if (right) return Handle.Right;
        return x > box.X && x < box.Right && y > box.Y && y < box.Bottom ? Handle.Move : Handle.None;
    }

    /// <summary>
    /// <paramref name="box"/> after dragging <paramref name="handle"/> by (dx, dy), kept on the
    /// screen (0..maxW, 0..maxH). Moving keeps the size; dragging an edge past the opposite one
    /// turns the box over instead of giving it a negative size.
    /// </summary>
    public static Box Drag(Box box, Handle handle, double dx, double dy, double maxW, double maxH)
    {
        if (handle == Handle.Move)
        {
            var x = Math.Clamp(box.X + dx, 0, Math.Max(0, maxW - box.Width));
            var y = Math.Clamp(box.Y + dy, 0, Math.Max(0, maxH - box.Height));
            return box with { X = x, Y = y };
        }
        double l = box.X, t = box.Y, r = box.Right, b = box.Bottom;
        if (handle is Handle.Left or Handle.TopLeft or Handle.BottomLeft) l = Math.Clamp(l + dx, 0, maxW);
        if (handle is Handle.Right or Handle.TopRight or Handle.BottomRight) r = Math.Clamp(r + dx, 0, maxW);
        if (handle is Handle.Top or Handle.TopLeft or Handle.TopRight) t = Math.Clamp(t + dy, 0, maxH);
        if (handle is Handle.Bottom or Handle.BottomLeft or Handle.BottomRight) b = Math.Clamp(b + dy, 0, maxH);
        return new Box(Math.Min(l, r), Math.Min(t, b), Math.Abs(r - l), Math.Abs(b - t));
    }

    /// <summary>
    /// The two back corners of an arrow head at (x2, y2) pointing away from (x1, y1):
    /// <paramref name="length"/> long, each side <paramref name="angleDeg"/> off the shaft.
    /// </summary>
    public static (Point Left, Point Right) ArrowHead(double x1, double y1, double x2, double y2, double length, double angleDeg)
    {
        var back = Math.Atan2(y1 - y2, x1 - x2);
        var spread = angleDeg * Math.PI / 180;
        return (new Point(x2 + length * Math.Cos(back + spread), y2 + length * Math.Sin(back + spread)),
                new Point(x2 + length * Math.Cos(back - spread), y2 + length * Math.Sin(back - spread)));
    }
}

/// <summary>Size rules for a captured region.</summary>
public static class ImageSizing
{
    /// <summary>A region under 8 physical pixels on either side is a click, not a selection.</summary>
    public static bool IsTooSmall(int width, int height) => width < 8 || height < 8;
}
