using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;

namespace TalreRia.Core.Conversion;

public static partial class DocxToHtml
{
    /// <summary>
    /// Opens the DOCX package as a zip archive and hands it to a Converter, which builds the whole
    /// HTML string in one Run call. The archive is disposed when Convert returns, so every part and
    /// image must be read inside Run. Malformed XML in any part that is loaded throws out of this
    /// method.
    /// </summary>
    public static string Convert(string docxPath)
    {
        using var zip = ZipFile.OpenRead(docxPath);
        return new Converter(zip).Run();
    }

    /// <summary>
    /// These are XML namespaces. W covers body, styles and numbering elements, and R covers
    /// relationship ids on references and images. A is DrawingML, used for theme fonts and the
    /// image blip, and WP supplies the drawing extent. Rel is used for the package .rels file, and
    /// V for VML image data inside w:pict.
    /// </summary>
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace V = "urn:schemas-microsoft-com:vml";

    sealed partial class Converter
    {
        readonly ZipArchive _zip;
        readonly XElement _body;
        readonly XElement? _defRPr, _defPPr;
        /// <summary>
        /// Maps each styleId to its w:style element. If two styles share an id, the later one
        /// replaces the earlier.
        /// </summary>
        readonly Dictionary<string, XElement> _styles = new();
        readonly string? _defaultParaStyle, _defaultTableStyle;
        /// <summary>
        /// Maps a relationship id to a zip entry path, already resolved against word/.
        /// </summary>
        readonly Dictionary<string, string> _rels = new();
        /// <summary>
        /// Maps a numId to the abstractNum element it points at.
        /// </summary>
        readonly Dictionary<string, XElement> _nums = new();
        /// <summary>
        /// Maps an abstractNumId to nine level counters, where -1 means the level has not started
        /// since its parent last advanced.
        /// </summary>
        readonly Dictionary<string, int[]> _counters = new();
        /// <summary>
        /// Fallback theme fonts, replaced by the latin typefaces from theme1.xml when that part
        /// exists.
        /// </summary>
        readonly string _minorFont = "Calibri", _majorFont = "Calibri Light";
        readonly StringBuilder _html = new();
        /// <summary>
        /// Text box contents found while rendering a paragraph's runs; Paragraph renders them right
        /// after the paragraph closes.
        /// </summary>
        readonly List<XElement> _pendingBoxes = new();

        public Converter(ZipArchive zip)
        {
            _zip = zip;
            // document.xml is the only required part; the styles, rels, numbering and theme parts
            // below are optional, and when one is missing its defaults stay in place.
            var doc = Load("word/document.xml") ?? throw new InvalidDataException("no word/document.xml: not a DOCX file");
            _body = doc.Root!.Element(W + "body") ?? throw new InvalidDataException("empty document");

            var styles = Load("word/styles.xml")?.Root;
            if (styles != null)
            {
                // The docDefaults run and paragraph properties form the bottom of every run and
                // paragraph property chain.
                _defRPr = styles.Element(W + "docDefaults")?.Element(W + "rPrDefault")?.Element(W + "rPr");
                _defPPr = styles.Element(W + "docDefaults")?.Element(W + "pPrDefault")?.Element(W + "pPr");
                foreach (var s in styles.Elements(W + "style"))
                {
                    var id = (string?)s.Attribute(W + "styleId");
                    if (id == null) continue;
                    _styles[id] = s;
                    // A style counts as the default when w:default is "1" or "true". If several
                    // styles of the same type are marked as default, the last one read wins.
                    if (s.Attribute(W + "default")?.Value is "1" or "true")
                    {
                        var type = (string?)s.Attribute(W + "type");
                        if (type == "paragraph") _defaultParaStyle = id;
                        if (type == "table") _defaultTableStyle = id;
                    }
                }
            }

            var rels = Load("word/_rels/document.xml.rels")?.Root;
            if (rels != null)
                foreach (var r in rels.Elements(Rel + "Relationship"))
                {
                    var id = (string?)r.Attribute("Id");
                    var target = (string?)r.Attribute("Target");
                    // A target is relative to word/, or absolute from the package root.
                    if (id != null && target != null) _rels[id] = target.StartsWith('/') ? target.TrimStart('/') : "word/" + target;
                }

            var numbering = Load("word/numbering.xml")?.Root;
            if (numbering != null)
            {
                // Indexes abstractNum definitions by their id. ToDictionary throws if two of them
                // share an id or if one has no id.
                var abstracts = numbering.Elements(W + "abstractNum").ToDictionary(a => (string?)a.Attribute(W + "abstractNumId")!, a => a);
                foreach (var num in numbering.Elements(W + "num"))
                {
                    var id = (string?)num.Attribute(W + "numId");
                    var aid = (string?)num.Element(W + "abstractNumId")?.Attribute(W + "val");
                    // A num whose abstractNumId is unknown is dropped, so paragraphs that refer to
                    // it get no list label.
                    if (id != null && aid != null && abstracts.TryGetValue(aid, out var abs)) _nums[id] = abs;
                }
            }

            var theme = Load("word/theme/theme1.xml")?.Root;
            if (theme != null)
            {
                // Only the first fontScheme is read; a missing minor or major latin typeface keeps
                // the Calibri default.
                var fontScheme = theme.Descendants(A + "fontScheme").FirstOrDefault();
                _minorFont = (string?)fontScheme?.Element(A + "minorFont")?.Element(A + "latin")?.Attribute("typeface") ?? _minorFont;
                _majorFont = (string?)fontScheme?.Element(A + "majorFont")?.Element(A + "latin")?.Attribute("typeface") ?? _majorFont;
            }
        }

        /// <summary>
        /// Returns null when the package has no entry with this name, which lets callers treat
        /// optional parts as absent.
        /// </summary>
        XDocument? Load(string name)
        {
            var entry = _zip.GetEntry(name);
            if (entry == null) return null;
            using var s = entry.Open();
            return XDocument.Load(s);
        }

