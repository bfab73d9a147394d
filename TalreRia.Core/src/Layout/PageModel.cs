using TalreRia.Core.Pdf;

namespace TalreRia.Core.Layout;

/// <summary>
/// The page model built from the raw content: glyphs merged into line segments, underscore rules, images and curve-filled areas recognised.
/// All coordinates are view coordinates. The raw glyphs are kept as well, for the hidden-text review.
/// </summary>
internal sealed class PageModel
{
    public required PageInfo Info { get; init; }
    public required List<Segment> Segments { get; init; }
    public required List<UnderscoreRun> Runs { get; init; }
    /// <summary>Thin horizontal lines with no text (field underlines and the like), in ascending view Y.</summary>
    public required List<HLine> Lines { get; init; }
    public required List<ViewRect> Images { get; init; }
    public required List<ViewRect> CurveBlobs { get; init; }
    public double ContentLeft { get; init; }
    public double ContentRight { get; init; }
    public bool HasText => Segments.Count > 0;
    public int Number => Info.Number;

    public static PageModel Build(PdfPage page, PageContent content)
    {
        var info = page.Info;

        var glyphs = new List<Glyph>();
        foreach (var g in content.Glyphs)
        {
            var t = g.Value;
            // A value that is empty or only whitespace adds nothing to segments and would only
            // widen gaps.
            if (string.IsNullOrEmpty(t) || string.IsNullOrWhiteSpace(t)) continue;
            t = t.Replace("\u200B", "").Replace("\uFEFF", "").Replace("\u00AD", "");
            // A glyph made only of zero-width space, BOM or soft hyphen becomes empty after
            // stripping and is dropped.
            if (t.Length == 0) continue;
            var sx = g.StartX; var sy = g.StartY; var ex = g.EndX; var ey = g.EndY;
            var ddx = ex - sx; var ddy = ey - sy;
            var zeroAdvance = Math.Abs(ddx) < 1e-6 && Math.Abs(ddy) < 1e-6;
            // Only glyphs that advance rightwards, horizontally or nearly so, are kept; glyphs with zero advance are kept as usual.
            if (!zeroAdvance && (ddx <= 0 || Math.Abs(ddy) > 0.3 * Math.Abs(ddx))) continue;
            // Sizes of 0.5 or less fall back to 6; every later tolerance scales with size, so a
            // zero would collapse them.
            var size = g.Size > 0.5 ? g.Size : 6.0;
            // Some PDFs give absurd font sizes: fall back
            if (size > 200) size = 12.0;
            var box = g.Box;
            if (box.Width <= 0.01 || box.Height <= 0.01 || box.Height > size * 3)
                box = ViewRect.FromEdges(sx, sy - size * 0.8, Math.Max(ex, sx + size * 0.5), sy + size * 0.2);
            // X0/X1 take the wider of the advance and the box, so gap checks see the full ink or
            // advance extent.
            var x0 = Math.Min(sx, box.X);
            var x1 = Math.Max(ex, box.Right);
            glyphs.Add(new Glyph
            {
                Value = t,
                Box = box,
                X0 = x0,
                X1 = x1,
                Baseline = sy,
                Size = size,
                FontName = g.FontName,
            });
        }

        var segments = BuildSegments(glyphs);
        var runs = FindRuns(segments);
        var (lines, curveBlobs, darkFills) = ScanPaths(content.Paths, info);
        var images = content.Images.Where(r => r.Width > 2 && r.Height > 2).ToList();

        return new PageModel
        {
            Hidden = FindHidden(content.Glyphs, info, images, darkFills),
            Info = info,
            Segments = segments,
            Runs = runs,
            Lines = lines,
            Images = images,
            CurveBlobs = curveBlobs,
            ContentLeft = segments.Count > 0 ? segments.Min(s => s.Box.X) : 0,
            ContentRight = segments.Count > 0 ? segments.Max(s => s.Box.Right) : info.ViewWidth,
        };
    }

    // ---------- Hidden text: characters a reader cannot see ----------

    public List<HiddenText> Hidden { get; init; } = new();

