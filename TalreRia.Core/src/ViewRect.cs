namespace TalreRia.Core;

/// <summary>
/// A rectangle on the page as it is shown: points, origin top-left, y growing downward.
/// </summary>
public readonly record struct ViewRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;
    public double Area => Width * Height;

    public static ViewRect FromEdges(double left, double top, double right, double bottom) =>
        new(left, top, right - left, bottom - top);

    /// <summary>The smallest rectangle holding both.</summary>
    public ViewRect Union(ViewRect o) =>
        FromEdges(Math.Min(X, o.X), Math.Min(Y, o.Y), Math.Max(Right, o.Right), Math.Max(Bottom, o.Bottom));

    /// <summary>The area both share; 0 when they are apart.</summary>
    public double IntersectionArea(ViewRect o) =>
        HorizontalOverlap(o) * Math.Max(0, Math.Min(Bottom, o.Bottom) - Math.Max(Y, o.Y));

    /// <summary>How far the two overlap on x; 0 when they do not.</summary>
    public double HorizontalOverlap(ViewRect o) => Math.Max(0, Math.Min(Right, o.Right) - Math.Max(X, o.X));

    /// <summary>Grown by <paramref name="dx"/> on the left and right and <paramref name="dy"/> on the top and bottom.</summary>
    public ViewRect Inflate(double dx, double dy) => new(X - dx, Y - dy, Width + 2 * dx, Height + 2 * dy);

    public ViewRect Offset(double dx, double dy) => new(X + dx, Y + dy, Width, Height);
}
