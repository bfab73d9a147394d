/*
 * Turns a PDF font dictionary into the lookups text extraction needs: character codes from
 * show-text bytes, and Unicode text, advance width and vertical metrics per code. Load sends Type0
 * dictionaries to LoadComposite, which keeps an encoding CMap and CID widths, and all others to
 * LoadSimple, which builds a 256-entry code-to-text table. A parsed ToUnicode CMap is attached
 * afterwards and takes precedence in Text. For simple fonts without /Widths, Width looks up
 * standard widths by the string Text returns.
 */
using System.Text.RegularExpressions;

namespace TalreRia.Core.Pdf;

/// <summary>
/// A font as the content-stream machinery needs it: code → Unicode text, code → advance
/// width (text space, thousandths normalised to 1.0), and vertical metrics.
/// </summary>
internal sealed partial class PdfFont
{
    public bool IsType3 { get; private init; }
    public bool Vertical { get; private init; }
    public string BaseFont { get; private set; } = "";
    public double[] FontMatrix { get; private init; } = [0.001, 0, 0, 0.001, 0, 0];
    /// <summary>
    /// These defaults hold when neither the descriptor nor a bounding box gives a value, and
    /// ReadDescriptor replaces them with scaled, clamped values.
    /// </summary>
    public double Ascent { get; private set; } = 0.8;
    public double Descent { get; private set; } = -0.2;

    // ---- loading ---------------------------------------------------------------

    public static PdfFont Load(PdfFile file, PdfDict dict)
    {
        string subtype = file.Get<PdfName>(dict, "Subtype")?.Value ?? "Type1";
        PdfFont font = subtype == "Type0" ? LoadComposite(file, dict) : LoadSimple(file, dict, subtype);
        // A ToUnicode stream that fails to decode or parse is ignored, leaving encoding-based
        // text.
        if (file.Get<PdfStream>(dict, "ToUnicode") is { } tu)
            try { font._toUnicode = CMap.Parse(file.DecodeStream(tu)); } catch { }
        return font;
    }

