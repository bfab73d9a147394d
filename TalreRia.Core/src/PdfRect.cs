namespace TalreRia.Core;

/// <summary>
/// A rectangle in PDF user space: points, origin bottom-left, y growing upward.
/// </summary>
public readonly record struct PdfRect
{
    public PdfRect(double x, double y, double width, double height)
    {
        Left = x;
        Bottom = y;
        Width = width;
        Height = height;
    }

    public double Left { get; }
    public double Bottom { get; }
    public double Width { get; }
    public double Height { get; }
    public double Right => Left + Width;
    public double Top => Bottom + Height;

    /// <summary>From a <c>[llx lly urx ury]</c> array. Edges in the wrong order give a negative width or height.</summary>
    public static PdfRect FromEdges(double left, double bottom, double right, double top) =>
        new(left, bottom, right - left, top - bottom);
}
