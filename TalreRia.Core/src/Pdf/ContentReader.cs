/*
 * Interprets a PDF page's content operators to record where text glyphs, painted paths and images
 * fall in view coordinates, without rendering anything. Read joins and decodes the page's content
 * streams, then Run walks the operators with a graphics state, collecting operands until each
 * operator arrives and clearing them after it. Run calls itself for form XObjects and passes along
 * the same PageContent, so nested content lands in the same lists. FontFor and the ExtGState
 * branch share one font cache that lasts as long as the reader. Decode failures and bad operators
 * are swallowed, so a partial result comes back instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalreRia.Core.Pdf;

internal sealed class ContentReader
{
    private readonly PdfFile _file;
    /// <summary>
    /// Keys compare by reference, so a cache hit needs the very same PdfDict instance; two
    /// equal-looking dictionaries are loaded separately.
    /// </summary>
    private readonly Dictionary<PdfDict, PdfFont> _fonts = new(ReferenceEqualityComparer.Instance);

    public ContentReader(PdfFile file) { this._file = file; }

    /// <summary>
    /// A fresh GState per call means no state from an earlier Read carries over; depth 0 starts the
    /// form nesting count.
    /// </summary>
    public PageContent Read(PdfPage page)
    {
        var result = new PageContent();
        byte[] data;
        // If the contents cannot be resolved, an empty PageContent is returned; failures on
        // individual streams are handled inside PageContentBytes.
        try { data = this.PageContentBytes(page.Dict); }
        catch { return result; }
        var gs = new GState();
        this.Run(data, page.Resources, gs, page.Info, result, 0);
        return result;
    }

    private byte[] PageContentBytes(PdfDict pageDict)
    {
        // Contents may be one stream or an array of them; array items that do not resolve to
        // streams are dropped, and any other value yields no bytes at all.
        var contents = this._file.Resolve(pageDict["Contents"]);
        var streams = contents switch
        {
            PdfStream s => [s],
            PdfArray arr => arr.Items.Select(x => this._file.Resolve(x)).OfType<PdfStream>().ToList(),
            _ => new List<PdfStream>(),
        };
        using var ms = new MemoryStream();
        foreach (var s in streams)
        {
            try
            {
                ms.Write(this._file.DecodeStream(s));
                // The newline keeps the last token of one stream from fusing with the first token
                // of the next, as "Q" and "q" would become "Qq".
                ms.WriteByte(10);
            }
            catch { /* a stream that fails to decode is skipped */ }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Returns null when there is no Font resource, no entry of that name, or loading throws;
    /// failed loads are not cached, so each Tf naming a broken font retries the load.
    /// </summary>
    private PdfFont? FontFor(PdfDict? resources, string name)
    {
        var fonts = this._file.Get<PdfDict>(resources, "Font");
        var entry = this._file.Get<PdfDict>(fonts, name);
        if (entry is null) return null;
        if (this._fonts.TryGetValue(entry, out var f)) return f;
        try { f = PdfFont.Load(this._file, entry); } catch { f = null; }
        if (f is not null) this._fonts[entry] = f;
        return f;
    }

    // ----- Interpreter -----

    private void Run(byte[] data, PdfDict? resources, GState gs, PageInfo info, PageContent result, int depth)
    {
        // Forms that invoke themselves would otherwise recurse without end; a nesting deeper than
        // 12 contributes nothing.
        if (depth > 12) return; // recursion guard for nested form XObjects
        var parser = new PdfParser(data);
        var operands = new List<PdfObject>();
        // The stack is local to this Run call, so a Q inside a form cannot pop a state pushed by
        // the caller.
        var gsStack = new Stack<GState>();
        var tm = Matrix.Identity;
        var tlm = Matrix.Identity;

        // Current path under construction, in view coordinates.
        var subpaths = new List<(List<(double X, double Y)> Points, int Curves)>();
        List<(double X, double Y)>? current = null;
        var curves = 0;
        // cur and start stay in user space, before the CTM, because Line and h map them again when
        // they are used.
        var cur = (0.0, 0.0);
        var start = (0.0, 0.0);
        // Set by W or W*, consumed only by n to emit a clipping shape; any paint operator also
        // clears it.
        var clipPending = false;

        // Flushing first makes consecutive m operators yield separate subpaths.
        void Move(double x, double y)
        {
            EndSubpath();
            current = [gs.Ctm.Apply(x, y)];
            curves = 0;
            cur = (x, y);
            start = (x, y);
        }

        void EndSubpath() { if (current is { Count: > 0 }) subpaths.Add((current, curves)); current = null; curves = 0; }

        void Line(double x, double y)
        {
            // A Line with no open subpath, such as after re, starts a new subpath at the last
            // user-space point.
            current ??= [gs.Ctm.Apply(cur.Item1, cur.Item2)];
            // The counter resets only when this Line opened the subpath, since Move already resets
            // it for subpaths it starts.
            curves = current.Count == 1 ? 0 : curves;
            current.Add(gs.Ctm.Apply(x, y));
            cur = (x, y);
        }

        // Each subpath becomes one bounding rectangle; points are already in device space, so only
        // info.ToView is applied. With no subpaths nothing is emitted, but the path and clip flag
        // are still cleared.
        void Paint(bool fill, bool clipOnly)
        {
            EndSubpath();
            if (subpaths.Count > 0)
            {
                var shapes = new List<(ViewRect Bounds, int Curves)>(subpaths.Count);
                foreach (var (points, curveCount) in subpaths)
                {
                    // Extreme seeds let the first point set all four edges; EndSubpath never
                    // stores an empty subpath, so each rectangle has real bounds.
                    var l = double.MaxValue;
                    var t = double.MaxValue;
                    var r = double.MinValue;
                    var b = double.MinValue;
                    foreach (var (vx, vy) in points)
                    {
                        var (x, y) = info.ToView(vx, vy);
                        l = Math.Min(l, x);
                        t = Math.Min(t, y);
                        r = Math.Max(r, x);
                        b = Math.Max(b, y);
                    }
                    shapes.Add((ViewRect.FromEdges(l, t, r, b), curveCount));
                }
                result.Paths.Add(new PathShape { Subpaths = shapes, Filled = fill, FillColor = gs.Fill, Clipping = clipOnly });
            }
            subpaths.Clear();
            clipPending = false;
        }

        // An image fills the unit square mapped by the CTM; with a CTM scaling 200 by 100 and
        // translating to (50,600), the corners span x 50 to 250 and y 600 to 700 before ToView.
        void PaintImage()
        {
            // Unit square through CTM, then flip onto view space.
            var l = double.MaxValue;
            var t = double.MaxValue;
            var r = double.MinValue;
            var b = double.MinValue;
            foreach (var (ux, uy) in new[] { (0.0, 0.0), (1.0, 0.0), (0.0, 1.0), (1.0, 1.0) })
            {
                var (px, py) = gs.Ctm.Apply(ux, uy);
                var (vx, vy) = info.ToView(px, py);
                l = Math.Min(l, vx);
                t = Math.Min(t, vy);
                r = Math.Max(r, vx);
                b = Math.Max(b, vy);
            }
            result.Images.Add(ViewRect.FromEdges(l, t, r, b));
        }

        // Missing or non-numeric operands read as 0, so an operator with too few operands works
        // with zeros instead of throwing.
        double Num(int i) => i < operands.Count && operands[i] is PdfNumber n ? n.Value : 0;

        // With no font set nothing is recorded and the text matrix is not advanced either.
        void ShowText(byte[] bytes)
        {
            var font = gs.Font;
            if (font is null) return;
            foreach (var (code, byteCount) in font.Codes(bytes))
            {
                var w = font.Width(code);
                // Font size, horizontal scale and rise map text space into the text matrix, then
                // the CTM; it is rebuilt per code because tm moves after each one.
                var textToDevice = new Matrix(gs.FontSize * gs.HScale, 0, 0, gs.FontSize, 0, gs.Rise) * tm * gs.Ctm;
                var text = font.Text(code);
                // Codes with no text, and every code of a vertical font, are not recorded but
                // still advance the text matrix.
                if (text is not null && !font.Vertical)
                {
                    var (sx, sy) = textToDevice.Apply(0, 0);
                    var (ex, ey) = textToDevice.Apply(w, 0);
                    var l = double.MaxValue;
                    var t = double.MaxValue;
                    var r = double.MinValue;
                    var b = double.MinValue;
                    // The box spans the advance width horizontally and the font's descent to
                    // ascent vertically, with all four corners mapped through textToDevice.
                    foreach (var (ux, uy) in new[] { (0.0, font.Descent), (w, font.Descent), (0.0, font.Ascent), (w, font.Ascent) })
                    {
                        var (px, py) = textToDevice.Apply(ux, uy);
                        var (vx, vy) = info.ToView(px, py);
                        l = Math.Min(l, vx);
                        t = Math.Min(t, vy);
                        r = Math.Max(r, vx);
                        b = Math.Max(b, vy);
                    }
                    // Size is the font size times the length of the C,D column of tm times the
                    // CTM, the vertical scale of text space; FontSize 10 with tm scaled 2
                    // vertically and an identity CTM gives 20.
                    var textToView = tm * gs.Ctm;
                    var (startX, startY) = info.ToView(sx, sy);
                    var (endX, endY) = info.ToView(ex, ey);
                    result.Glyphs.Add(new TextGlyph
                    {
                        Value = text,
                        StartX = startX,
                        StartY = startY,
                        EndX = endX,
                        EndY = endY,
                        Box = ViewRect.FromEdges(l, t, r, b),
                        Size = Math.Abs(gs.FontSize) * Math.Sqrt(textToView.C * textToView.C + textToView.D * textToView.D),
                        FontName = font.BaseFont,
                        Color = gs.Fill,
                        RenderMode = gs.RenderMode,
                    });
                }
                // Word spacing applies only to a single-byte code 32; with w 0.5, size 10, Tc 1,
                // Tw 2 and HScale 1 a space advances (5 + 1 + 2) * 1 = 8.
                var adv = (w * gs.FontSize + gs.CharSpacing + (byteCount == 1 && code == 32 ? gs.WordSpacing : 0)) * gs.HScale;
                if (font.Vertical)
                {
                    var ty = -(w * gs.FontSize) + gs.CharSpacing;
                    // Vertical fonts move down by the scaled width plus character spacing;
                    // premultiplying makes the shift in text space.
                    tm = Matrix.Translate(0, ty) * tm;
                }
                else
                {
                    tm = Matrix.Translate(adv, 0) * tm;
                }
            }
        }

        // Components map to an RGB tuple in 0 to 1. CMYK (1,0,0,0) gives (0,1,1) and (0,0,0,1)
        // gives black; a Separation tint at most 0.001 is white, any larger tint black. An unknown
        // space or too few components leaves Fill null.
        void SetFill(string space, IReadOnlyList<double> c)
        {
            gs.Fill = space switch
            {
                "DeviceGray" or "CalGray" or "G" when c.Count >= 1 => (c[0], c[0], c[0]),
                "DeviceRGB" or "CalRGB" or "RGB" when c.Count >= 3 => (c[0], c[1], c[2]),
                "DeviceCMYK" or "CMYK" when c.Count >= 4 => ((1 - c[0]) * (1 - c[3]), (1 - c[1]) * (1 - c[3]), (1 - c[2]) * (1 - c[3])),
                "Separation" when c.Count >= 1 => c[0] <= 0.001 ? ((double, double, double)?)(1, 1, 1) : (0, 0, 0),
                _ => null,
            };
        }

        // A null operand counts as DeviceGray; device names and Pattern pass through, other names
        // are looked up in the ColorSpace resources, and a missing entry ends as "Unknown".
        string ResolveColorSpaceName(PdfObject? csName)
        {
            var raw = csName.NameValue() ?? "DeviceGray";
            return raw is "DeviceGray" or "DeviceCMYK" or "DeviceRGB" or "Pattern" or "G" or "RGB" or "CMYK"
                ? raw
                : ColorSpaceName(this._file.Resolve(this._file.Get<PdfDict>(resources, "ColorSpace")?[raw]));
        }

        // ICCBased maps by its component count N, default 3: 1 gives DeviceGray, 4 DeviceCMYK,
        // anything else DeviceRGB. DeviceN folds into Separation, so its first tint alone decides
        // white or black.
        string ColorSpaceName(PdfObject? cs)
        {
            switch (cs)
            {
                case PdfName n:
                    return n.Value;
                case PdfArray arr:
                    if (arr.Count == 0) return "Unknown";
                    var family = this._file.Resolve(arr[0]).NameValue() ?? "Unknown";
                    if (family == "ICCBased" && arr.Count > 1 && this._file.Resolve(arr[1]) is PdfStream prof)
                    {
                        var components = (int)(this._file.Get<PdfNumber>(prof.Dict, "N")?.Value ?? 3);
                        return components == 1 ? "DeviceGray" : components == 4 ? "DeviceCMYK" : "DeviceRGB";
                    }
                    return family is "Separation" or "DeviceN" ? "Separation" : family;
                default:
                    return "Unknown";
            }
        }

        while (true)
        {
            PdfObject? obj;
            // A parse error ends this stream; everything recorded so far stays in the result.
            try { obj = parser.ReadObject(0); } catch { break; }
            if (obj is null) break;
            if (obj is not PdfOperator op) { operands.Add(obj); continue; }

            try
            {
                switch (op.Name)
                {
                    case "q":
                        // gs itself keeps being mutated after q, while the stack holds the copy
                        // that Q swaps back in.
                        gsStack.Push(gs.Clone());
                        break;
                    case "Q":
                        // An unbalanced Q is ignored.
                        if (gsStack.Count > 0) gs = gsStack.Pop();
                        break;
                    case "cm":
                        // Premultiplying applies the new matrix in the current user space, ahead
                        // of the existing transform.
                        gs.Ctm = new Matrix(Num(0), Num(1), Num(2), Num(3), Num(4), Num(5)) * gs.Ctm;
                        break;
                    case "gs":
                    {
                        if (operands.LastOrDefault() is not PdfName name) break;
                        var extGState = this._file.Get<PdfDict>(this._file.Get<PdfDict>(resources, "ExtGState"), name.Value);
                        if (extGState is null) break;
                        // Only the Font [ref, size] entry is applied.
                        if (this._file.Get<PdfArray>(extGState, "Font") is { Count: 2 } font
                            && this._file.Resolve(font[0]) is PdfDict fontDict)
                        {
                            // Unlike FontFor, a load failure here throws to the outer catch and
                            // drops the whole gs operator; a successful load joins the shared
                            // cache.
                            gs.Font = this._fonts.TryGetValue(fontDict, out var f) ? f : (_fonts[fontDict] = PdfFont.Load(this._file, fontDict));
                            gs.FontSize = this._file.Resolve(font[1]).Num() ?? gs.FontSize;
                        }
                        break;
                    }

                    case "g": gs.FillSpace = "DeviceGray"; SetFill("DeviceGray", [Num(0)]); break;
                    case "rg": gs.FillSpace = "DeviceRGB"; SetFill("DeviceRGB", [Num(0), Num(1), Num(2)]); break;
                    case "k": gs.FillSpace = "DeviceCMYK"; SetFill("DeviceCMYK", [Num(0), Num(1), Num(2), Num(3)]); break;
                    case "cs":
                        gs.FillSpace = ResolveColorSpaceName(operands.LastOrDefault());
                        // cs resets the color to black for device and separation spaces; any other
                        // space, such as Pattern, gets [0.0], which SetFill turns into a null
                        // fill.
                        SetFill(gs.FillSpace, gs.FillSpace switch { "DeviceCMYK" => [0, 0, 0, 1], "DeviceRGB" or "CalRGB" => [0, 0, 0], "Separation" => [1.0], _ => [0.0] });
                        break;
                    case "sc":
                    case "scn":
                        // Only numeric operands are passed, so a trailing pattern name after scn
                        // is ignored.
                        SetFill(gs.FillSpace, operands.OfType<PdfNumber>().Select(x => x.Value).ToList());
                        break;

                    case "m": Move(Num(0), Num(1)); break;
                    case "l": Line(Num(0), Num(1)); break;
                    // The two control points and the end point are added as line points, and the
                    // counter counts curve operators, not points.
                    case "c":
                        Line(Num(0), Num(1));
                        Line(Num(2), Num(3));
                        Line(Num(4), Num(5));
                        curves++;
                        break;
                    case "v":
                        Line(Num(0), Num(1));
                        Line(Num(2), Num(3));
                        curves++;
                        break;
                    case "y":
                        Line(Num(0), Num(1));
                        Line(Num(2), Num(3));
                        curves++;
                        break;
                    case "h":
                        // h closes by adding a segment back to the subpath's start; with no open
                        // subpath it does nothing.
                        if (current is not null) Line(start.Item1, start.Item2);
                        break;
                    // The rectangle becomes its own closed subpath of five points, ended at once
                    // so a following l starts afresh from (x, y).
                    case "re":
                    {
                        var x = Num(0);
                        var y = Num(1);
                        var w = Num(2);
                        var h = Num(3);
                        Move(x, y);
                        Line(x + w, y);
                        Line(x + w, y + h);
                        Line(x, y + h);
                        Line(x, y);
                        EndSubpath();
                        break;
                    }

                    // Only fill versus stroke is kept; B and b fill and stroke, and are recorded
                    // as filled.
                    case "S":
                    case "s":
                        Paint(false, false);
                        break;
                    case "f":
                    case "F":
                    case "f*":
                    case "B":
                    case "B*":
                    case "b":
                    case "b*":
                        Paint(true, false);
                        break;
                    case "n":
                        // Without a pending clip, n simply discards the path.
                        if (clipPending) Paint(false, true);
                        else
                        {
                            EndSubpath();
                            subpaths.Clear();
                        }
                        break;
                    case "W":
                    case "W*":
                        clipPending = true;
                        break;

                    // Text state
                    case "BT":
                        // BT resets both matrices; ET leaves them as they are.
                        tm = tlm = Matrix.Identity;
                        break;
                    case "ET": break;
                    case "Tc": gs.CharSpacing = Num(0); break;
                    case "Tw": gs.WordSpacing = Num(0); break;
                    // Tz is a percentage, so 100 becomes a factor of 1.
                    case "Tz": gs.HScale = Num(0) / 100; break;
                    case "TL": gs.Leading = Num(0); break;
                    case "Ts": gs.Rise = Num(0); break;
                    case "Tr": gs.RenderMode = (int)Num(0); break;
                    // The font name comes second to last and the size last; a non-numeric size
                    // falls back to 12, and an unknown font sets Font to null, so text is skipped
                    // until the next Tf.
                    case "Tf":
                        if (operands.Count >= 2 && operands[^2] is PdfName fname)
                        {
                            gs.Font = this.FontFor(resources, fname.Value);
                            gs.FontSize = operands[^1].Num() ?? 12;
                        }
                        break;
                    case "Td":
                        // Td moves from the start of the current line, held in tlm, and tm follows
                        // it.
                        tlm = Matrix.Translate(Num(0), Num(1)) * tlm;
                        tm = tlm;
                        break;
                    case "TD":
                        // TD also sets leading to the negated y offset: TD 0 -14 sets leading 14,
                        // so a later T* moves down by 14 again.
                        gs.Leading = -Num(1);
                        tlm = Matrix.Translate(Num(0), Num(1)) * tlm;
                        tm = tlm;
                        break;
                    case "Tm":
                        tm = tlm = new Matrix(Num(0), Num(1), Num(2), Num(3), Num(4), Num(5));
                        break;
                    case "T*":
                        tlm = Matrix.Translate(0, -gs.Leading) * tlm;
                        tm = tlm;
                        break;

                    case "Tj":
                        if (operands.LastOrDefault() is PdfString s) ShowText(s.Bytes);
                        break;
                    case "'":
                        tlm = Matrix.Translate(0, -gs.Leading) * tlm;
                        tm = tlm;
                        if (operands.LastOrDefault() is PdfString s2) ShowText(s2.Bytes);
                        break;
                    case "\"":
                        // The spacing operands are applied only when all three operands are
                        // present.
                        if (operands.Count >= 3)
                        {
                            gs.WordSpacing = Num(0);
                            gs.CharSpacing = Num(1);
                        }
                        tlm = Matrix.Translate(0, -gs.Leading) * tlm;
                        tm = tlm;
                        if (operands.LastOrDefault() is PdfString s3) ShowText(s3.Bytes);
                        break;
                    // Numbers shift the text matrix between strings: -250 with size 12 and HScale
                    // 1 gives dx 3, moving right.
                    case "TJ":
                        if (operands.LastOrDefault() is PdfArray arr)
                            foreach (var el in arr.Items)
                            {
                                if (el is PdfString t) ShowText(t.Bytes);
                                else if (el is PdfNumber adj)
                                {
                                    // Kerning adjustments are in thousandths of text space.
                                    var dx = -adj.Value / 1000.0 * gs.FontSize * gs.HScale;
                                    tm = (gs.Font?.Vertical == true ? Matrix.Translate(0, -adj.Value / 1000.0 * gs.FontSize) : Matrix.Translate(dx, 0)) * tm;
                                }
                            }
                        break;

                    // Images mark their unit square; forms are interpreted recursively with their
                    // own resources.
                    case "Do":
                        if (operands.LastOrDefault() is not PdfName xobjName) break;
                        var xobjects = this._file.Get<PdfDict>(resources, "XObject");
                        if (xobjects is null) break;
                        if (this._file.Resolve(xobjects[xobjName.Value]) is not PdfStream xobj) break;
                        switch (this._file.Get<PdfName>(xobj.Dict, "Subtype")?.Value)
                        {
                            case "Image":
                                PaintImage();
                                break;
                            case "Form":
                            {
                                // The inner Run mutates the same gs object, so restoring the clone
                                // afterward keeps a form's state changes from leaking out.
                                var saved = gs.Clone();
                                if (this._file.Get<PdfArray>(xobj.Dict, "Matrix") is { Count: 6 } mat)
                                {
                                    var m = mat.Items.Select(x => this._file.Resolve(x).Num() ?? 0.0).ToArray();
                                    gs.Ctm = new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]) * gs.Ctm;
                                }
                                // A form without its own Resources inherits the caller's.
                                var formResources = this._file.Get<PdfDict>(xobj.Dict, "Resources") ?? resources;
                                byte[] inner;
                                // An undecodable form runs with empty data and contributes
                                // nothing.
                                try { inner = this._file.DecodeStream(xobj); } catch { inner = []; }
                                this.Run(inner, formResources, gs, info, result, depth + 1);
                                gs = saved;
                                break;
                            }
                        }
                        break;

                    // The inline image bytes must be skipped so they are not parsed as operators;
                    // the image is then marked like an XObject image.
                    case "BI":
                        // Skip to the EI that terminates an inline image.
                        this.SkipInlineImage(parser);
                        PaintImage();
                        break;
                }
            }
            catch { /* malformed operator operands: drop the operator, keep going */ }
            operands.Clear();
        }
    }

    /// <summary>
    /// Reads key-value pairs until ID, then moves the parser past the matching EI; if ReadObject
    /// returns null first, the position is left where reading stopped.
    /// </summary>
    private void SkipInlineImage(PdfParser p)
    {
        // For unfiltered data the length computed from the image geometry is tried first...
        var dict = new Dictionary<string, PdfObject>();
        while (true)
        {
            var o = p.ReadObject(0);
            if (o is null) return;
            if (o is PdfOperator { Name: "ID" }) break;
            if (o is PdfName key)
            {
                var v = p.ReadObject(0);
                if (v is PdfOperator { Name: "ID" }) break;
                if (v is not null) dict[key.Value] = v;
            }
        }
        var data = p.Data;
        var dataStart = p.Position;
        // A single whitespace byte after ID belongs to the operator, not the image data.
        if (dataStart < p.End && PdfParser.IsWhite(data[dataStart])) dataStart++;

        if ((dict.GetValueOrDefault("F") ?? dict.GetValueOrDefault("Filter")) is null)
        {
            // Raw (unfiltered) samples: length is computable from BPC, components and geometry.
            var w = (int)(dict.GetValueOrDefault("W") ?? dict.GetValueOrDefault("Width")).Num().GetValueOrDefault();
            var h = (int)(dict.GetValueOrDefault("H") ?? dict.GetValueOrDefault("Height")).Num().GetValueOrDefault();
            var mask = (dict.GetValueOrDefault("IM") ?? dict.GetValueOrDefault("ImageMask")) is PdfBool b && b.Value;
            var bpc = mask ? 1 : (int)(dict.GetValueOrDefault("BPC") ?? dict.GetValueOrDefault("BitsPerComponent")).Num().GetValueOrDefault(8);
            var cs = (dict.GetValueOrDefault("CS") ?? dict.GetValueOrDefault("ColorSpace")).NameValue();
            var comps = mask ? 1 : cs is "RGB" or "DeviceRGB" ? 3 : cs is "CMYK" or "DeviceCMYK" ? 4 : 1;
            // Rows round up to whole bytes: W 10, BPC 1 and one component give (10 + 7) / 8 = 2
            // bytes per row, so H 5 gives 10 bytes.
            var len = ((long)w * bpc * comps + 7) / 8 * h;
            // The computed length is accepted only when EI follows exactly at its end; otherwise
            // the scan below is used.
            if (w > 0 && h > 0 && dataStart + len <= p.End)
            {
                var t = new PdfParser(data, (int)(dataStart + len), p.End);
                if (t.PeekKeyword() == "EI")
                {
                    t.ReadKeyword();
                    p.Position = t.Position;
                    return;
                }
            }
        }

        // ...otherwise find the first " EI " the bytes allow (binary payloads can mislead this).
        for (var s = dataStart; s + 2 <= p.End; s++)
        {
            // EI counts only with whitespace before it, or at the buffer start, and whitespace, a
            // delimiter or the end after it.
            if (data[s] == 0x45 && data[s + 1] == 0x49 && (s == 0 || PdfParser.IsWhite(data[s - 1])) &&
                (s + 2 == p.End || PdfParser.IsWhite(data[s + 2]) || PdfParser.IsDelimiter(data[s + 2])))
            {
                p.Position = s + 2;
                return;
            }
        }
        // With no EI found, the rest of the stream is consumed.
        p.Position = p.End;
    }

    /// <summary>
    /// One level of graphics state, copied by q and around form XObjects; a null Fill means the
    /// color could not be determined.
    /// </summary>
    private sealed class GState
    {
        public Matrix Ctm = Matrix.Identity;
        public string FillSpace = "DeviceGray";
        public (double R, double G, double B)? Fill = (0, 0, 0);
        public int FillComponents = 1;
        public PdfFont? Font;
        public double FontSize = 12;
        public double CharSpacing, WordSpacing, HScale = 1, Leading, Rise;
        public int RenderMode;
        public GState Clone() => (GState)this.MemberwiseClone();
    }
}
