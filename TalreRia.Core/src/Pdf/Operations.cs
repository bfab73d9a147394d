namespace TalreRia.Core.Pdf;

/// <summary>
/// 3x2 PDF transformation matrix. The six components are <c>a b c d e f</c>.
/// </summary>
internal readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
{
    public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>Concatenation as PDF defines it: the result applies <paramref name="m"/> first.</summary>
    public static Matrix operator *(Matrix m, Matrix n) => new(
        m.A * n.A + m.B * n.C,
        m.A * n.B + m.B * n.D,
        m.C * n.A + m.D * n.C,
        m.C * n.B + m.D * n.D,
        m.E * n.A + m.F * n.C + n.E,
        m.E * n.B + m.F * n.D + n.F);

    /// <summary>Apply to a point.</summary>
    public (double X, double Y) Apply(double x, double y) => (x * A + y * C + E, x * B + y * D + F);

    public static Matrix Translate(double tx, double ty) => new(1, 0, 0, 1, tx, ty);
}

/// <summary>A glyph as actually painted, already mapped into <see cref="PageModel"/> space.</summary>
internal sealed class TextGlyph
{
    public required string Value { get; init; }

    /// <summary>Glyph origin in PageModel space.</summary>
    public required double StartX { get; init; }

    public required double StartY { get; init; }

    /// <summary>Pen position after this glyph, in PageModel space (so changes of line are visible).</summary>
    public required double EndX { get; init; }

    public required double EndY { get; init; }

    /// <summary>Rough ink box. Width is by advance so invisible text still has an <see cref="ViewRect"/>.</summary>
    public required ViewRect Box { get; init; }

    /// <summary>Point size of the text, for spotting tiny text.</summary>
    public required double Size { get; init; }

    public required string FontName { get; init; }

    /// <summary>Non-stroking colour mapped to sRGB 0-1; <c>null</c> if the colour was unknown.</summary>
    public (double R, double G, double B)? Color { get; init; }

    /// <summary>
    /// The raw Tr value; mode 3 paints nothing, which is how invisible text is written.
    /// </summary>
    public int RenderMode { get; init; }
}

/// <summary>One path-painting operation, used to spot white boxes drawn over content.</summary>
internal sealed class PathShape
{
    /// <summary><c>true</c> for clipping paths (<c>W</c> / <c>W*</c>).</summary>
    public bool Clipping { get; init; }

    public bool Filled { get; init; }

    /// <summary>Effective non-stroking colour mapped to sRGB 0-1; <c>null</c> if unknown.</summary>
    public (double R, double G, double B)? FillColor { get; init; }

    /// <summary>
    /// Each subpath's bounds with the number of curve segments drawn in it.
    /// </summary>
    public required List<(ViewRect Bounds, int Curves)> Subpaths { get; init; }

    /// <summary>
    /// Null when there are no subpaths; otherwise the union of all subpath bounds.
    /// </summary>
    public ViewRect? Bounds => Subpaths.Count == 0
        ? null
        : Subpaths.Skip(1).Aggregate(Subpaths[0].Bounds, (a, s) => a.Union(s.Bounds));
}

/// <summary>
/// Display list of one page content stream: every painted glyph (in document order,
/// which for text is logical order), every path operation and the bounds of every
/// image paint operator.
/// </summary>
internal sealed class PageContent
{
    public List<TextGlyph> Glyphs { get; } = [];
    public List<PathShape> Paths { get; } = [];

    /// <summary>Device-space bounds of <c>Do</c> operators that painted an image or form.</summary>
    public List<ViewRect> Images { get; } = [];
}
