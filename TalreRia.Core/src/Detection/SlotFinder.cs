using TalreRia.Core.Layout;

namespace TalreRia.Core.Detection;

/// <summary>
/// Finds signature slots on a page: underscore runs, drawn horizontal lines, and short
/// keyword captions with no preceding line. Only slots that are plausible signature
/// spaces are returned (label contains a signature keyword, an underscore run, a drawn
/// line, or is a date field).
/// </summary>
internal static class SlotFinder
{
    public static List<Slot> Find(PageModel page, IdentityMatcher identity)
    {
        var slots = new List<Slot>();
        // Width never drops below 50, so the ratio tests against content width stay meaningful on
        // pages with little or no measured content.
        double contentWidth = Math.Max(50, page.ContentRight - page.ContentLeft);

        // 1) Underscore runs.
        foreach (var run in page.Runs)
        {
            Segment segment = run.Segment;
            string left = run.TextBefore;
            string right = run.TextAfter;
            var near = new List<Segment> { segment };
            ViewRect span = run.Box.Union(segment.Box);
            // Only when the run carries no text of its own is a neighbouring segment borrowed as
            // its label and added to the slot's span.
            if (left.Length == 0)
            {
                var l = SameLineLeft(page, segment, run.X0);
                if (l != null) { left = l.Text; near.Add(l); span = span.Union(l.Box); }
            }
            if (right.Length == 0)
            {
                var r = SameLineRight(page, segment, run.X1);
                if (r != null) { right = r.Text; near.Add(r); span = span.Union(r.Box); }
            }

            // A label longer than a short caption isn't this slot's label.
            if (left.Replace("_", "").Trim().Length > 70) continue;

            string above = ShortTextAbove(page, run.Box, segment);
            string below = ShortTextBelow(page, run.Box, run.LineY, segment);

            bool date = Vocabulary.EndsWithDateLabel(left)
                    || Vocabulary.IsDateCaption(below)
                    || (left.Length == 0 && Vocabulary.IsDateCaption(above));

            // A label that mentions a date without being a date caption is some other field.
            if (date || !Vocabulary.HasDateWord(left))
            {
                // A short caption "written across" the underline on its own line (no
                // empty space for a value to sit in) isn't asking for a value at all.
                if (!TextOverRun(page, run))
                {
                    // A form-template field caption isn't an open signature slot
                    // (e.g. "Project No: P23001458").
                    if (date || !Vocabulary.EndsWithFieldLabel(left))
                    {
                        // a plain colon caption that neither asks for a signature nor is
                        // followed by a person's name is some other form field.
                        bool looksFilled = left.Length > 0 && left.TrimEnd().EndsWith(':')
                            && !Vocabulary.HasSignatureKeyword(left)
                            && !Vocabulary.HasSignatureKeyword(below)
                            && identity.Person(right) == null
                            && Vocabulary.AsPersonName(right, true) == null;
                        // Date slots are always kept here; the filled-field test only removes
                        // non-date blanks.
                        if (date || !looksFilled)
                        {
                            // Labelled records whether a signature keyword appears in the left,
                            // below or above text, independent of whether the slot is a date.
                            slots.Add(new Slot
                            {
                                Page = page, Kind = SlotKind.Underscore, Anchor = run.Box, LineY = run.LineY,
                                X0 = run.X0, X1 = run.X1, OwnSegment = segment, Left = left, Right = right,
                                Above = above, Below = below, NearSegments = near, IsDate = date,
                                Labelled = Vocabulary.HasSignatureKeyword(left) || Vocabulary.HasSignatureKeyword(below) || Vocabulary.HasSignatureKeyword(above),
                                Span = span,
                            });
                        }
                    }
                }
            }
        }

        // 2) Drawn horizontal lines that don't coincide with an underscore run.
        foreach (var line in page.Lines)
        {
            if (line.Length < 40) continue;
            // A drawn line within 5 units vertically that overlaps an underscore slot is the same
            // blank and would produce a duplicate slot.
            if (slots.Any(s => s.Kind == SlotKind.Underscore && Math.Abs(s.LineY - line.Y) < 5 && s.X0 < line.X1 && s.X1 > line.X0)) continue;
            // Text resting on the line (bottom from 5 above to 2 below), covering over 20% of the
            // shorter of the two and not only underscores, is struck through rather than a blank.
            if (page.Segments.Any(s => s.Box.Bottom > line.Y - 5 && s.Box.Bottom < line.Y + 2
                                      && s.Box.HorizontalOverlap(line.Box) > .2 * Math.Min(line.Length, s.Box.Width)
                                      && !s.Text.All(c => c == '_' || c == ' '))) continue; // true overstrike — leave it
            int coincident = page.Lines.Count(o => o != line && Math.Abs(o.X0 - line.X0) < 3 && Math.Abs(o.X1 - line.X1) < 3 && Math.Abs(o.Y - line.Y) < 60);
            var left = SameLineLeftOfLine(page, line);
            var right = SameLineRightOfLine(page, line);
            string above = ShortTextAbove(page, line.Box, null);
            string below = ShortTextBelow(page, line.Box, line.Y, null);

            bool labelled = Vocabulary.HasSignatureKeyword(left?.Text ?? "") || Vocabulary.HasSignatureKeyword(below) || Vocabulary.HasSignatureKeyword(above);
            bool date = Vocabulary.EndsWithDateLabel(left?.Text ?? "") || Vocabulary.IsDateCaption(below);
            bool hasName = identity.Person(below) != null || identity.Person(right?.Text ?? "") != null;
            if (!(labelled || date || hasName)) continue;
            // Here neither keyword nor date is present, so only a name was found; a repeated rule
            // (another line within 3 units at both ends and 60 units vertically) or one wider than
            // 60% of the content is a table or separator, not a signing line.
            if (!labelled && !date && (coincident > 0 || line.Length > .6 * contentWidth)) continue; // with only a name nearby, only a single short line counts

            var near = new List<Segment>();
            var span = line.Box;
            if (left != null) { near.Add(left); span = span.Union(left.Box); }
            if (right != null) { near.Add(right); span = span.Union(right.Box); }
            slots.Add(new Slot
            {
                Page = page, Kind = SlotKind.DrawnLine, Anchor = line.Box, LineY = line.Y,
                X0 = line.X0, X1 = line.X1, Left = left?.Text ?? "", Right = right?.Text ?? "",
                Above = above, Below = below, NearSegments = near, IsDate = date, Labelled = labelled, Span = span,
            });
        }

        // 3) Unmatched short signature captions with no underline of their own — a blank
        // space to fill sits just below/right of the caption in these forms.
        var claimed = slots.ToList();
        foreach (var seg in page.Segments)
        {
            string text = seg.Text.Trim();
            if (text.Length > 70 || !Vocabulary.HasSignatureKeyword(text)) continue;
            // A segment that carries its own underscore run was already handled in step 1.
            if (page.Runs.Any(r => r.Segment == seg)) continue;         // there is a line already
            if (seg.Box.Width > .75 * contentWidth) continue;           // not a caption-sized caption
            // Skips the caption when a slot already sits on its baseline and starts at most 200
            // units to its right (3 units of overlap allowed), because that slot already owns this
            // caption as its left label.
            if (claimed.Any(s => Math.Abs(s.LineY - seg.Baseline) < Math.Max(4, .6 * seg.Size) && s.X0 >= seg.Box.Right - 3 && s.X0 - seg.Box.Right < 200)) continue;
            // Skips the caption when a slot's line lies from 18 units above its top to 2 units
            // below it and overlaps it horizontally, since that slot already owns the caption.
            if (claimed.Any(s => s.LineY <= seg.Box.Y + 2 && s.LineY >= seg.Box.Y - 18 && s.Anchor.HorizontalOverlap(seg.Box) > 0)) continue;
            // Skips the caption when a slot's line lies from 1 unit above to 24 units below its
            // bottom and overlaps it, because that line is the caption's own underline.
            if (claimed.Any(s => s.LineY >= seg.Box.Bottom - 1 && s.LineY <= seg.Box.Bottom + 24 && s.Anchor.HorizontalOverlap(seg.Box) > 0)) continue;

            // absorb following fragments of a wrapped title ("Signature and Date" / "Before Contractor Performing Work")
            var near = new List<Segment> { seg };
            string continuation = "";
            ViewRect span = seg.Box;
            foreach (var f in page.Segments
                         .Where(s => s.Box.Y >= seg.Box.Y + 1
                                     && s.Box.HorizontalOverlap(seg.Box) >= .4 * Math.Min(s.Box.Width, seg.Box.Width))
                         .OrderBy(s => s.Box.Y))
            {
                // Stops at the first gap wider than 0.9 font sizes (at least 4); with size 10, a
                // fragment starting 9 units below the block joins, one starting 10 below does not.
                if (f.Box.Y - span.Bottom > Math.Max(4, .9 * seg.Size)) break;
                if (f.Text.Trim().Length > 45) break;
                span = span.Union(f.Box);
                near.Add(f);
                continuation = continuation.Length == 0 ? f.Text.Trim() : continuation + " " + f.Text.Trim();
                // At most two continuation fragments join, so a caption never absorbs a whole
                // paragraph below it.
                if (near.Count >= 3) break;
            }
            string above = ShortTextAbove(page, seg.Box, seg);
            slots.Add(new Slot
            {
                Page = page, Kind = SlotKind.Caption, Anchor = seg.Box, LineY = seg.Baseline,
                X0 = seg.Box.X, X1 = seg.Box.Right, OwnSegment = seg,
                Left = text, Above = above, Below = continuation,
                NearSegments = near, Labelled = true,
                // A single-line caption ending in a colon has its value to the right.
                CaptionRight = text.EndsWith(':') && near.Count == 1,
                // The caption plus its own wrapped tail.
                CaptionBlock = span,
                Span = span,
            });
        }

        return slots;
    }

