/*
 * Builds PDF content-stream fragments that draw an image or one line of text inside a page
 * rectangle, plus helpers that prepare image bytes for embedding. Fit picks the centred rectangle
 * in PageInfo's view space, Matrix turns it into the six operands of a cm operator, and Image and
 * Text wrap their operators in q/Q so the graphics state is restored afterwards.
 */
using System.IO.Compression;
using System.Text;

namespace TalreRia.Core.Writing;

internal static class ContentOps
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot; 1.23456 becomes "1.2346" and 2.0 becomes
    /// "2".
    /// </summary>
    public static string FormatNumber(double v) => Math.Round(v, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    private static (double a, double b, double c, double d, double e, double f) Matrix(PageInfo info, ViewRect v)
    {
        // The view rectangle's bottom-left, bottom-right and top-left corners are mapped to PDF
        // space, and their differences become the axes of the unit square, so an image drawn in
        // that square fills the rectangle whatever the mapping.
        var o = info.FromView(v.X, v.Bottom);
        var right = info.FromView(v.Right, v.Bottom);
        var up = info.FromView(v.X, v.Y);
        return (right.X - o.X, right.Y - o.Y, up.X - o.X, up.Y - o.Y, o.X, o.Y);
    }

    /// <summary>The largest rectangle of the given aspect ratio that fits, centred, in target.</summary>
    public static ViewRect Fit(PageInfo info, PdfRect target, double aspect)
    {
        var view = info.ToView(target);
        var width = view.Width;
        // In a 100×40 box, aspect 3 gives height 33.3, which fits; aspect 2 gives 50, so height
        // drops to 40 and width to 80.
        var height = width / aspect;
        if (height > view.Height)
        {
            height = view.Height;
            width = height * aspect;
        }
        return new ViewRect(view.CenterX - width / 2, view.CenterY - height / 2, width, height);
    }

    public static string Image(PageInfo info, PdfRect target, double aspect, string resourceName)
    {
        var (a, b, c, d, e, f) = Matrix(info, Fit(info, target, aspect));
        return $"q {FormatNumber(a)} {FormatNumber(b)} {FormatNumber(c)} {FormatNumber(d)} {FormatNumber(e)} {FormatNumber(f)} cm /{resourceName} Do Q\n";
    }

    public static string Text(PageInfo info, PdfRect target, string text, double size, string fontName)
    {
        var v = info.ToView(target);
        var o = info.FromView(v.X, v.Bottom);
        // One view unit right and one up (Bottom - 1, as view Y grows downward) give the text
        // matrix axes.
        var right = info.FromView(v.X + 1, v.Bottom);
        var up = info.FromView(v.X, v.Bottom - 1);
        return $"q BT /{fontName} {FormatNumber(size)} Tf {FormatNumber(right.X - o.X)} {FormatNumber(right.Y - o.Y)} {FormatNumber(up.X - o.X)} {FormatNumber(up.Y - o.Y)} {FormatNumber(o.X)} {FormatNumber(o.Y)} Tm 0 g ({Escape(text)}) Tj ET Q\n";
    }

    private static string Escape(string text)
    {
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            // Parentheses and backslashes need escaping inside a PDF literal string; other
            // characters outside printable ASCII become three-digit octal escapes, and those above
            // 255 become '?'.
            if (ch is '(' or ')' or '\\') sb.Append('\\').Append(ch);
            else if (ch < 32 || ch > 126) sb.Append('\\').Append(Convert.ToString(ch <= 255 ? (byte)ch : (byte)'?', 8).PadLeft(3, '0'));
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>Splits RGBA32 into RGB and an alpha channel (SMask).</summary>
    public static (byte[] rgb, byte[] alpha) SplitRgba(SignatureImage img)
    {
        var count = img.Width * img.Height;
        var rgb = new byte[count * 3];
        var alpha = new byte[count];
        var src = img.Rgba;
        for (var i = 0; i < count; i++)
        {
            // Each source pixel is four bytes in R, G, B, A order.
            rgb[i * 3] = src[i * 4];
            rgb[i * 3 + 1] = src[i * 4 + 1];
            rgb[i * 3 + 2] = src[i * 4 + 2];
            alpha[i] = src[i * 4 + 3];
        }
        return (rgb, alpha);
    }

    public static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        // The zlib stream is disposed before ToArray so its last block is flushed; leaveOpen keeps
        // output usable.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(data);
        return output.ToArray();
    }
}