        public string Run()
        {
            // Uses the body's direct sectPr, which describes the final section, and otherwise the
            // last sectPr nested anywhere in the body.
            var sect = _body.Element(W + "sectPr") ?? _body.Descendants(W + "sectPr").LastOrDefault();
            // page geometry: twentieths of a point are divided by 20
            double pageW = 595.3, pageH = 841.9, mt = 56.7, mr = 42.5, mb = 56.7, ml = 85.0;
            var pgSz = sect?.Element(W + "pgSz");
            // Tw divides its fallback by 20, so the point defaults are multiplied by 20 first and
            // come back unchanged. For example, w="11906" gives 595.3pt.
            if (pgSz != null) { pageW = Tw(pgSz, "w", pageW * 20); pageH = Tw(pgSz, "h", pageH * 20); }
            var pgMar = sect?.Element(W + "pgMar");
            if (pgMar != null) { mt = Tw(pgMar, "top", mt * 20); mr = Tw(pgMar, "right", mr * 20); mb = Tw(pgMar, "bottom", mb * 20); ml = Tw(pgMar, "left", ml * 20); }

            // Run properties of the default paragraph style on top of docDefaults; they set the
            // body font and size and serve as the header fallback.
            var baseProps = MergeRun(null, StyleChain(_defaultParaStyle, "rPr"));
            // The Content-Security-Policy blocks every external load: images may only be data:
            // URIs, and only inline styles apply, which matches how Image embeds pictures.
            _html.Append("<!doctype html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'\"><style>");
            // 708 twips gives 35.4pt, the same value used directly when there is no pgMar.
            double headerDist = pgMar != null ? Tw(pgMar, "header", 708) : 35.4;
            double footerDist = pgMar != null ? Tw(pgMar, "footer", 708) : 35.4;
            // Top and bottom margins are used by magnitude, so a negative value still gives a
            // positive CSS margin.
            _html.Append(Inv($"@page {{ size: {pageW:0.##}pt {pageH:0.##}pt; margin: {Math.Abs(mt):0.##}pt {mr:0.##}pt {Math.Abs(mb):0.##}pt {ml:0.##}pt;"));
            // running header/footer as page margin boxes
            _html.Append(HeaderFooterBoxes(sect, "default", headerDist, footerDist, Math.Abs(mt), Math.Abs(mb), false)).Append('}');
            // With titlePg on, a separate :first page rule gets the "first" header and footer. Its
            // empty slots emit content:none so the default boxes do not show on page one.
            var titlePg = sect?.Element(W + "titlePg");
            if (titlePg != null && On(titlePg))
                _html.Append("@page :first {").Append(HeaderFooterBoxes(sect, "first", headerDist, footerDist, Math.Abs(mt), Math.Abs(mb), true)).Append('}');
            _html.Append($"body {{ margin:0; font-family:{FontCss(baseProps.Font)}; font-size:{Pt(baseProps.Size)}; color:#000; " +
                "-webkit-print-color-adjust:exact; print-color-adjust:exact; }");
            // pre-wrap keeps runs of spaces and the tab characters that Run writes, and tab-size
            // spaces tabs 36pt apart.
            _html.Append("p { margin:0; white-space:pre-wrap; tab-size:36pt; -moz-tab-size:36pt; overflow-wrap:break-word; }");
            _html.Append("table { border-collapse:collapse; } td { vertical-align:top; padding:0 5.4pt; } img { vertical-align:baseline; }");
            // An empty div that forces a page break in print; Paragraph and Run insert it for page
            // breaks.
            _html.Append(".pb { break-after:page; page-break-after:always; height:0; }");
            _html.Append("</style></head><body>");
            Block(_body);
            _html.Append("</body></html>");
            return _html.ToString();
        }

