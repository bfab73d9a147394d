using TalreRia.Core.Layout;

namespace TalreRia.Core.Detection;

internal sealed partial class Analyzer
{
    // ------------------------------------------------------------------ placement

    private void Place(Slot s)
    {
        var h = _sigH;
        var w = h * _aspect;
        var page = s.Page;

        ViewRect rect;
        switch (s.Kind)
        {
            case SlotKind.Caption:
            {
                // Put the handwriting where the space actually is: to the right of a short label
                // ("Prepared by: _"), below a long one ("Sygnatura adwokata…: _").
                if (s.CaptionRight)
                {
                    // The rectangle is set so that 75% of the signature height sits above the
                    // line.
                    rect = new ViewRect(s.Anchor.Right + 6, s.LineY - 0.75 * h, w, h);
                    break;
                }
                double x = Math.Max(s.Anchor.X, Math.Min(s.Anchor.X + 0.15 * s.Anchor.Width, s.Column.Right - w));
                rect = new ViewRect(x, s.CaptionBlock.Bottom + 2, w, h);
                break;
            }

            case SlotKind.FormField:
            {
                var a = s.Anchor;
                // The form field scales the signature to fit inside the field box, up to 1.4 times
                // its size. It returns early, so the obstacle search is skipped.
                double scale = Math.Min(a.Width / w, a.Height / h);
                scale = Math.Min(scale, 1.4);
                double fw = w * scale, fh = h * scale;
                rect = new ViewRect(a.CenterX - fw / 2, a.CenterY - fh / 2, fw, fh);
                s.Placement = rect;
                return;
            }

            default:
            {
                // The signature sits just above the line, resting on it. A line shorter than the
                // signature shrinks it to fit, down to 60%.
                var lineWidth = s.X1 - s.X0;
                // Example: a 100 pt line with a 140 pt signature gives a scale of 0.714. A 60 pt
                // line is floored at 0.6, so the signature overhangs the line.
                var scaleToLine = lineWidth >= w ? 1.0 : Math.Max(0.6, lineWidth / w);
                var w0 = w * scaleToLine;
                var h0 = h * scaleToLine;
                var cx = (s.X0 + s.X1) / 2;
                rect = new ViewRect(cx - w0 / 2, s.LineY - 0.78 * h0, w0, h0);
                break;
            }
        }

        // Search nearby positions and sizes: covering text costs far more than moving or shrinking.
        var obstacles = Obstacles(page, s);
        var best = rect;
        double bestScore = double.MaxValue;
        double bestCovered = Overlap(rect, obstacles);
        var dxs = new[] { 0, -8, 8, -16, 16, -24, 24, -36, 36, -48, 48 };
        // Caption slots only move downward, because moving up would cover the caption label
        // itself.
        var dys = s.Kind == SlotKind.Caption ? new[] { 0, 3, 6, 10 } : new[] { 0, -3, 3, -6, 5, -10 };
        foreach (var shrink in new[] { 1.0, 0.9, 0.8, 0.7 })
        {
            foreach (var dy in dys)
            foreach (var dx in dxs)
            {
                // Shrinking keeps the centre across and the same 78% baseline ratio, so a smaller
                // signature still rests on the line.
                var cand = new ViewRect(
                    rect.X + dx + rect.Width * (1 - shrink) / 2,
                    rect.Y + dy + rect.Height * (1 - shrink) * 0.78,
                    rect.Width * shrink, rect.Height * shrink);
                // Line slots must keep their centre at least 4 pt inside the line ends.
                if (s.Kind is SlotKind.Underscore or SlotKind.DrawnLine
                    && (cand.CenterX < s.X0 + 4 || cand.CenterX > s.X1 - 4)) continue;
                if (cand.X < 2 || cand.Right > page.Info.ViewWidth - 2
                    || cand.Y < 2 || cand.Bottom > page.Info.ViewHeight - 2) continue;
                var covered = Overlap(cand, obstacles);
                // Covered area dominates: covering 10% of the signature costs 1.2, which is more
                // than the largest sideways shift (0.4) plus a 30% shrink (0.75).
                var score = covered * 12 + Math.Abs(dx) / 120.0 + Math.Abs(dy) / 40.0 + (1 - shrink) * 2.5;
                // The 1e-9 margin makes ties keep the earlier candidate, which is the smaller move
                // at the larger size.
                if (score < bestScore - 1e-9) { bestScore = score; best = cand; bestCovered = covered; }
            }
        }

        s.Placement = best;
        s.TextOverlap = bestCovered;
    }