    // ------------------------------------------------------------------------- helpers

    private static bool HasRun(PageModel page, Segment s) => page.Runs.Any(r => r.Segment == s);

    // An underline that carries a caption written across it ("This line is reserved
    // for the People of the State of Florida seal.", "(Print or type name)") is a caption
    // on its own rule, not a fillable blank to be matched with a nearby label.
    private static bool TextOverRun(PageModel page, UnderscoreRun run)
    {
        // The band reaches about 1.2 font sizes above the underline and 1 unit below it, so only
        // glyphs sitting on this rule count; with size 10 and LineY 500 it spans 488 to 501.
        var span = ViewRect.FromEdges(run.X0, run.LineY - run.Segment.Size * 1.2, run.X1, run.LineY + 1);
        int inside = 0;
        foreach (var s in page.Segments)
            foreach (var g in s.Glyphs)
                if (!g.IsUnderscore && char.IsLetterOrDigit(g.Value[0]) && g.Box.CenterX > span.X && g.Box.CenterX < span.Right
                    && g.Baseline > span.Y && g.Baseline < span.Bottom + 2) inside++;
        // Three letters or digits are needed, so a stray initial or a single digit resting on the
        // line still leaves it a fillable blank.
        return inside >= 3;
    }

    private static Segment? SameLineLeft(PageModel page, Segment seg, double x0)
    {
        var l = page.Segments.Where(s => s != seg && Math.Abs(s.Baseline - seg.Baseline) < Math.Max(2, .4 * seg.Size)
                                          && s.Box.Right <= x0 + 1 && x0 - s.Box.Right < 300)
                              .OrderByDescending(s => s.Box.Right).FirstOrDefault();
        // A neighbour that is itself an underscore run marks a columnar table, so it is not used
        // as a label.
        return l != null && !HasRun(page, l) ? l : null; // an adjacent underscore = a columnar table, not a printed label
    }