    private static List<HiddenText> FindHidden(List<TextGlyph> letters, PageInfo info,
        List<ViewRect> images, List<ViewRect> darkFills)
    {
        var pageArea = info.ViewWidth * info.ViewHeight;
        bool IsLargeImage(ViewRect i) => i.Area > 0.6 * pageArea;
        var hasFullBleedImage = images.Any(IsLargeImage);
        var buckets = new Dictionary<HiddenKind, System.Text.StringBuilder>();
        var counts = new Dictionary<HiddenKind, int>();
        void AddHiddenText(HiddenKind k, string v, bool space)
        {
            if (!buckets.TryGetValue(k, out var sb)) buckets[k] = sb = new System.Text.StringBuilder();
            if (space && sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            // Each kind keeps roughly 400 characters of text but counts every glyph, so a long
            // hidden run stays cheap.
            if (sb.Length < 400) sb.Append(v);
            counts[k] = counts.GetValueOrDefault(k) + 1;
        }

        TextGlyph? prev = null;
        foreach (var g in letters)
        {
            var txt = g.Value;
            // Whitespace still updates prev, so text after a space is treated as a new word and
            // gets a separator.
            if (string.IsNullOrWhiteSpace(txt)) { prev = g; continue; }
            var newLine = prev == null || string.IsNullOrWhiteSpace(prev.Value) || Math.Abs(prev.StartY - g.StartY) > 1;
            prev = g;
            var box = g.Box;
            var cx = box.CenterX; var cy = box.CenterY;
            // 1) Outside the view
            if (cx < -2d || cy < -2d || cx > info.ViewWidth + 2d || cy > info.ViewHeight + 2d)
            {
                AddHiddenText(HiddenKind.OffPage, txt, newLine);
                continue;
            }
            // 2) Invisible render mode (3/7), and no full-page image on this page
            if (!hasFullBleedImage && g.RenderMode is 3 or 7)
            {
                AddHiddenText(HiddenKind.Invisible, txt, newLine);
                continue;
            }
            // 3) Font size too small (< 2pt)
            var size = g.Size;
            // A size of 0 or less means unknown and is not reported as tiny.
            if (size > 0 && size < 2d) { AddHiddenText(HiddenKind.Tiny, txt, newLine); continue; }
            // 4) White text
            if (!IsWhite(g.Color)) continue;
            // White text over an image or a dark solid fill is the usual way of masking, not hidden text
            if (images.Any(i => i.Right >= cx && i.X <= cx && i.Bottom >= cy && i.Y <= cy)) continue;
            if (darkFills.Any(f => f.Right >= cx && f.X <= cx && f.Bottom >= cy && f.Y <= cy)) continue;
            AddHiddenText(HiddenKind.White, txt, newLine);
        }

        var result = new List<HiddenText>();
        foreach (var (kind, sb) in buckets)
            if (counts[kind] >= 3)
                result.Add(new HiddenText(kind, sb.ToString().Trim()));
        return result;
    }

    private static bool IsWhite((double R, double G, double B)? c)
        => c is { } rgb && rgb.R > 0.93 && rgb.G > 0.93 && rgb.B > 0.93;

    // ---------- Glyphs merged into line segments ----------

    private static List<Segment> BuildSegments(List<Glyph> glyphs)
    {
        var result = new List<Segment>();
        if (glyphs.Count == 0) return result;

        // First grouped by baseline (the tolerance follows the glyph height)
        var sorted = glyphs.OrderBy(g => g.Baseline).ThenBy(g => g.X0).ToList();
        var lines = new List<List<Glyph>>();
        {
            List<Glyph>? cur = null;
            double curBase = 0;
            foreach (var g in sorted)
            {
                // cur?[0] is null only for the first glyph, so the first line uses its own size.
                var tol = Math.Max(1.5, 0.3 * Math.Min(g.Size, cur?[0].Size ?? g.Size));
                if (cur != null && Math.Abs(g.Baseline - curBase) <= tol)
                {
                    cur.Add(g);
                    curBase = cur.Average(x => x.Baseline);   // the average baseline damps glyph-to-glyph jitter
                }
                else
                {
                    cur = new List<Glyph> { g };
                    lines.Add(cur);
                    curBase = g.Baseline;
                }
            }
        }

        foreach (var line in lines)
        {
            var ordered = line.OrderBy(g => g.X0).ToList();
            var current = new List<Glyph> { ordered[0] };
            for (var i = 1; i < ordered.Count; i++)
            {
                var prev = current[^1];
                var next = ordered[i];
                var size = Math.Max(prev.Size, next.Size);
                var gap = next.X0 - prev.X1;
                var bothUnderscores = prev.IsUnderscore && next.IsUnderscore;
                // A segment breaks at gaps over max(2.2×size, 14); size 10 gives 22. Underscores
                // break only at gaps over 4×size, so a field with small gaps stays whole.
                if (gap > Math.Max((bothUnderscores ? 4 : 2.2) * size, 14d))
                {
                    result.Add(MakeSegment(result.Count, current));
                    current = new List<Glyph> { next };
                }
                else current.Add(next);
            }
            result.Add(MakeSegment(result.Count, current));
        }

        return result;
    }

    private static Segment MakeSegment(int index, List<Glyph> glyphs)
    {
        var sb = new System.Text.StringBuilder();
        var map = new List<int>();
        for (var i = 0; i < glyphs.Count; i++)
        {
            var g = glyphs[i];
            if (i > 0)
            {
                var prev = glyphs[i - 1];
                // A gap over 18% of the larger size becomes a space; size 10 gives 1.8.
                if (g.X0 - prev.X1 > 0.18 * Math.Max(prev.Size, g.Size))
                {
                    // No space goes between underscores on both sides, so the underline stays unbroken
                    if (!(prev.IsUnderscore && g.IsUnderscore))
                    {
                        sb.Append(' ');
                        // Inserted spaces map to -1 in CharToGlyph because no glyph backs them;
                        // every other character maps to its glyph index.
                        map.Add(-1);
                    }
                }
            }
            var t = g.Value;
            for (var k = 0; k < t.Length; k++)
            {
                sb.Append(t[k]);
                map.Add(i);
            }
        }

        var box = glyphs[0].Box;
        foreach (var g in glyphs) box = box.Union(g.Box);
        // The median size keeps one odd glyph from setting the segment size.
        var sizeSorted = glyphs.Select(g => g.Size).OrderBy(s => s).ToList();
        // The font is taken from the first non-underscore glyph, since underscores often use a
        // different font.
        var fontName = glyphs.Where(g => !g.IsUnderscore).Select(g => g.FontName).FirstOrDefault()
                       ?? glyphs[0].FontName;
        return new Segment
        {
            Index = index,
            Glyphs = glyphs,
            Text = sb.ToString(),
            CharToGlyph = map.ToArray(),
            Box = box,
            Baseline = glyphs.Average(g => g.Baseline),
            Size = sizeSorted[sizeSorted.Count / 2],
            FontName = fontName,
        };
    }

    private static List<UnderscoreRun> FindRuns(List<Segment> segments)
    {
        var runs = new List<UnderscoreRun>();
        foreach (var segment in segments)
        {
            var i = 0;
            while (i < segment.Glyphs.Count)
            {
                if (!segment.Glyphs[i].IsUnderscore) { i++; continue; }
                var j = i;
                while (j + 1 < segment.Glyphs.Count && segment.Glyphs[j + 1].IsUnderscore) j++;
                var count = j - i + 1;
                var x0 = segment.Glyphs[i].X0;
                var x1 = segment.Glyphs[j].X1;
                // A run needs at least 4 underscores and 20 units of width, so a single underscore
                // in an identifier is not a field.
                if (count >= 4 && x1 - x0 >= 20)
                {
                    // The line sits just below the baseline, at least 0.8 and about 10% of the
                    // size; size 12 gives baseline + 1.2.
                    var line = segment.Baseline + Math.Max(0.8, 0.1 * segment.Size);
                    runs.Add(new UnderscoreRun
                    {
                        Segment = segment,
                        First = i,
                        Last = j,
                        Box = ViewRect.FromEdges(x0, line - 1, x1, line + 1),
                        LineY = line,
                    });
                }
                i = j + 1;
            }
        }
        return runs;
    }

    // ---------- Path classification ----------

    private static (List<HLine> Lines, List<ViewRect> CurveBlobs, List<ViewRect> DarkFills) ScanPaths(
        List<PathShape> paths, PageInfo info)
    {
        var rules = new List<HLine>();
        var curves = new List<ViewRect>();
        // The white-text check needs to know whether a dark fill covers the text.
        var darkFills = new List<ViewRect>();
        foreach (var path in paths)
        {
            // Clipping paths draw nothing and are skipped for both fills and lines.
            if (path.Clipping) continue;
            if (path.Filled && !IsWhite(path.FillColor) && path.Bounds is { } fb)
                darkFills.Add(fb);
            var curveSteps = 0;
            ViewRect? curveBounds = null;
            foreach (var (sb, steps) in path.Subpaths)
            {
                // Curve steps are counted across the whole path; its straight subpaths are not
                // tested as rules.
                if (steps > 0)
                {
                    curveSteps += steps;
                    curveBounds = curveBounds is { } cb ? cb.Union(sb) : sb;
                    continue;
                }
                // A straight subpath, horizontal and long enough, is a field underline
                if (sb.Width >= 30 && sb.Height <= 3)
                    rules.Add(new HLine(sb.X, sb.Right, sb.CenterY));
            }
            // A blob needs 12 curve steps, at least 15×8, and less than 60% of the view width,
            // which excludes page-wide ornaments and borders.
            if (curveSteps >= 12 && curveBounds is { } blob
                && blob.Width >= 15 && blob.Height >= 8
                && blob.Width < info.ViewWidth * 0.6)
                curves.Add(blob);
        }

        // Overlapping horizontal lines at the same height are merged (stroked paths are often cut into several pieces)
        var merged = new List<HLine>();
        foreach (var l in rules.OrderBy(l => l.Y).ThenBy(l => l.X0))
        {
            // Lines within 1.2 in Y whose ends touch within 1 unit are joined. Y is averaged, so
            // joined lines drift a little. Input sorted by Y then X keeps the result in ascending
            // Y.
            var j = merged.FindIndex(m => Math.Abs(m.Y - l.Y) < 1.2
                                          && l.X0 <= m.X1 + 1 && l.X1 >= m.X0 - 1);
            if (j >= 0)
            {
                var m = merged[j];
                merged[j] = new HLine(Math.Min(m.X0, l.X0), Math.Max(m.X1, l.X1), (m.Y + l.Y) / 2);
            }
            else merged.Add(l);
        }
        return (merged, curves, darkFills);
    }
}

/// <summary>A thin horizontal bar with no content: a field underline, or a header or footer rule.</summary>
internal sealed record HLine(double X0, double X1, double Y)
{
    public double X0 { get; } = X0;
    public double X1 { get; } = X1;
    public double Y { get; } = Y;
    public double Length => X1 - X0;
    public ViewRect Box => ViewRect.FromEdges(X0, Y - 0.5, X1, Y + 0.5);
}

/// <summary>Text a reader cannot see: not taken as body text, but possibly hidden there on purpose.</summary>
internal sealed record HiddenText(HiddenKind Kind, string Text)
{
    public HiddenKind Kind { get; } = Kind;
    public string Text { get; } = Text;
}

/// <summary>Guesses from the font name whether the font is a serif one.</summary>
internal static class FontHints
{
    public static bool IsSerif(string fontName)
    {
        var f = fontName.ToLowerInvariant();
        // A sans-serif font name can contain "serif" too (as in sans-serif), so those are ruled out first
        if (f.Contains("sans") || f.Contains("arial") || f.Contains("helvet")
            || f.Contains("verdana") || f.Contains("calibri"))
            return false;
        return f.Contains("times") || f.Contains("serif") || f.Contains("georgia")
            || f.Contains("garamond") || f.Contains("cambria") || f.Contains("roman")
            || f.Contains("book") || f.Contains("minion") || f.Contains("palatino");
    }
}