    private static PdfFont LoadSimple(PdfFile file, PdfDict dict, string subtype)
    {
        string baseFont = file.Get<PdfName>(dict, "BaseFont")?.Value ?? "";
        bool type3 = subtype == "Type3";
        // Only Type3 fonts read FontMatrix, and only when it has exactly six entries. Every other
        // font uses the 1/1000 scale.
        var m = type3 && file.Get<PdfArray>(dict, "FontMatrix") is { Count: 6 } fm
            ? fm.Items.Select(x => file.Resolve(x).Num() ?? 0).ToArray()
            : [0.001, 0, 0, 0.001, 0, 0];
        var font = new PdfFont { BaseFont = baseFont, IsType3 = type3, FontMatrix = m };

        PdfDict? desc = file.Get<PdfDict>(dict, "FontDescriptor");
        // This must follow the initializer that sets IsType3 and FontMatrix, because
        // ReadDescriptor scales Type3 metrics by FontMatrix[3]. Type3 fonts also fall back to the
        // dictionary's own FontBBox.
        font.ReadDescriptor(file, desc, type3 ? file.Get<PdfArray>(dict, "FontBBox") : null);
        font._firstChar = (int)(file.Get<PdfNumber>(dict, "FirstChar")?.Value ?? 0);
        // Widths is indexed from FirstChar. Without it, non-Type3 fonts take standard metrics
        // chosen by base font name.
        if (file.Get<PdfArray>(dict, "Widths") is { } w)
            font._widths = w.Items.Select(x => file.Resolve(x).Num() ?? 0).ToArray();
        else if (!type3)
            font._standardWidths = StandardMetrics.For(baseFont);

        int flags = (int)(file.Get<PdfNumber>(desc, "Flags")?.Value ?? 0);
        // Symbolic means the flag bit with value 4 is set and the one with value 32 is clear.
        bool symbolic = (flags & 4) != 0 && (flags & 32) == 0;

        // --- code → glyph name -------------------------------------------------
        var glyphNames = new string[256];
        var encObj = file.Resolve(dict["Encoding"]);
        string? baseEnc = encObj switch
        {
            PdfName n => n.Value,
            PdfDict d => file.Get<PdfName>(d, "BaseEncoding")?.Value,
            _ => null,
        };
        var baseText = new string[256];
        // The base table is chosen in order. WinAnsi applies when named, or when an unnamed
        // TrueType font is non-symbolic, and MacRoman applies when named. The embedded program's
        // encoding, filled from standard names, applies for StandardEncoding or for an unnamed
        // non-symbolic, non-Type3 font. Any other case uses the embedded encoding over WinAnsi.
        if (baseEnc == "WinAnsiEncoding" || (baseEnc is null && subtype == "TrueType" && !symbolic))
        {
            for (int b = 0; b < 256; b++) baseText[b] = PdfEncodings.WinAnsi[b].ToString();
        }
        else if (baseEnc == "MacRomanEncoding")
        {
            for (int b = 0; b < 256; b++) baseText[b] = PdfEncodings.MacRoman[b].ToString();
        }
        else if (baseEnc == "StandardEncoding" || (baseEnc is null && !symbolic && !type3))
        {
            var std = BuiltInEncoding(file, desc);
            for (int b = 0; b < 256; b++)
                baseText[b] = PdfEncodings.FromGlyphName(std?[b] ?? PdfEncodings.StandardNames[b]);
        }
        else
        {
            // Symbolic or otherwise unnamed encodings: the embedded program's own
            // encoding first, then WinAnsi for anything it leaves unnamed.
            var builtIn = BuiltInEncoding(file, desc);
            for (int b = 0; b < 256; b++) baseText[b] = builtIn?[b] is { } n ? PdfEncodings.FromGlyphName(n)
                                        : PdfEncodings.WinAnsi[b].ToString();
        }

        // /Encoding /Differences overrides the base table on top.
        if (encObj is PdfDict ed && file.Get<PdfArray>(ed, "Differences") is { } diffs)
        {
            int code = 0;
            foreach (var item in diffs.Items.Select(file.Resolve))
            {
                // A number sets the current code, and each following name takes the next code, so
                // [32 /space /a] maps codes 32 and 33. Codes outside 0–255 are skipped, and a name
                // with no known text keeps the base entry.
                if (item is PdfNumber n) { code = n.Int; continue; }
                if (item is not PdfName name || code is < 0 or > 255) continue;
                glyphNames[code] = name.Value;
                baseText[code] = PdfEncodings.FromGlyphName(name.Value) ?? baseText[code];
                code++;
            }
        }
        font._codeToText = baseText;
        return font;
    }

    private static PdfFont LoadComposite(PdfFile file, PdfDict dict)
    {
        string baseFont = file.Get<PdfName>(dict, "BaseFont")?.Value ?? "";
        var enc = file.Resolve(dict["Encoding"]);
        string encName = (enc as PdfName)?.Value ?? "";
        // The font is vertical when the CMap name ends in -V or an embedded CMap stream has WMode
        // 1.
        var font = new PdfFont { BaseFont = baseFont, Vertical = encName.EndsWith("-V") || enc is PdfStream es && file.Get<PdfNumber>(es.Dict, "WMode")?.Value == 1 };
        font._composite = true;
        if (enc is PdfStream encodingStream)
            try { font._encodingCMap = CMap.Parse(file.DecodeStream(encodingStream)); } catch { }
        // A UCS2 or UTF16 encoding name makes Text treat each code as a UTF-16 unit.
        font._ucs2Encoding = encName.Contains("UCS2", StringComparison.OrdinalIgnoreCase)
                          || encName.Contains("UTF16", StringComparison.OrdinalIgnoreCase);

        // Only the first descendant font is read, and DW defaults to 1000.
        var descFont = file.Get<PdfArray>(dict, "DescendantFonts") is { } arr
            ? file.Resolve(arr.Items.FirstOrDefault()) as PdfDict : null;
        if (descFont is not null)
        {
            font._defaultWidth = file.Get<PdfNumber>(descFont, "DW")?.Value ?? 1000;
            font._cidWidths = ReadW(file, file.Get<PdfArray>(descFont, "W"));
            font.ReadDescriptor(file, file.Get<PdfDict>(descFont, "FontDescriptor"), null);
            if (string.IsNullOrEmpty(font.BaseFont))
                font.BaseFont = file.Get<PdfName>(descFont, "BaseFont")?.Value ?? "";
        }
        return font;
    }

