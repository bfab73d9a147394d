namespace TalreRia.Core;

/// <summary>
/// One page's geometry: its boxes and rotation, and the mapping between PDF user space and
/// the page as shown (the crop box turned by /Rotate; origin top-left, y down).
/// </summary>
public sealed class PageInfo
{
    public PageInfo(int number, PdfRect mediaBox, PdfRect cropBox, int rotation)
    {
        // The media box only bounds the crop box, which PdfFile has already clipped to it.
        Number = number;
        CropBox = cropBox;
        Rotation = rotation;
    }

    /// <summary>1-based page number.</summary>
    public int Number { get; }
    private PdfRect CropBox { get; }
    /// <summary>Clockwise turn when shown: 0, 90, 180 or 270.</summary>
    private int Rotation { get; }

    private bool Turned => Rotation is 90 or 270;
    public double ViewWidth => Turned ? CropBox.Height : CropBox.Width;
    public double ViewHeight => Turned ? CropBox.Width : CropBox.Height;

    public (double X, double Y) ToView(double x, double y)
    {
        var c = CropBox;
        return Rotation switch
        {
            90 => (y - c.Bottom, x - c.Left),
            180 => (c.Right - x, y - c.Bottom),
            270 => (c.Top - y, c.Right - x),
            _ => (x - c.Left, c.Top - y),
        };
    }

    public (double X, double Y) FromView(double x, double y)
    {
        var c = CropBox;
        return Rotation switch
        {
            90 => (c.Left + y, c.Bottom + x),
            180 => (c.Right - x, c.Bottom + y),
            270 => (c.Right - y, c.Top - x),
            _ => (c.Left + x, c.Top - y),
        };
    }

    public ViewRect ToView(PdfRect r)
    {
        var (x1, y1) = ToView(r.Left, r.Bottom);
        var (x2, y2) = ToView(r.Right, r.Top);
        return ViewRect.FromEdges(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
    }

    public PdfRect FromView(ViewRect v)
    {
        var (x1, y1) = FromView(v.X, v.Y);
        var (x2, y2) = FromView(v.Right, v.Bottom);
        return PdfRect.FromEdges(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
    }
}