    private static List<ViewRect> Obstacles(PageModel page, Slot s)
    {
        var result = new List<ViewRect>();
        foreach (var seg in page.Segments)
        foreach (var g in seg.Glyphs)
        {
            if (g.IsUnderscore) continue;
            var b = g.Box;
            // Interior only, so a signature landing between lines is not over-counted.
            result.Add(new ViewRect(b.X + b.Width * 0.1, b.Y + b.Height * 0.2, b.Width * 0.8, b.Height * 0.6));
        }
        return result;
    }

    private static double Overlap(ViewRect r, List<ViewRect> obstacles)
    {
        double sum = 0;
        foreach (var o in obstacles)
            if (o.Right > r.X && o.X < r.Right && o.Bottom > r.Y && o.Y < r.Bottom)
                sum += o.IntersectionArea(r);
        // The result is the covered fraction of the signature's area. The Math.Max guards against
        // division by zero for degenerate rectangles.
        return sum / Math.Max(1, r.Area);
    }

    // ------------------------------------------------------------------ occupancy / decision

    private void CheckOccupied(Slot s)
    {
        // A signed form field is occupied; other ink is ignored when existing signatures are to be ignored.
        if (s.FieldSigned) { s.Occupied = true; return; }
        if (_options.IgnoreExistingSignatures) return;
        var page = s.Page;
        var pageArea = page.Info.ViewWidth * page.Info.ViewHeight;
        // Lines are checked around the line itself, other slots around their placement.
        var around = s.Kind is SlotKind.Underscore or SlotKind.DrawnLine
            ? ViewRect.FromEdges(s.X0 - 4, s.LineY - 0.95 * _sigH, s.X1 + 4, s.LineY + 0.35 * _sigH)
            : s.Placement.Inflate(8, 8);
        foreach (var ink in page.Images.Concat(page.CurveBlobs))
        {
            // Large decorative blobs (separators, logos) are art, not earlier handwriting.
            if (ink.Area > 0.25 * pageArea || ink.Width > 0.7 * page.Info.ViewWidth) continue;
            // Ink counts as occupying the spot when more than a quarter of the smaller of the two
            // areas overlaps.
            if (ink.IntersectionArea(around) > 0.25 * Math.Min(ink.Area, around.Area))
            {
                s.Occupied = true;
                AddReason(s, Localizer.ReasonOccupied);
                return;
            }
        }
    }

    private void Decide(Slot s)
    {
        // A slot for another member of the team is theirs, not ours.
        if (s.Teammate is not null && !s.SignatoryNamed)
        {
            s.Owner = PlaceOwner.Teammate;
            s.Confidence = 0;
            return;
        }

        // Ownership needs both at least 0.6 of evidence and a 0.4 lead. For example, Me 1.0
        // against Other 0.7 stays Unknown.
        if (s.Me >= 0.6 && s.Me >= s.Other + 0.4)
        {
            s.Owner = PlaceOwner.Me;
            // Evidence for the other side lowers the confidence.
            var conf = s.Me >= 1.6 ? 0.97 : s.Me >= 1.0 ? 0.93 : s.Me >= 0.8 ? 0.88 : 0.78;
            conf -= 0.1 * s.Other;
            if (!s.Labelled && !s.SignatoryNamed) conf -= 0.05;
            if (s.TextOverlap > 0.15)
            {
                conf -= 0.20;
                AddReason(s, Localizer.ReasonCoversText);
            }
            else if (s.TextOverlap > 0.06) conf -= 0.07;
            s.Confidence = Math.Clamp(conf, 0.0, 1.0);
        }
        else if (s.Other >= 0.6 && s.Other >= s.Me + 0.4)
        {
            s.Owner = PlaceOwner.Other;
            s.Confidence = 0;
        }
        else
        {
            s.Owner = PlaceOwner.Unknown;
            // Example: Me 0.5 and Other 0.2 give 0.46. Unknown slots always stay between 0.1 and
            // 0.55, below any Me confidence that has not been lowered by penalties.
            s.Confidence = Math.Clamp(0.4 + 0.2 * (s.Me - s.Other), 0.1, 0.55);
        }
    }
}