    /// <summary>The compact /W array: [c [w w…] c_first c_last w …].</summary>
    private static Dictionary<int, double> ReadW(PdfFile file, PdfArray? w)
    {
        var map = new Dictionary<int, double>();
        if (w is null) return map;
        var it = w.Items.Select(file.Resolve).ToList();
        // Each group starts with a number. Followed by an array, it assigns consecutive CIDs;
        // followed by two numbers, it gives a whole range one width. [1 [500 600] 10 20 300] maps
        // 1 to 500, 2 to 600, and 10 through 20 to 300. Other items are skipped one at a time.
        for (int i = 0; i < it.Count;)
        {
            if (it[i] is not PdfNumber start) { i++; continue; }
            if (i + 1 < it.Count && it[i + 1] is PdfArray list)
            {
                int cid = start.Int;
                foreach (var width in list.Items)
                    map[cid++] = file.Resolve(width).Num() ?? 0;
                i += 2;
            }
            else if (i + 2 < it.Count && it[i + 1] is PdfNumber last && it[i + 2] is PdfNumber width)
            {
                // A single range fills at most 65536 CIDs.
                for (int cid = start.Int; cid <= last.Int && cid - start.Int < 65536; cid++)
                    map[cid] = width.Value;
                i += 3;
            }
            else i++;
        }
        return map;
    }

    private void ReadDescriptor(PdfFile file, PdfDict? d, PdfArray? type3BBox)
    {
        _missingWidth = file.Get<PdfNumber>(d, "MissingWidth")?.Value ?? 0;
        double ascent = file.Get<PdfNumber>(d, "Ascent")?.Value ?? 0;
        double descent = file.Get<PdfNumber>(d, "Descent")?.Value ?? 0;
        var bbox = file.Get<PdfArray>(d, "FontBBox") ?? type3BBox;
        // A zero ascent or descent falls back to the bounding box's top (index 3) or bottom (index
        // 1).
        if ((ascent == 0 || descent == 0) && bbox is { Count: 4 } bb)
        {
            var vals = bb.Items.Select(x => file.Resolve(x).Num() ?? 0).ToArray();
            if (ascent == 0) ascent = vals[3];
            if (descent == 0) descent = vals[1];
        }
        // Values are in glyph space, scaled by 1/1000, or by FontMatrix[3] for Type3. Ascent 905
        // becomes 0.905 and 1500 is clamped to 1.2. Descent stays between -0.5 and 0, and zero
        // keeps the defaults.
        double scale = IsType3 ? FontMatrix[3] : 0.001;
        if (ascent != 0) Ascent = Math.Clamp(ascent * scale, 0.5, 1.2);
        if (descent != 0) Descent = Math.Clamp(descent * scale, -0.5, 0);
    }

    /// <summary>Built-in encoding from an embedded Type1 (FontFile) program — the
    /// <c>/Encoding</c> array inside the cleartext half. Best-effort text parsing; the
    /// eexec half is ignored.</summary>
    private static string[]? BuiltInEncoding(PdfFile file, PdfDict? descriptor)
    {
        if (file.Get<PdfStream>(descriptor, "FontFile") is not { } ff) return null;
        byte[] data;
        string text;
        try
        {
            data = file.DecodeStream(ff);
            // Length1 bounds the cleartext part and defaults to the whole stream. Latin-1 keeps
            // one character per byte.
            int len1 = (int)(file.Get<PdfNumber>(ff.Dict, "Length1")?.Value ?? data.Length);
            text = System.Text.Encoding.Latin1.GetString(data, 0, Math.Clamp(len1, 0, data.Length));
            // A program declaring StandardEncoding returns null, so the caller falls back to its
            // own table.
            if (text.Contains("/Encoding StandardEncoding")) return null;

            var enc = new string[256];
            bool any = false;
            // Entries come from dup code /name put statements. A program with none, or any failure
            // while reading, yields null.
            foreach (Match m in DupRegex().Matches(text))
            {
                int code = int.Parse(m.Groups[1].Value);
                if (code is < 0 or > 255) continue;
                enc[code] = m.Groups[2].Value;
                any = true;
            }
            return any ? enc : null;
        }
        catch { return null; }
    }

