/*
 * Runs detection over parsed pages: decides which contract side is ours, collects the other
 * party's identifiers, then finds and judges every signature slot. Run resolves sides and
 * counterparty keys first, gathers slots from SlotFinder per page plus form slots, splits off date
 * slots and assigns columns per page. Each signature slot then passes through CollectBlock,
 * Evaluate, Place, CheckOccupied, Decide and SignerHint in that order, each reading what the
 * earlier steps stored on the slot: the column bounds the block, the block feeds scoring, and the
 * placement feeds the occupancy and confidence checks. Evidence accumulates on the slot as Me and
 * Other scores plus deduplicated reasons.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TalreRia.Core.Layout;

namespace TalreRia.Core.Detection;

internal sealed partial class Analyzer
{
    private readonly SignerProfile _profile;
    private readonly IdentityMatcher _identity;
    private readonly SignOptions _options;
    /// <summary>
    /// Signature height in view units; placement and the occupancy window scale from it.
    /// </summary>
    private readonly double _sigH;
    private readonly double _aspect;

    public Analyzer(SignerProfile profile, SignOptions options, double aspectRatio)
    {
        _profile = profile;
        // Answers whether a text names our company, our people or the signatory; every "ours" test
        // below goes through it.
        _identity = new IdentityMatcher(profile);
        _options = options;
        _sigH = profile.SignatureHeightPt;
        // A non-positive or near-zero ratio would give a zero-width signature, so it falls back to
        // the default width-to-height ratio.
        _aspect = aspectRatio > 0.05 ? aspectRatio : SignEngine.DefaultAspectRatio;
    }

    /// <summary>
    /// Read once; Trace writes to stderr only when the variable is exactly "1".
    /// </summary>
    private static readonly bool Debug = Environment.GetEnvironmentVariable("TALRERIA_DEBUG") == "1";

    /// <summary>
    /// Lower-case English names, matched against lower-cased text in DetectFormat.
    /// </summary>
    private static readonly string[] Months = ["january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december"];

    public sealed record Result(
        List<Slot> SignatureSlots,
        List<Slot> DateSlots,
        Side MySide,
        string? MyRole,
        string? Counterparty,
        List<string> CounterpartyKeys);

    public Result Run(IReadOnlyList<PageModel> pages, IEnumerable<Slot> formSlots)
    {
        // Sides are resolved before any slot is scored because Evaluate only counts role words
        // once our side is known.
        var (side, myRole, counterparty) = ResolveSides(pages);
        var counterpartyKeys = CounterpartyKeys(pages);

        var raw = new List<Slot>();
        foreach (var p in pages)
            raw.AddRange(SlotFinder.Find(p, _identity));
        raw.AddRange(formSlots);

        var signatures = raw.Where(s => !s.IsDate).ToList();
        var dates = raw.Where(s => s.IsDate).ToList();

        // Columns are built per page since rows and widths are page-local; GroupBy never yields an
        // empty group, which AssignColumns relies on.
        foreach (var g in signatures.GroupBy(s => s.Page.Number))
            AssignColumns(g.ToList());

        // The counter is not reset per page, so "p2-s3" is the third signature slot in the whole
        // document, which lies on page 2.
        int seq = 0;
        foreach (var s in signatures.OrderBy(s => s.Page.Number).ThenBy(s => s.RefY).ThenBy(s => s.X0))
        {
            s.Id = $"p{s.Page.Number}-s{++seq}";
            // Order matters: the block needs the column, Decide needs the scores and the
            // TextOverlap set by Place, and SignerHint reads the block and the names found while
            // weighing.
            CollectBlock(s);
            Evaluate(s, side);
            Place(s);
            CheckOccupied(s);
            Decide(s);
            s.SignerHint = SignerHint(s);
        }

        return new Result(signatures, dates, side, myRole, counterparty, counterpartyKeys);
    }

    /// <summary>
    /// Which side is ours. A role heading with our own company under it counts twice; a quoted defined
    /// term right after a mention of our company counts once. A heading without our company names the
    /// party on that side, which gives the counterparty.
    /// </summary>
    private (Side Side, string? MyRole, string? Counterparty) ResolveSides(IReadOnlyList<PageModel> pages)
    {
        // A heading over our company adds 2 to its side, a quoted defined term after our company
        // adds 1; the first role seen per side is kept.
        var provWeight = 0.0; var custWeight = 0.0;
        string? provRole = null; string? custRole = null;
        var namedByHeadings = new Dictionary<Side, string>();

        foreach (var page in pages)
        {
            foreach (var seg in page.Segments)
            {
                // Lines with a signature keyword are skipped as sentences rather than party
                // headings.
                if (Vocabulary.HasSignatureKeyword(seg.Text)) continue;     // "this signature concerns …" is a sentence
                var role = Vocabulary.HeadingRole(seg.Text);
                if (role is null) continue;

                // Our own company under the heading: the lines just below it, in the same column.
                var isCompany = _identity.IsCompany(seg.Text);
                // The first line found under the heading; used as the party name when the heading
                // is only a role word.
                string? first = null;
                if (!isCompany)
                {
                    var bottom = seg.Box.Bottom;
                    // Lines below the heading are walked top-down; a gap over 25 below the last
                    // accepted line ends the run.
                    foreach (var below in page.Segments.Where(s => s.Box.Y >= seg.Box.Y + 1).OrderBy(s => s.Box.Y))
                    {
                        var gap = below.Box.Y - bottom;
                        if (gap > 25) break;
                        // A line is kept if it overlaps the heading horizontally by more than 30%
                        // of the narrower width or starts within 40 of the heading's left edge.
                        if (below.Box.HorizontalOverlap(seg.Box) <= 0.3 * Math.Min(below.Box.Width, seg.Box.Width)
                            && Math.Abs(below.Box.X - seg.Box.X) >= 40) continue;
                        // Extending the bottom lets a multi-line company block under the heading
                        // be followed line by line.
                        bottom = Math.Max(bottom, below.Box.Bottom);
                        first ??= below.Text.Trim();
                        if (_identity.IsCompany(below.Text)) { isCompany = true; break; }
                    }
                }

                Trace($"heading p{page.Number} '{seg.Text}' -> {role.Value.Side}/{role.Value.Role} ours={isCompany} first='{first}'");
                if (isCompany)
                {
                    if (role.Value.Side == Side.Provider) { provWeight += 2; provRole ??= role.Value.Role; }
                    else { custWeight += 2; custRole ??= role.Value.Role; }
                }
                else
                {
                    // A trailing parenthesised part and colon are dropped, so "Name (the Buyer):"
                    // leaves "Name".
                    var name = Regex.Replace(seg.Text, @"\([^()]*\)\s*:?\s*$", "").Trim().TrimEnd(':').Trim();
                    var isRole = Vocabulary.HeadingRole(name) is not null;
                    // If what remains is still a role heading, or shorter than 3 characters, the
                    // first line below names the party instead.
                    var named = !isRole && name.Length >= 3 ? name : first;
                    // Only the first naming per side is kept.
                    if (named is not null && !namedByHeadings.ContainsKey(role.Value.Side))
                        namedByHeadings[role.Value.Side] = named;
                }
            }

            // Page text is joined in top-to-bottom, left-to-right order so a defined term follows
            // the company mention it belongs to.
            var text = string.Join(" ", page.Segments
                .OrderBy(s => s.Box.Y).ThenBy(s => s.Box.X).Select(s => s.Text));
            foreach (Match m in CompanyMentionRegex().Matches(text))
            {
                if (!_identity.IsCompany(m.Value)) continue;
                // Only up to 220 characters after each mention of our company are searched for a
                // defined term.
                var after = text.Substring(m.Index + m.Length, Math.Min(220, text.Length - m.Index - m.Length));
                foreach (Match term in QuotedTermRegex().Matches(after))
                {
                    var t = term.Groups["t"].Value;
                    var hits = Vocabulary.Roles(t).ToList();
                    // A term counts only if it maps to exactly one role and is under 30
                    // characters; the break keeps one term per mention.
                    if (hits.Count != 1 || t.Length >= 30) continue;
                    Trace($"term p{page.Number} after '{m.Value}': '{t}' -> {hits[0].Side}");
                    if (hits[0].Side == Side.Provider) { provWeight += 1; if (provRole is null) provRole = hits[0].Role; }
                    else { custWeight += 1; if (custRole is null) custRole = hits[0].Role; }
                    break;
                }
            }
        }

        // Equal weights, including none at all, leave the side Unknown.
        var side = provWeight > custWeight ? Side.Provider
                : custWeight > provWeight ? Side.Customer
                : Side.Unknown;
        var myRole = side switch { Side.Provider => provRole, Side.Customer => custRole, _ => null };

        // The counterparty is the name found under the opposite side's heading.
        string? counterparty = side != Side.Unknown && namedByHeadings.TryGetValue(Vocabulary.Opposite(side), out var c) ? c : null;
        // With our side unknown, a single named heading is still taken as the counterparty.
        if (counterparty is null && namedByHeadings.Count == 1 && side == Side.Unknown)
            counterparty = namedByHeadings.Values.First();
        // The role is title-cased with invariant rules, so "the buyer" becomes "The Buyer".
        return (side, myRole is null ? null : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(myRole), counterparty);
    }

    /// <summary>
    /// The other side's identifiers in the document, as keys for templates and history: tax numbers
    /// ("tax:pl1234567890") and IBANs ("iban:de89…"), lower-case and without spaces; ours are left out.
    /// </summary>
    private List<string> CounterpartyKeys(IReadOnlyList<PageModel> pages)
    {
        var keys = new List<string>();
        foreach (var seg in pages.SelectMany(p => p.Segments))
        {
            // IBANs that match our identity are skipped; others are keyed without spaces and
            // lower-cased.
            foreach (Match m in IbanRegex().Matches(seg.Text))
                if (!_identity.IsCompany(m.Value)) keys.Add("iban:" + m.Value.Replace(" ", "").ToLowerInvariant());
            // Only the number group is kept for tax ids, with spaces and hyphens removed.
            foreach (Match m in TaxIdRegex().Matches(seg.Text))
                if (!_identity.IsCompany(m.Groups["d"].Value))
                    keys.Add("tax:" + Regex.Replace(m.Groups["d"].Value, @"[\s\-]", "").ToLowerInvariant());
        }
        // Duplicates across pages and segments collapse to one key.
        return keys.Distinct().ToList();
    }

    private static void Trace(string s)
    {
        if (Debug) Console.Error.WriteLine("[debug] " + s);
    }

    private static Regex CompanyMentionRegex() => CompanyMentionRegexPattern;
    /// <summary>
    /// Words of four or more letters; each is then tested as a mention of our company.
    /// </summary>
    private static readonly Regex CompanyMentionRegexPattern = new(@"\b[\p{L}!]{4,}\b", RegexOptions.CultureInvariant);

    private static Regex QuotedTermRegex() => QuotedTermRegexPattern;
    /// <summary>
    /// A 2 to 40 character term between quotation marks, guillemets or parentheses, matched lazily
    /// so the nearest closing mark ends it.
    /// </summary>
    private static readonly Regex QuotedTermRegexPattern = new(@"[“""«„(]\s*(?<t>[^“”""«»„()]{2,40}?)\s*[”""»)]", RegexOptions.CultureInvariant);

    private static Regex IbanRegex() => IbanRegexPattern;
    /// <summary>
    /// Two uppercase letters, two digits, three to seven groups of four with optional single
    /// spaces, and an optional short tail.
    /// </summary>
    private static readonly Regex IbanRegexPattern = new(@"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?\b");
    private static Regex TaxIdRegex() => TaxIdRegexPattern;
    /// <summary>
    /// A label, up to 12 other characters, then an optional two-letter prefix and 6 to 20 digits,
    /// spaces or hyphens ending in a digit; IgnoreCase also lets the prefix be lower-case.
    /// </summary>
    private static readonly Regex TaxIdRegexPattern = new(@"\b(?:NIP|VAT(?:\s?ID)?|TIN|EDRPOU|ЄДРПОУ|ЕДРПОУ|ІПН|ИНН|REGON|KRS|USt-IdNr|Company number|Reg(?:istration)?\.? (?:No|number))\b[^0-9A-Z]{0,12}(?<d>[A-Z]{0,2}[\d\s\-]{6,20}\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // ------------------------------------------------------------------ columns

    private static void AssignColumns(List<Slot> slots)
    {
        var page = slots[0].Page;
        var pw = page.Info.ViewWidth;
        var clusters = new List<List<Slot>>();
        // Slots join the first row whose mean RefY is within 30: with 500, 520, 545 the 520 joins
        // (mean 510) but 545 is 35 away and starts a new row.
        foreach (var s in slots.OrderBy(s => s.RefY))
        {
            var owner = clusters.FirstOrDefault(r => Math.Abs(r.Average(x => x.RefY) - s.RefY) < 30);
            if (owner is null) clusters.Add([s]);
            else owner.Add(s);
        }

        foreach (var row in clusters)
        {
            var ordered = row.OrderBy(s => s.Span.CenterX).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                var s = ordered[i];
                // The outer edges of a row extend 60 beyond the span, clamped to the page.
                double left = i == 0 ? Math.Max(0, s.Span.X - 60) : Boundary(ordered[i - 1], s);
                double right = i == ordered.Count - 1 ? Math.Min(pw, s.Span.Right + 60) : Boundary(s, ordered[i + 1]);
                // Columns span the full page height; only the horizontal bounds matter.
                s.Column = ViewRect.FromEdges(left, 0, right, page.Info.ViewHeight);
            }
        }
    }

    /// <summary>
    /// Where two slots' columns meet: midway across the gap between their spans, or midway between
    /// their centres when the spans overlap.
    /// </summary>
    private static double Boundary(Slot a, Slot b)
    {
        // Spans 100–250 and 300–450 meet at 275.
        if (a.Span.Right <= b.Span.X) return (a.Span.Right + b.Span.X) / 2;
        return (a.Span.CenterX + b.Span.CenterX) / 2;
    }

    /// <summary>
    /// Is the segment's centre inside the column, or does most of the segment overlap it?
    /// </summary>
    private static bool InColumn(Segment s, ViewRect column) =>
        (s.Box.CenterX >= column.X && s.Box.CenterX <= column.Right)
        || s.Box.HorizontalOverlap(column) >= 0.6 * s.Box.Width;

    // ------------------------------------------------------------------ text

    /// <summary>
    /// Everything that plausibly belongs to this signature within its column: up to eight lines above
    /// and four below, stopping at a blank gap or at a line spanning most of the page.
    /// </summary>
    private void CollectBlock(Slot s)
    {
        var page = s.Page;
        // At least 50, so a narrow or empty content area does not make every line count as
        // page-wide.
        var pageWidth = Math.Max(50, page.ContentRight - page.ContentLeft);
        // The slot's own near segments are kept out of its block.
        var exclude = new HashSet<Segment>(s.NearSegments);

        // Runs start from the slot's own labels and line.
        var topBase = s.NearSegments.Count > 0
            ? Math.Min(s.NearSegments.Min(x => x.Baseline), s.LineY)
            : s.Kind == SlotKind.FormField ? s.Anchor.Y : s.LineY;
        // A form field without nearby text uses its box edges as the starting points.
        var bottomBase = s.NearSegments.Count > 0
            ? Math.Max(s.NearSegments.Max(x => x.Baseline), s.LineY)
            : s.Kind == SlotKind.FormField ? s.Anchor.Bottom : s.LineY;

        int rank = 0;
        // The top edge of the lines accepted so far; gaps are measured from it.
        double floor = topBase;
        foreach (var seg in page.Segments
            .Where(x => !exclude.Contains(x) && x.Baseline < topBase - 0.6 * x.Size
                     && topBase - x.Baseline < 220 && InColumn(x, s.Column))
            .OrderByDescending(x => x.Baseline))
        {
            // With floor 400, a line at baseline 340 and size 10 leaves a 50 gap and ends the run.
            if (floor - seg.Baseline - seg.Size > 45) break;                // blank gap
            if (seg.Box.Width > 0.75 * pageWidth)
            {
                // The last line taken is dropped when it ends with a period and sits within 1.6
                // line sizes under the wide line.
                if (s.Block.Count > 0 && !s.Block[^1].Up
                    && s.Block[^1].Seg.Baseline - seg.Baseline < 1.6 * seg.Size
                    && s.Block[^1].Seg.Text.TrimEnd().EndsWith('.'))
                    s.Block.RemoveAt(s.Block.Count - 1);                    // a sentence ending right under a wide line belongs to it
                break;
            }
            // Up is false for lines above the slot and true for lines below; rank 0 is nearest.
            s.Block.Add((seg, rank++, false));
            floor = Math.Min(floor, seg.Baseline);
            if (rank >= 8) break;
        }

        rank = 0;
        floor = bottomBase;
        foreach (var seg in page.Segments
            .Where(x => !exclude.Contains(x) && x.Baseline > bottomBase + 0.6 * x.Size
                     && x.Baseline - bottomBase < 80 && InColumn(x, s.Column))
            .OrderBy(x => x.Baseline))
        {
            // Below the slot a gap of 30 ends the run, and a wide line ends it without removing
            // anything.
            if (seg.Baseline - floor - seg.Size > 30) break;
            if (seg.Box.Width > 0.75 * pageWidth) break;
            s.Block.Add((seg, rank++, true));
            floor = Math.Max(floor, seg.Baseline);
            if (rank >= 4) break;
        }
    }

    private void Evaluate(Slot s, Side mySide)
    {
        // The slot's own labels weigh 1.0 and are treated as near text.
        var direct = new List<(string Text, string Where)> { (s.Left, Localizer.WhereAtLine), (s.Right, Localizer.WhereAtLine), (s.Above, Localizer.WhereAbove), (s.Below, Localizer.WhereBelow) };
        if (s.FieldName is { } fn) direct.Add((fn, Localizer.WhereFieldName));

        foreach (var (text, where) in direct)
        {
            var t = text.Replace("_", " ").Trim();
            if (t.Length > 0) Weigh(s, t, w: 1.0, where, mySide, isNear: true);
        }

        for (int i = 0; i < s.Block.Count; i++)
        {
            var (seg, rank, up) = s.Block[i];
            // Nearer lines weigh more.
            var w = up ? (rank < 2 ? 1.0 : 0.6) : (rank < 3 ? 0.9 : 0.6);
            var t = seg.Text.Replace("_", " ").Trim();
            Weigh(s, t, w, up ? Localizer.WhereBelow : Localizer.WhereBlockAbove, mySide, isNear: false);

            // The line that follows in reading order is rank - 1, one step closer to the slot.
            if (Vocabulary.OnBehalfRegex().Match(t) is { Success: true } m
                && m.Groups["who"].Value.Trim().Length == 0 && !up)
            {
                // "on behalf of:" on its own line names the party on the NEXT line.
                var next = s.Block.Where(b => !b.Up && b.Rank == rank - 1).Select(b => b.Seg.Text.Trim()).FirstOrDefault();
                if (next is not null) OnBehalf(s, next, w);
            }
        }

        // Cap both scores.
        s.Me = Math.Min(s.Me, 2.5);
        // The 2.5 cap keeps one heavily repeated name from swamping the other score in Decide's
        // margins.
        s.Other = Math.Min(s.Other, 2.5);
    }

    private void Weigh(Slot s, string text, double w, string where, Side mySide, bool isNear)
    {
        // A known person adds 1.0×w when it is the signatory and 0.5×w for a colleague, whose
        // first match becomes Teammate and makes Decide hand the slot to them unless the signatory
        // is also named.
        if (_identity.Person(text) is { } person)
        {
            if (_identity.IsSignatory(person))
            {
                s.Me += 1.0 * w;
                s.SignatoryNamed = true;
                AddReason(s, Localizer.ReasonSignatory(where, person.Name));
            }
            else
            {
                s.Teammate ??= person;
                s.Me += 0.5 * w;
                AddReason(s, Localizer.ReasonColleague(where, person.Name));
            }
        }
        else if (Vocabulary.AsPersonName(text, isNear) is { } other && !_identity.IsCompany(text))
        {
            // Only count someone else's name where names are expected: a standalone label segment.
            // A paragraph that happens to mention another person is not the signatory of anything.
            if (isNear || LooksLikeNameLine(text))
            {
                // Someone else's name adds 0.7×w, keeping the first name found.
                s.Other += 0.7 * w;
                s.OtherName ??= other;
                AddReason(s, Localizer.ReasonOtherPerson(where, other));
            }
        }

        if (_identity.CompanyEvidence(text) is { } evidence)
        {
            // Company evidence adds 0.8×w independently of any person match on the same text.
            s.Me += 0.8 * w;
            AddReason(s, Localizer.ReasonOurCompany(where, evidence));
        }

        // An inline "on behalf of X" names the party directly; the empty form is handled in
        // Evaluate.
        if (Vocabulary.OnBehalfRegex().Match(text) is { Success: true } m && m.Groups["who"].Value.Trim().Length > 0)
            OnBehalf(s, m.Groups["who"].Value.Trim(), w);

        // Role words only count on short lines, and only once our side is known.
        if (text.Length <= 60 && mySide != Side.Unknown)
        foreach (var (side, role) in Vocabulary.Roles(text))
        {
            if (side == mySide)
            {
                // Role words add 0.6×w to whichever side they belong to.
                s.Me += 0.6 * w; // modest: a bare role word is weaker than a name
                AddReason(s, Localizer.ReasonOurRole(where, role));
            }
            else
            {
                s.Other += 0.6 * w;
                AddReason(s, Localizer.ReasonOtherRole(where, role));
            }
        }
    }

    private void OnBehalf(Slot s, string who, double w)
    {
        // Acting on behalf of our own company is not evidence for the other side.
        if (_identity.IsCompany(who)) return;
        s.Other += 0.7 * w;
        // Only the first such party is kept, with trailing punctuation trimmed.
        s.OtherCompany ??= who.TrimEnd(':', ',', ';').Trim();
        AddReason(s, Localizer.ReasonOnBehalfOf(s.OtherCompany));
    }

    /// <summary>
    /// A name line starts with a name label in one of the listed languages, or consists of a person
    /// name alone.
    /// </summary>
    private static bool LooksLikeNameLine(string text) =>
        Regex.IsMatch(text, @"^\s*(name|imię|піб|ім'я|фио|имя|nazwisko)\b", RegexOptions.IgnoreCase)
        || Vocabulary.AsPersonName(text, false) == text.Trim();

    private static void AddReason(Slot s, string r)
    {
        // Reasons are deduplicated, so a repeated label adds score but only one reason.
        if (!s.Reasons.Contains(r)) s.Reasons.Add(r);
    }
}