    private static Segment? SameLineRight(PageModel page, Segment seg, double x1)
    {
        var r = page.Segments.Where(s => s != seg && Math.Abs(s.Baseline - seg.Baseline) < Math.Max(2, .4 * seg.Size)
                                          && s.Box.X >= x1 - 1 && s.Box.X - x1 < 45)
                              .OrderBy(s => s.Box.X).FirstOrDefault();
        return r != null && !HasRun(page, r) ? r : null;
    }

    private static Segment? SameLineLeftOfLine(PageModel page, HLine line)
        => page.Segments.Where(s => s.Box.Right <= line.X0 + 2 && line.X0 - s.Box.Right < 170
                                    && s.Baseline <= line.Y + 2 && s.Baseline >= line.Y - 12)
                        .OrderByDescending(s => s.Box.Right).FirstOrDefault();

    private static Segment? SameLineRightOfLine(PageModel page, HLine line)
        => page.Segments.Where(s => s.Box.X >= line.X1 - 2 && s.Box.X - line.X1 < 45
                                    && s.Baseline <= line.Y + 2 && s.Baseline >= line.Y - 12)
                        .OrderBy(s => s.Box.X).FirstOrDefault();

    private static string ShortTextAbove(PageModel page, ViewRect anchor, Segment? exclude)
    {
        // When a segment is excluded its baseline is the reference, otherwise the anchor's
        // vertical centre is.
        double refBase = exclude?.Baseline ?? anchor.CenterY;
        var s = page.Segments.Where(x => x != exclude
                                        && x.Baseline < refBase - .6 * x.Size
                                        && refBase - x.Baseline <= 16 + x.Size
                                        && x.Box.HorizontalOverlap(anchor) > .3 * Math.Min(x.Box.Width, anchor.Width)
                                        && x.Text.Trim().Length <= 60)
                             .OrderByDescending(x => x.Baseline).FirstOrDefault();
        return s?.Text.Trim() ?? "";
    }

    private static string ShortTextBelow(PageModel page, ViewRect anchor, double lineY, Segment? exclude)
    {
        var s = page.Segments.Where(x => x != exclude
                                        && x.Baseline > lineY + .3 * x.Size
                                        && x.Baseline - lineY <= 14 + x.Size
                                        && x.Box.HorizontalOverlap(anchor) > .3 * Math.Min(x.Box.Width, anchor.Width)
                                        && x.Text.Trim().Length <= 60)
                             .OrderBy(x => x.Baseline).FirstOrDefault();
        return s?.Text.Trim() ?? "";
    }
}