        string HeaderFooterBoxes(XElement? sect, string type, double headerDist, double footerDist, double top, double bottom, bool firstPage)
        {
            StringBuilder sb = new();
            var parts = (header: (el: "header", pad: "top"), footer: (el: "footer", pad: "bottom"));
            foreach (var part in new[] { parts.header, parts.footer })
            {
                // Looks up the headerReference or footerReference whose w:type matches, then
                // resolves its r:id through _rels to a part name.
                var rel = sect?.Elements(W + part.el + "Reference").FirstOrDefault(r => (string?)r.Attribute(W + "type") == type)?.Attribute(R + "id")?.Value;
                XElement? partRoot = rel != null && _rels.TryGetValue(rel, out var partName) ? Load(partName)?.Root : null;
                // Lines whose segments are all empty are dropped.
                var lines = (partRoot?.Elements(W + "p").Select(p => HeaderLine(p)).Where(l => l.Segments.Any(s => s.Length > 0)) ?? []).ToList();
                string[] aligns = ["left", "center", "right"];
                for (int col = 0; col < 3; col++)
                {
                    var content = new List<string>();
                    RunProps? firstProps = null;
                    foreach (var l in lines)
                    {
                        // A single-segment line is placed by its paragraph alignment. Otherwise
                        // segments fill left, centre and right in order: "A\tB" gives
                        // ["A","B",""], and a fourth segment is dropped.
                        var slots = l.Segments.Count == 1 ? Slot(l.Align, l.Segments[0]) : l.Segments.Concat(["", ""]).Take(3).ToArray();
                        if (slots[col].Length != 0)
                        {
                            content.Add(slots[col]);
                            firstProps ??= l.Props;
                        }
                    }
                    var pseudo = "@" + part.pad + "-" + aligns[col];
                    if (content.Count == 0){ if (firstPage) sb.Append(pseudo).Append("{content:none}"); continue; }
                    // The whole box takes the style of the first line that contributes to this
                    // column.
                    var rp = firstProps ?? Base;
                    // Line height is estimated as 1.3 times the font size.
                    var lineH = rp.Size * 1.3;
                    double offset = part.pad == "top" ? headerDist : footerDist;
                    // The padding is the header or footer distance, clamped so the lines still fit
                    // inside the margin. With a 56.7pt margin and 11pt text, lineH is 14.3: one
                    // line allows up to 42.4, so the pad stays 35.4, while two lines cap it at
                    // 28.1.
                    double pad = Math.Clamp(offset, 0, Math.Max(0, (part.pad == "top" ? top : bottom) - lineH * content.Count));
                    // The content entries are already CSS tokens: quoted strings from CssString or
                    // counter() calls.
                    sb.Append(pseudo).Append('{')
                      .Append("content:").Append(string.Join(" \"\\A\" ", content)).Append(';')
                      .Append("white-space:pre;").Append(RunCss(rp))
                      .Append(Inv($"vertical-align:{part.pad};padding-{part.pad}:{pad:0.##}pt;"))
                      .Append(aligns[col] == "left" ? "text-align:left;" : aligns[col] == "right" ? "text-align:right;" : "text-align:center;")
                      .Append('}');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Places a lone segment in the left, centre or right slot by alignment; any other
        /// alignment, such as justify, goes left.
        /// </summary>
        static string[] Slot(string align, string seg) => align switch { "center" => ["", seg, ""], "right" => ["", "", seg], _ => [seg, "", ""] };

        /// <summary>
        /// Walks the runs and simple fields of one header paragraph, producing segments of CSS
        /// content tokens split at tabs. PAGE becomes counter(page), while NUMPAGES and
        /// SECTIONPAGES become counter(pages). For complex fields, instrText between begin and
        /// separate is collected; after a page-field separate, the cached result is skipped until
        /// end. For other fields, the result text is kept.
        /// </summary>
        HeaderLineInfo HeaderLine(XElement p)
        {
            var pp = ParaPropsOf(p);
            var styleId = (string?)p.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val") ?? _defaultParaStyle;
            var dRun = MergeRun(null, StyleChain(styleId, "rPr"));
            RunProps? firstProps = null;
            var segments = new List<string>();
            var current = new StringBuilder();
            var text = new StringBuilder();
            // Turns pending literal text into one quoted CSS string, separated by a space from the
            // tokens before it.
            void FlushText() { if (text.Length == 0){ return; } current.Append(current.Length > 0 ? " " : "").Append(CssString(text.ToString())); text.Clear(); }
            // Only the first word of the instruction matters, upper-cased: "PAGE \* MERGEFORMAT"
            // gives PAGE. Other keywords add nothing.
            void Counter(string instr) { var kw = instr.Trim().Split(' ', 2)[0].ToUpperInvariant(); if (kw is not ("PAGE" or "NUMPAGES" or "SECTIONPAGES")){ return; } FlushText(); current.Append(current.Length > 0 ? " " : "").Append(kw == "PAGE" ? "counter(page)" : "counter(pages)"); }
            void NextSegment() { FlushText(); segments.Add(current.ToString()); current.Clear(); }
            string? instr = null;
            bool inField = false;
            // Descendants come in document order, so runs inside hyperlinks or content controls
            // are included.
            foreach (var r in p.Descendants().Where(e => e.Name == W + "r" || e.Name == W + "fldSimple"))
            {
                // A simple page field becomes a counter; any other simple field contributes its
                // result text. Runs inside fldSimple are then skipped so that text is not added
                // twice.
                if (r.Name == W + "fldSimple") { var ins = (string?)r.Attribute(W + "instr") ?? ""; var kw = ins.Trim().Split(' ', 2)[0].ToUpperInvariant(); if (kw is "PAGE" or "NUMPAGES" or "SECTIONPAGES"){ Counter(ins); }else{ text.Append(string.Concat(r.Descendants(W + "t").Select(t => t.Value))); } continue; }
                if (r.Ancestors(W + "fldSimple").Any()){ continue; }
                // Precedence is paragraph style run properties, then the run's character style
                // chain, then its direct rPr.
                var props = ApplyRun(MergeRun(dRun, StyleChain((string?)r.Element(W + "rPr")?.Element(W + "rStyle")?.Attribute(W + "val"), "rPr")), r.Element(W + "rPr"));
                foreach (var el in r.Elements())
                {
                    // A field whose end arrives while instr is still set, with no separate seen,
                    // goes to Counter, which ignores keywords that are not page fields.
                    if (el.Name == W + "fldChar") { var charType = (string?)el.Attribute(W + "fldCharType"); if (charType == "begin"){ instr = ""; }else if (charType == "separate"){ var kw = (instr ?? "").Trim().Split(' ', 2)[0].ToUpperInvariant(); inField = kw is "PAGE" or "NUMPAGES" or "SECTIONPAGES"; if (inField){ Counter(instr!); } instr = null; }else if (charType == "end"){ if (instr != null){ Counter(instr); } instr = null; inField = false; } continue; }
                    if (el.Name == W + "instrText" && instr != null){ instr += el.Value; continue; }
                    // Skips instruction text, the cached result of a page field, and hidden runs.
                    if (inField || instr != null || props.Hidden){ continue; }
                    if (el.Name == W + "t") { text.Append(props.Caps ? el.Value.ToUpperInvariant() : el.Value); firstProps ??= props; }
                    else if (el.Name == W + "tab") { NextSegment(); }
                }
            }
            // Closes the last segment, then trims trailing empty ones while keeping at least one.
            // "Title\t" ends as one segment, which is then placed by alignment.
            NextSegment();
            while (segments.Count > 1 && segments[^1].Length == 0){ segments.RemoveAt(segments.Count - 1); }
            // If no visible text was found, the paragraph style run properties are used.
            return new HeaderLineInfo(segments, pp.Align, firstProps ?? dRun);
        }

        /// <summary>
        /// Wraps text as a CSS string. Quotes, backslashes, angle brackets and control characters
        /// become hex escapes followed by a space, so '"' becomes \22 and a tab becomes \9.
        /// </summary>
        static string CssString(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var ch in s) { if (ch is '\t' or '\n' or '\r' or '"' or '<' or '>' or '\\' || ch < ' '){ sb.Append('\\').Append(((int)ch).ToString("X", CultureInfo.InvariantCulture)).Append(' '); } else sb.Append(ch); }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Renders paragraphs and tables in order and recurses into content controls, customXml and
        /// inserted revisions. Other children, such as sectPr or deleted revisions, produce
        /// nothing.
        /// </summary>
        void Block(XElement container)
        {
            foreach (var el in container.Elements())
            {
                if (el.Name == W + "p") Paragraph(el);
                else if (el.Name == W + "tbl") Table(el);
                else if (el.Name == W + "sdt") Block(el.Element(W + "sdtContent") ?? el);
                else if (el.Name == W + "customXml" || el.Name == W + "ins") Block(el);
            }
        }

        /// <summary>
        /// Hard-coded run defaults: the minor theme font at 11pt with every flag off. A new record
        /// is built on each access.
        /// </summary>
        RunProps Base => new(_minorFont, 11, false, false, false, false, null, false, null, null, false);

        /// <summary>
        /// Follows basedOn from styleId to the root style, inserting each style's part at the front
        /// so the list runs root-first. Applying the list in order then lets derived styles
        /// override: Heading1 based on Normal gives [Normal, Heading1]. seen stops basedOn cycles,
        /// and an unknown id ends the chain.
        /// </summary>
        List<XElement> StyleChain(string? styleId, string part)
        {
            var chain = new List<XElement>();
            var seen = new HashSet<string>();
            while (styleId != null && seen.Add(styleId) && _styles.TryGetValue(styleId, out var s))
            {
                var props = s.Element(W + part);
                if (props != null) chain.Insert(0, props);
                styleId = (string?)s.Element(W + "basedOn")?.Attribute(W + "val");
            }
            return chain;
        }

        RunProps MergeRun(RunProps? start, IEnumerable<XElement> rPrs)
        {
            // With no start value, begins from Base overlaid with docDefaults.
            var p = start ?? ApplyRun(Base, _defRPr);
            foreach (var r in rPrs) p = ApplyRun(p, r);
            return p;
        }

        // applies one run-properties element onto the inherited values; what it does not name stays as inherited
        RunProps ApplyRun(RunProps p, XElement? rPr)
        {
            if (rPr == null) return p;
            var fonts = rPr.Element(W + "rFonts");
            if (fonts != null)
            {
                // A theme font (asciiTheme "minorHAnsi", "majorAscii", ...) wins over the explicit name.
                var theme = (string?)fonts.Attribute(W + "asciiTheme") ?? (string?)fonts.Attribute(W + "hAnsiTheme");
                var font = theme != null ? (theme.StartsWith("major", StringComparison.Ordinal) ? _majorFont : _minorFont)
                    : (string?)fonts.Attribute(W + "ascii") ?? (string?)fonts.Attribute(W + "hAnsi");
                if (font != null) p = p with { Font = font };
            }
            // Size is in half-points, so 24 gives 12pt.
            var sz = (string?)rPr.Element(W + "sz")?.Attribute(W + "val");
            // A value that does not parse leaves the inherited size.
            if (sz != null && double.TryParse(sz, NumberStyles.Float, CultureInfo.InvariantCulture, out var half)) p = p with { Size = half / 2 };
            if (rPr.Element(W + "b") is { } b) p = p with { Bold = On(b) };
            if (rPr.Element(W + "i") is { } i) p = p with { Italic = On(i) };
            // A w:u with no val counts as underlined; only "none" turns underline off.
            if (rPr.Element(W + "u") is { } u) p = p with { Underline = (string?)u.Attribute(W + "val") != "none" };
            // w:strike is checked before w:dstrike, and both map to a single line-through.
            if ((rPr.Element(W + "strike") ?? rPr.Element(W + "dstrike")) is { } st) p = p with { Strike = On(st) };
            // "auto" gives null: the default text colour.
            if (rPr.Element(W + "color") is { } c) p = p with { Color = Hex((string?)c.Attribute(W + "val")) };
            if (rPr.Element(W + "caps") is { } caps) p = p with { Caps = On(caps) };
            var va = (string?)rPr.Element(W + "vertAlign")?.Attribute(W + "val");
            // Any other vertAlign value, such as baseline, resets to normal position.
            if (va != null) p = p with { VertAlign = va is "superscript" or "subscript" ? va : null };
            var hl = (string?)rPr.Element(W + "highlight")?.Attribute(W + "val");
            // Word's fixed highlight palette; "none" gives no background.
            if (hl != null) p = p with { Highlight = hl switch
            {
                "black" => "#000000", "blue" => "#0000FF", "cyan" => "#00FFFF", "green" => "#00FF00",
                "magenta" => "#FF00FF", "red" => "#FF0000", "yellow" => "#FFFF00", "white" => "#FFFFFF",
                "darkBlue" => "#000080", "darkCyan" => "#008080", "darkGreen" => "#008000", "darkMagenta" => "#800080",
                "darkRed" => "#800000", "darkYellow" => "#808000", "darkGray" => "#808080", "lightGray" => "#C0C0C0",
                _ => null,
            } };
            // vanish marks hidden text; Run skips such runs and HeaderLine skips their text.
            if (rPr.Element(W + "vanish") is { } vanish) p = p with { Hidden = On(vanish) };
            return p;
        }

        // a Word colour "RRGGBB" as CSS "#RRGGBB"; null for "auto" or anything that is not six hex digits
        static string? Hex(string? v) => v is { Length: 6 } && v.All(Uri.IsHexDigit) ? "#" + v.ToUpperInvariant() : null;

        // returns true if a toggle element like w:b is switched on (val absent, 1, true or on counts as on)
        static bool On(XElement? e) => e != null && (string?)e.Attribute(W + "val") is null or "1" or "true" or "on";

        /// <summary>
        /// Layers docDefaults pPr, the style chain root-first and direct pPr, in that order. Each
        /// layer overrides only the properties it names, starting from left alignment with zero
        /// indents and spacing. Values are in points.
        /// </summary>
        ParaProps ParaPropsOf(XElement p)
        {
            var pPr = p.Element(W + "pPr");
            var styleId = (string?)pPr?.Element(W + "pStyle")?.Attribute(W + "val") ?? _defaultParaStyle;
            var chain = new List<XElement>();
            if (_defPPr != null) chain.Add(_defPPr);
            chain.AddRange(StyleChain(styleId, "pPr"));
            if (pPr != null) chain.Add(pPr);
            var pp = new ParaProps("left", 0, 0, 0, 0, 0, null, null, false, null, 0, null);
            foreach (var el in chain)
            {
                var jc = (string?)el.Element(W + "jc")?.Attribute(W + "val");
                // "start" and unknown values become left, "end" becomes right, and "both" or
                // "distribute" become justify.
                if (jc != null) pp = pp with { Align = jc switch { "center" => "center", "right" or "end" => "right", "both" or "distribute" => "justify", _ => "left" } };
                var ind = el.Element(W + "ind");
                if (ind != null)
                {
                    // TwAny keeps the inherited value when neither the physical nor the logical
                    // attribute is present.
                    pp = pp with
                    {
                        Left = TwAny(ind, pp.Left, "left", "start"),
                        Right = TwAny(ind, pp.Right, "right", "end"),
                    };
                    if (ind.Attribute(W + "firstLine") != null) pp = pp with { FirstLine = Tw(ind, "firstLine", 0) };
                    // hanging is read after firstLine, so it wins when both are set, and it is
                    // stored negative: hanging="360" gives -18pt.
                    if (ind.Attribute(W + "hanging") != null) pp = pp with { FirstLine = -Tw(ind, "hanging", 0) };
                }
                var sp = el.Element(W + "spacing");
                if (sp != null)
                {
                    if (sp.Attribute(W + "before") != null) pp = pp with { Before = Tw(sp, "before", 0) };
                    if (sp.Attribute(W + "after") != null) pp = pp with { After = Tw(sp, "after", 0) };
                    var line = (string?)sp.Attribute(W + "line");
                    if (line != null && double.TryParse(line, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var lv))
                    {
                        var rule = (string?)sp.Attribute(W + "lineRule") ?? "auto";
                        // Auto spacing is in 240ths of a line, so 276 gives 1.15. Other rules,
                        // exact or atLeast, are twips used as an exact height, so 240 gives 12pt.
                        pp = rule == "auto" ? pp with { LineMult = lv / 240.0, LineExact = null } : pp with { LineExact = lv / 20.0, LineMult = null };
                    }
                }
                var pbb = el.Element(W + "pageBreakBefore");
                if (pbb != null) pp = pp with { PageBreakBefore = On(pbb) };
                var num = el.Element(W + "numPr");
                if (num != null)
                {
                    var numId = (string?)num.Element(W + "numId")?.Attribute(W + "val");
                    var ilvl = (int?)num.Element(W + "ilvl")?.Attribute(W + "val") ?? 0;
                    // numId "0" cancels numbering inherited from a style, a missing numId keeps
                    // the inherited one, and a missing ilvl resets the level to 0.
                    pp = pp with { NumId = numId == "0" ? null : numId ?? pp.NumId, Level = ilvl };
                }
                var shd = (string?)el.Element(W + "shd")?.Attribute(W + "fill");
                // A fill of "auto" or anything that is not six hex digits leaves the shading
                // unchanged.
                if (shd != null) { var hex = Hex(shd); if (hex != null) pp = pp with { Shading = hex }; }
            }
            return pp;
        }

        void Paragraph(XElement p)
        {
            var pp = ParaPropsOf(p);
            var pPr = p.Element(W + "pPr");
            var styleId = (string?)pPr?.Element(W + "pStyle")?.Attribute(W + "val") ?? _defaultParaStyle;
            // paraRun is the base for the text runs. markRun adds the paragraph-mark rPr and only
            // sets the p font, which decides the height of an empty line.
            var paraRun = MergeRun(null, StyleChain(styleId, "rPr"));
            var markRun = ApplyRun(paraRun, pPr?.Element(W + "rPr")); // mark for empty paragraphs
            // numbering label: computed from the numbering structure and previous paragraphs
            string? label = null;
            XElement? listLevel = null;
            if (pp.NumId != null && _nums.TryGetValue(pp.NumId, out var abs))
            {
                listLevel = abs.Elements(W + "lvl").FirstOrDefault(l => (int?)l.Attribute(W + "ilvl") == pp.Level);
                // NumberLabel advances the counters, so it runs once per numbered paragraph, in
                // document order.
                label = NumberLabel(abs, pp.Level);
                // indent from the numbering level when paragraph has none
                if (listLevel?.Element(W + "pPr")?.Element(W + "ind") is { } ind && p.Element(W + "pPr")?.Element(W + "ind") == null)
                    pp = pp with { Left = TwAny(ind, 0, "left", "start"), FirstLine = ind.Attribute(W + "hanging") != null ? -Tw(ind, "hanging", 0) : Tw(ind, "firstLine", 0) };
            }
            // A page break before the paragraph is emitted as a .pb div ahead of the p.
            if (pp.PageBreakBefore) { _html.Append("<div class=\"pb\"></div>"); }
            var css = new[]
            {
                Inv($"margin:{pp.Before:0.##}pt {pp.Right:0.##}pt {pp.After:0.##}pt {pp.Left:0.##}pt;"),
                pp.FirstLine != 0 ? Inv($"text-indent:{pp.FirstLine:0.##}pt;") : null,
                pp.Align != "left" ? $"text-align:{pp.Align};" : null,
                pp.LineExact is double le ? Inv($"line-height:{le:0.##}pt;") : Inv($"line-height:{(pp.LineMult ?? 1) * 1.17:0.###};"),
                pp.Shading != null ? $"background:{pp.Shading};" : null,
                $"font-size:{Pt(markRun.Size)};font-family:{FontCss(markRun.Font)};"
            };
            _html.Append("<p style=\"").Append(string.Concat(css)).Append("\">");
            if (label != null)
            {
                var labelRun = ApplyRun(markRun, listLevel?.Element(W + "rPr"));
                // The label box is as wide as the hanging indent, or 18pt without one, so with a
                // negative text-indent the text starts at the left margin.
                double w = pp.FirstLine < 0 ? -pp.FirstLine : 18.0;
                _html.Append(Inv($"<span style=\"display:inline-block;text-indent:0;min-width:{w:0.##}pt;{RunCss(labelRun)}\">")).Append(Esc(label)).Append("</span>");
            }
            var before = _html.Length;
            Inline(p, paraRun);
            // An empty paragraph gets a zero-width space so it still takes up a line.
            if (_html.Length == before && label == null) _html.Append("&#8203;"); // empty paragraph keeps line height
            _html.Append("</p>");
            // floating boxes anchored in this paragraph (textbox/shape text) flow after it
            if (_pendingBoxes.Count > 0)
            {
                // The list is copied and cleared before rendering because text box paragraphs go
                // through Paragraph again and may add nested boxes of their own.
                var boxes = _pendingBoxes.ToList();
                _pendingBoxes.Clear();
                foreach (var b in boxes) Block(b);
            }
        }

        /// <summary>
        /// Descends into hyperlinks, insertions, smart tags, customXml, simple fields and content
        /// controls. Deleted text, bookmarks and other elements are skipped.
        /// </summary>
        void Inline(XElement container, RunProps paraRun)
        {
            foreach (var el in container.Elements())
            {
                if (el.Name == W + "r") Run(el, paraRun);
                else if (el.Name == W + "hyperlink" || el.Name == W + "ins" || el.Name == W + "smartTag" || el.Name == W + "customXml" || el.Name == W + "fldSimple")
                    Inline(el, paraRun);
                else if (el.Name == W + "sdt") Inline(el.Element(W + "sdtContent") ?? el, paraRun);
            }
        }

        /// <summary>
        /// A run is styled by paraRun, then its character style chain, then its direct rPr. A
        /// hidden run writes nothing, including any drawing inside it.
        /// </summary>
        void Run(XElement r, RunProps paraRun)
        {
            var rPr = r.Element(W + "rPr");
            var rStyle = (string?)rPr?.Element(W + "rStyle")?.Attribute(W + "val");
            var props = MergeRun(paraRun, StyleChain(rStyle, "rPr"));
            props = ApplyRun(props, rPr);
            if (props.Hidden) return;

            var text = new StringBuilder();
            // Writes the pending text as one span; Caps is applied at output time.
            void Flush()
            {
                if (text.Length == 0) return;
                var s = props.Caps ? text.ToString().ToUpperInvariant() : text.ToString();
                _html.Append("<span style=\"").Append(RunCss(props)).Append("\">").Append(Esc(s)).Append("</span>");
                text.Clear();
            }

            foreach (var el in r.Elements())
            {
                if (el.Name == W + "t") text.Append(el.Value);
                else if (el.Name == W + "tab") text.Append('\t');
                else if (el.Name == W + "noBreakHyphen") text.Append('\u2011');
                else if (el.Name == W + "softHyphen") text.Append('\u00AD');
                else if (el.Name == W + "sym")
                {
                    // The char value is read as hex. Values from F000 up become U+2022, so "F0B7"
                    // gives a bullet, while "2013" is kept as an en dash.
                    var ch = (string?)el.Attribute(W + "char");
                    // symbol-font private-use chars (F000 and up) fall back to a bullet
                    if (ch != null && int.TryParse(ch, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var cp))
                        text.Append((char)(cp >= 0xF000 ? 0x2022 : (ushort)cp));
                }
                else if (el.Name == W + "br" || el.Name == W + "cr")
                {
                    Flush();
                    // A page break closes the current p, adds a .pb div and opens an unstyled p,
                    // which the paragraph's own closing tag later ends. Line, column and
                    // carriage-return breaks become <br>.
                    if ((string?)el.Attribute(W + "type") == "page") _html.Append("</p><div class=\"pb\"></div><p>");
                    else _html.Append("<br>");
                }
                else if (el.Name == W + "drawing" || el.Name == W + "pict")
                {
                    Flush();
                    Drawing(el);
                }
                else if (el.Name.LocalName == "AlternateContent")
                {
                    Flush();
                    // Matched by local name. The w:drawing in Choice is preferred; otherwise a
                    // w:pict or w:drawing in Fallback is used.
                    XElement? drawing = el.Elements().FirstOrDefault(x => x.Name.LocalName == "Choice")?.Elements().FirstOrDefault(x => x.Name == W + "drawing");
                    var fallback = el.Elements().FirstOrDefault(x => x.Name.LocalName == "Fallback")?.Elements().FirstOrDefault(x => x.Name == W + "pict" || x.Name == W + "drawing");
                    drawing ??= fallback;
                    if (drawing != null) Drawing(drawing);
                }
            }
            Flush();
        }

        void Drawing(XElement d)
        {
            // text box / shape with text: flow its paragraphs after the anchor paragraph
            var box = d.Descendants(W + "txbxContent").FirstOrDefault();
            // A text box is not drawn inline: its content is queued for Paragraph to render after
            // the anchor paragraph.
            if (box != null) { _pendingBoxes.Add(box); return; }
            Image(d);
        }

        string RunCss(RunProps p)
        {
            var sb = new StringBuilder();
            // font-family and font-size are always written, and the smaller font-size added for
            // super- or subscript later overrides them because it comes last.
            sb.Append($"font-family:{FontCss(p.Font)};font-size:{Pt(p.Size)};");
            if (p.Bold) sb.Append("font-weight:bold;");
            if (p.Italic) sb.Append("font-style:italic;");
            if (p.Underline || p.Strike) sb.Append("text-decoration:").Append(p.Underline ? "underline " : "").Append(p.Strike ? "line-through" : "").Append(';');
            if (p.Color != null) sb.Append($"color:{p.Color};");
            // 65% of the size, so an 11pt run shows at 7.15pt.
            if (p.VertAlign == "superscript") sb.Append("vertical-align:super;font-size:").Append(Pt(p.Size * 0.65)).Append(';');
            if (p.VertAlign == "subscript") sb.Append("vertical-align:sub;font-size:").Append(Pt(p.Size * 0.65)).Append(';');
            if (p.Highlight != null) sb.Append($"background:{p.Highlight};");
            return sb.ToString();
        }

        // formats a number with the given list format (decimal, letters, roman)
        static string FormatNumber(int n, string fmt) => fmt switch
        {
            "lowerLetter" => ((char)('a' + (n - 1) % 26)).ToString(),
            "upperLetter" => ((char)('A' + (n - 1) % 26)).ToString(),
            "lowerRoman" => Roman(n).ToLowerInvariant(),
            "upperRoman" => Roman(n),
            "none" => "",
            _ => n.ToString(CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Counters are kept per abstract definition, so every num that shares one abstractNum
        /// continues the same numbering.
        /// </summary>
        string NumberLabel(XElement abs, int level)
        {
            var key = (string?)abs.Attribute(W + "abstractNumId") ?? "";
            if (!_counters.TryGetValue(key, out var counters))
                _counters[key] = counters = Enumerable.Repeat(-1, 9).ToArray();
            var lvl = abs.Elements(W + "lvl").FirstOrDefault(l => (int?)l.Attribute(W + "ilvl") == level);
            if (lvl == null) return "";
            int start = (int?)lvl.Element(W + "start")?.Attribute(W + "val") ?? 1;
            // A level that has not started takes its start value; otherwise it advances by one.
            // The reset of deeper levels to -1 below makes the next sub-item restart.
            counters[level] = counters[level] == -1 ? start : counters[level] + 1;
            for (int i = level + 1; i < counters.Length; i++) counters[i] = -1;
            var fmt = (string?)lvl.Element(W + "numFmt")?.Attribute(W + "val") ?? "decimal";
            var text = (string?)lvl.Element(W + "lvlText")?.Attribute(W + "val") ?? "%1.";
            // The bullet text is used when its first character is printable and below the
            // private-use range. Symbol-font glyphs and empty text become "•".
            if (fmt == "bullet") return text.Length > 0 && text[0] is >= ' ' and < '\uF000' ? text : "•";
            // Replaces %1 up to %(level+1) with each level's counter in that level's format. A
            // level not yet started shows its start value through Math.Max. For "%1.%2." at level
            // 1 with counters [2,1], the label is "2.1.".
            for (int i = 0; i <= level && i < 9; i++)
            {
                var l = abs.Elements(W + "lvl").FirstOrDefault(x => (int?)x.Attribute(W + "ilvl") == i);
                var f = (string?)l?.Element(W + "numFmt")?.Attribute(W + "val") ?? "decimal";
                var n = Math.Max(counters[i], (int?)l?.Element(W + "start")?.Attribute(W + "val") ?? 1);
                text = text.Replace("%" + (i + 1), FormatNumber(n, f));
            }
            return text;
        }

        /// <summary>
        /// Greedy subtraction through the table: 14 takes X, then IV, giving XIV.
        /// </summary>
        static string Roman(int n)
        {
            (int v, string s)[] table = [(1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
                (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")];
            var sb = new StringBuilder();
            foreach (var (v, s) in table) { while (n >= v) { sb.Append(s); n -= v; } }
            return sb.ToString();
        }

        /// <summary>
        /// Embeds a picture as a base64 data URI, sized from wp:extent in EMU at 12700 per point,
        /// so cx=1270000 gives 100pt. Without an extent the image keeps its natural size. Only png,
        /// jpeg, gif and bmp are embedded; any other type, unknown id or missing entry writes
        /// nothing.
        /// </summary>
        void Image(XElement drawing)
        {
            var blip = drawing.Descendants(A + "blip").FirstOrDefault();
            var rId = (string?)blip?.Attribute(R + "embed");
            double w = 0, h = 0;
            var extent = drawing.Descendants(WP + "extent").FirstOrDefault();
            // A missing cx or cy yields null after division, which becomes 0 and drops the size
            // style.
            if (extent != null) { w = (double?)extent.Attribute("cx") / 12700 ?? 0; h = (double?)extent.Attribute("cy") / 12700 ?? 0; }
            if (rId == null)
            {
                // VML image (w:pict)
                var imd = drawing.Descendants(V + "imagedata").FirstOrDefault();
                if (imd != null) rId = (string?)imd.Attribute(R + "id");
            }
            if (rId == null || !_rels.TryGetValue(rId, out var path)) return;
            var entry = _zip.GetEntry(path);
            if (entry == null) return;
            var extension = Path.GetExtension(entry.Name).ToLowerInvariant();
            var mime = extension switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".bmp" => "image/bmp", _ => null };
            if (mime == null) return;
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var style = w > 0 && h > 0 ? Inv($" style=\"width:{w:0.##}pt;height:{h:0.##}pt\"") : "";
            _html.Append($"<img src=\"data:{mime};base64,{System.Convert.ToBase64String(ms.ToArray())}\"{style}>");
        }

        void Table(XElement tbl)
        {
            var tblPr = tbl.Element(W + "tblPr");
            var styleId = (string?)tblPr?.Element(W + "tblStyle")?.Attribute(W + "val") ?? _defaultTableStyle;
            // Takes the tblBorders of the most derived style that has one. Direct tblBorders then
            // replace it as a whole, not side by side.
            var tblBorders = StyleChain(styleId, "tblPr").Select(t => t.Element(W + "tblBorders")).LastOrDefault(b => b != null);
            var direct = tblPr?.Element(W + "tblBorders");
            if (direct != null) tblBorders = direct;
            // Grid widths are twips converted to points. Their sum sets the table width, with
            // fixed layout and one col per grid column.
            var grid = tbl.Element(W + "tblGrid")?.Elements(W + "gridCol").Select(c => Tw(c, "w", 0)).ToList() ?? [];
            var jc = (string?)tblPr?.Element(W + "jc")?.Attribute(W + "val");
            var indEl = tblPr?.Element(W + "tblInd");
            double indPt = indEl is {} ? Tw(indEl, "w", 0) : 0;
            var sizeCss = new StringBuilder("border-collapse:collapse;table-layout:fixed;");
            if (grid.Count > 0) sizeCss.Append(Inv($"width:{grid.Sum():0.##}pt;"));
            // Centring wins over tblInd; any other jc value leaves only the indent.
            if (jc == "center") sizeCss.Append("margin-left:auto;margin-right:auto;");
            else if (indPt != 0) sizeCss.Append(Inv($"margin-left:{indPt:0.##}pt;"));
            _html.Append("<table style=\"").Append(sizeCss).Append("\">");
            if (grid.Count > 0)
            {
                _html.Append("<colgroup>");
                foreach (var w in grid) _html.Append(Inv($"<col style=\"width:{w:0.##}pt\">"));
                _html.Append("</colgroup>");
            }

            var rows = tbl.Elements(W + "tr").ToList();
            // column index of each cell (accounting gridSpan) is needed for borders/vMerge
            var rowCells = rows.Select(r => CellsWithColumns(r)).ToList();
            for (int ri = 0; ri < rows.Count; ri++)
            {
                _html.Append("<tr>");
                foreach (var (cell, col, span) in rowCells[ri])
                {
                    var tcPr = cell.Element(W + "tcPr");
                    var vm = tcPr?.Element(W + "vMerge");
                    // A vMerge with no val means continue; such cells are covered by the rowspan
                    // of the cell above.
                    if (vm != null && ((string?)vm.Attribute(W + "val") ?? "continue") == "continue") continue; // hidden by rowspan
                    int rowspan = 1;
                    // Counts the following rows whose cell at the same grid column continues the
                    // merge. A restart in row 0 with continues in rows 1 and 2 gives rowspan 3.
                    // The count stops at a missing cell or one that does not continue.
                    if ((string?)vm?.Attribute(W + "val") == "restart")
                        for (int k = ri + 1; k < rows.Count; k++)
                        {
                            var below = rowCells[k].FirstOrDefault(c => c.col == col);
                            if (below.el == null || below.el.Element(W + "tcPr")?.Element(W + "vMerge") is not { } v || ((string?)v.Attribute(W + "val") ?? "continue") != "continue") break;
                            rowspan++;
                        }
                    var css = new StringBuilder();
                    // borders: own borders first, else overriding table style borders, else defaults (no borders)
                    css.Append(BorderCss("top", tcPr?.Element(W + "tcBorders"), tblBorders, ri == 0, ri + rowspan == rows.Count, col == 0, col + span == Math.Max(grid.Count, col + span)));
                    css.Append(BorderCss("left", tcPr?.Element(W + "tcBorders"), tblBorders, ri == 0, ri + rowspan == rows.Count, col == 0, col + span == Math.Max(grid.Count, col + span)));
                    css.Append(BorderCss("bottom", tcPr?.Element(W + "tcBorders"), tblBorders, ri == 0, ri + rowspan == rows.Count, col == 0, col + span == Math.Max(grid.Count, col + span)));
                    css.Append(BorderCss("right", tcPr?.Element(W + "tcBorders"), tblBorders, ri == 0, ri + rowspan == rows.Count, col == 0, col + span == Math.Max(grid.Count, col + span)));
                    var fill = (string?)tcPr?.Element(W + "shd")?.Attribute(W + "fill");
                    if (fill != null) { var hex = Hex(fill); if (hex != null) css.Append($"background:{hex};"); }
                    var va = (string?)tcPr?.Element(W + "vAlign")?.Attribute(W + "val");
                    // Top is the CSS default set on td, so only center, as middle, and bottom are
                    // written.
                    if (va is "center" or "bottom") css.Append($"vertical-align:{(va == "center" ? "middle" : "bottom")};");
                    _html.Append("<td").Append(span > 1 ? $" colspan=\"{span}\"" : "").Append(rowspan > 1 ? $" rowspan=\"{rowspan}\"" : "")
                        .Append(" style=\"").Append(css).Append("\">");
                    // Cell content goes through Block, so nested tables and content controls
                    // render too.
                    Block(cell);
                    _html.Append("</td>");
                }
                _html.Append("</tr>");
            }
            _html.Append("</table>");
        }

        /// <summary>
        /// The starting column is offset by gridBefore, cells wrapped in a row-level content
        /// control are included, and each cell advances the column by its gridSpan. gridBefore 1
        /// with spans 2 and 1 gives columns 1 and 3.
        /// </summary>
        static List<(XElement el, int col, int span)> CellsWithColumns(XElement tr)
        {
            var list = new List<(XElement, int, int)>();
            int col = (int?)tr.Element(W + "trPr")?.Element(W + "gridBefore")?.Attribute(W + "val") ?? 0;
            foreach (var c in tr.Elements().SelectMany(e => e.Name == W + "sdt" ? e.Element(W + "sdtContent")?.Elements(W + "tc") ?? [] : e.Name == W + "tc" ? new[] { e } : Array.Empty<XElement>()))
            {
                int span = (int?)c.Element(W + "tcPr")?.Element(W + "gridSpan")?.Attribute(W + "val") ?? 1;
                list.Add((c, col, span)); col += span;
            }
            return list;
        }

        static string BorderCss(string side, XElement? cellBorders, XElement? tableBorders, bool firstRow, bool lastRow, bool firstCol, bool lastCol)
        {
            // Looks for the physical side name first, then the logical start or end.
            var own = cellBorders?.Element(W + side) ?? cellBorders?.Element(W + (side == "left" ? "start" : side == "right" ? "end" : side));
            if (own == null && tableBorders != null)
            {
                // A cell on an outer edge uses the table's outer border, and an inner one uses
                // insideH or insideV.
                var inside = side is "top" ? (firstRow ? "top" : "insideH") : side is "bottom" ? (lastRow ? "bottom" : "insideH") : side == "left" ? (firstCol ? "left" : "insideV") : (lastCol ? "right" : "insideV");
                own = tableBorders.Element(W + inside) ?? tableBorders.Element(W + (inside == "left" ? "start" : inside == "right" ? "end" : inside));
            }
            var val = (string?)own?.Attribute(W + "val");
            if (own == null || val is null or "nil" or "none") return "";
            // sz is in eighths of a point, so the default 4 gives 0.5pt and 12 gives 1.5pt. A
            // colour of auto or one that is not valid hex becomes black, and any style other than
            // dotted, dashed or double draws solid.
            double pt = (double?)own.Attribute(W + "sz") ?? 4; pt /= 8;
            var color = Hex((string?)own.Attribute(W + "color")) ?? "#000";
            var style = val == "dotted" ? "dotted" : val == "dashed" ? "dashed" : val == "double" ? "double" : "solid";
            // the minimum keeps thin lines visible
            return Inv($"border-{side}:{Math.Max(0.5, pt):0.##}pt {style} {color};");
        }

        // reads one of several attribute names, falling back when none present
        static double TwAny(XElement e, double fallbackPt, params string[] attrs)
        {
            // The first attribute present wins and is converted to points; its fallback is already
            // in points.
            foreach (var a in attrs) if (e.Attribute(W + a) != null) return Tw(e, a, 0);
            return fallbackPt;
        }

        /// <summary>
        /// Converts twips to points, and the fallback is given in twips too: 1440 gives 72pt.
        /// </summary>
        static double Tw(XElement e, string attr, double fallbackTwips)
        {
            var v = (string?)e.Attribute(W + attr);
            return v != null && double.TryParse(v, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d / 20.0 : fallbackTwips / 20.0;
        }

        static string Pt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "pt";
        /// <summary>
        /// Keeps only letters, digits, spaces, '-', '.' and '_' so the name stays inside its
        /// quotes, then appends a fallback stack.
        /// </summary>
        static string FontCss(string font) => "'" + new string(font.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_').ToArray()) + "', 'Calibri', 'Arial', sans-serif";
        /// <summary>
        /// Formats with the invariant culture so decimals always use '.', as CSS needs.
        /// </summary>
        static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Escapes text for element content and for double-quoted attribute values.
        /// </summary>
        static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        // paragraph properties after style chain and direct formatting
        sealed record ParaProps(string Align, double Left, double Right, double FirstLine, double Before, double After, double? LineMult, double? LineExact, bool PageBreakBefore, string? NumId, int Level, string? Shading);
        /// <summary>
        /// Size is in points. Color and Highlight are #RRGGBB strings or null, and VertAlign is
        /// "superscript", "subscript" or null.
        /// </summary>
        sealed record RunProps(string Font, double Size, bool Bold, bool Italic, bool Underline, bool Strike, string? Color, bool Caps, string? VertAlign, string? Highlight, bool Hidden);
        /// <summary>
        /// Segments hold CSS content token strings, one per tab-separated part of a header line.
        /// </summary>
        sealed record HeaderLineInfo(List<string> Segments, string Align, RunProps Props);
    }
}