    private static Regex DupRegex() => DupRegexPattern;
    private static readonly Regex DupRegexPattern = new(@"dup\s+(\d{1,3})\s*/([^\s/\[\]{}()<>]+)\s+put");

    // ---- text decoding -----------------------------------------------------------

    /// <summary>Decompose a show-text operand into character codes. Simple fonts are one
    /// byte per code; Identity-* CMaps are two bytes big-endian (the near-universal case
    /// for CJK subsets); anything else goes through the embedded CMap's code-space ranges.</summary>
    public IEnumerable<(int code, int byteLength)> Codes(byte[] s)
    {
        if (!_composite)
        {
            foreach (byte b in s) yield return (b, 1);
            yield break;
        }
        int i = 0;
        while (i < s.Length)
        {
            // Without an embedded CMap, codes are two bytes. Lengths are clamped to 1–4 bytes and
            // to what remains, then read big-endian, so 0x12 0x34 gives 0x1234.
            int len = _encodingCMap?.CodeLength(s, i) ?? 2;
            len = Math.Clamp(len, 1, Math.Min(4, s.Length - i));
            int code = 0;
            for (int k = 0; k < len; k++) code = (code << 8) | s[i + k];
            yield return (code, len);
            i += len;
        }
    }

    /// <summary>Unicode text for a code. Precedence: /ToUnicode → the simple table, or for
    /// composite /UCS2 encodings the code itself as the UTF-16 unit.</summary>
    public string? Text(int code)
    {
        // ToUnicode wins whenever it maps the code. For UCS2 or UTF16 composite fonts, codes
        // 1–0xD7FF and 0xE000–0xFFFF become one character, while zero and surrogate codes give
        // null.
        if (_toUnicode?.Lookup(code) is { } mapped) return mapped;
        if (!_composite)
            return _codeToText is { } tbl && code is >= 0 and < 256 ? tbl[code] : null;
        // Non-UCS2 composite fonts without ToUnicode yield null rather than emitting the
        // CID as raw Unicode.
        if (_ucs2Encoding && code is (> 0 and < 0xd800) or (> 0xdfff and <= 0xffff))
            return ((char)code).ToString();
        return null;
    }

    /// <summary>Advance width of a code in text-space units (already ×0.001 / FontMatrix).</summary>
    public double Width(int code)
    {
        double w;
        if (_composite)
        {
            // Composite widths are keyed by CID, taken from the encoding CMap or else the code
            // itself. CIDs missing from /W use DW, and the result is scaled by 0.001.
            int cid = _encodingCMap?.Cid(code) ?? code;
            return (_cidWidths is not null && _cidWidths.TryGetValue(cid, out double cw) ? cw : _defaultWidth) * 0.001;
        }
        if (_widths is { } tbl)
        {
            // With FirstChar 32 and Widths[0] of 278, code 32 gives 278, returned as 0.278. Codes
            // outside the array use MissingWidth.
            int idx = code - _firstChar;
            w = idx >= 0 && idx < tbl.Length ? tbl[idx] : _missingWidth;
        }
        else if (_standardWidths is not null)
        {
            // Standard metrics are keyed by text, using a space for codes that have none.
            w = _standardWidths(Text(code) ?? " ");
        }
        else
        {
            // With no metrics at all, MissingWidth is used if positive, else 500.
            w = _missingWidth > 0 ? _missingWidth : 500;
        }
        // Type3 widths scale by FontMatrix[0] instead of 1/1000.
        return IsType3 ? w * FontMatrix[0] : w * 0.001;
    }

    // ---- state -------------------------------------------------------------------

    private string[]? _codeToText;                 // simple fonts
    private double[]? _widths;
    private int _firstChar;
    private bool _composite;
    private CMap? _encodingCMap;
    private Dictionary<int, double>? _cidWidths;
    private double _defaultWidth = 1000;
    private bool _ucs2Encoding;
    private CMap? _toUnicode;
    private double _missingWidth;
    /// <summary>
    /// Maps a character's text to its standard width for the base font.
    /// </summary>
    private Func<string, double>? _standardWidths;
}
