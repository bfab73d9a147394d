using System.Linq;
using System.Text;
using TalreRia.Core.Pdf;

namespace TalreRia.Core.Pdf;

/// <summary>
/// A character-code map from a PDF font.
///
/// Covers both CMap dialects that PDFs embed:
/// <list type="bullet">
/// <item><c>/ToUnicode</c> — <c>beginbfchar</c>/<c>beginbfrange</c> map character codes to Unicode text.</item>
/// <item><c>/Encoding</c> — <c>begincidchar</c>/<c>begincidrange</c> and <c>codespacerange</c>
///       map the bytes of a <c>Type0</c> font's show operator to CIDs.</item>
/// </list>
/// </summary>
internal sealed class CMap
{
    /// <summary>
    /// Each entry pairs the low and high byte strings of one codespace range; the byte counts
    /// decide how long a code is.
    /// </summary>
    private readonly List<(byte[] Lo, byte[] Hi)> _codespace = [];
    /// <summary>
    /// Keyed by the integer value of the code's bytes, so codes of different lengths with equal
    /// values share an entry.
    /// </summary>
    private readonly Dictionary<int, string> _unicode = [];
    // (lo, hi, cid): covers cidrange, which maps a contiguous span of codes at once.
    private readonly List<(int Lo, int Hi, int Cid)> _cidRanges = [];
    /// <summary>
    /// Single-code CIDs from cidchar, looked up before any range.
    /// </summary>
    private readonly Dictionary<int, int> _cids = [];

    /// <summary>Parses a CMap. Tolerates sections this engine doesn't use.</summary>
    public static CMap Parse(byte[] data)
    {
        var map = new CMap();
        // A CMap is PostScript rather than PDF; its keywords come out of the parser as operators.
        var parser = new PdfParser(data, 0, -1, true);
        var operands = new List<PdfObject>();
        string? section = null; // the section we're inside of
        while (true)
        {
            PdfObject? obj = parser.ReadObject();
            if (obj == null) break;

            if (obj is not PdfOperator op)
            {
                operands.Add(obj);
                continue;
            }

            switch (op.Name)
            {
                case "begincodespacerange":
                case "beginbfchar":
                case "beginbfrange":
                case "begincidchar":
                case "begincidrange":
                    // Slicing off "begin" leaves the section name, for example "bfrange" from
                    // "beginbfrange".
                    section = op.Name[5..];
                    operands.Clear();
                    break;

                case "endcodespacerange":
                    // Pairs are read two at a time; a trailing unpaired operand or a non-string
                    // pair is skipped.
                    for (int i = 0; i + 1 < operands.Count; i += 2)
                        if (operands[i] is PdfString lo && operands[i + 1] is PdfString hi)
                            map._codespace.Add((lo.Bytes, hi.Bytes));
                    section = null;
                    operands.Clear();
                    break;

                case "endbfchar":
                    for (int i = 0; i + 1 < operands.Count; i += 2)
                        if (operands[i] is PdfString src)
                            map._unicode[ToInt(src.Bytes)] = Dest(operands[i + 1]);
                    section = null;
                    operands.Clear();
                    break;

                case "endbfrange":
                    for (int i = 0; i + 2 < operands.Count; i += 3)
                    {
                        if (operands[i] is not PdfString lo || operands[i + 1] is not PdfString hi) continue;
                        int loC = ToInt(lo.Bytes), hiC = ToInt(hi.Bytes);
                        // Reversed ranges and ranges wider than 65536 codes are dropped so a bad
                        // entry can't fill the map with millions of codes.
                        if (hiC < loC || hiC - loC > 65535) continue;

                        if (operands[i + 2] is PdfArray arr)
                        {
                            // An array shorter than the range maps only as many codes as it has
                            // entries.
                            for (int c = loC; c <= hiC && c - loC < arr.Count; c++)
                                map._unicode[c] = Dest(arr[c - loC]);
                        }
                        else if (operands[i + 2] is PdfString dest && dest.Bytes.Length >= 1)
                        {
                            // Incrementing the last Byte handles values that carry over.
                            var template = (byte[])dest.Bytes.Clone();
                            for (int c = loC; c <= hiC; c++)
                            {
                                // The destination is decoded before the increment, so the first
                                // code gets the string as written.
                                map._unicode[c] = Utf16(template);
                                // Adding one to the last byte and carrying leftward: <00FF>
                                // becomes <0100>.
                                for (int j = template.Length - 1; j >= 0; j--)
                                {
                                    if (++template[j] != 0) break;        // no carry
                                }
                            }
                        }
                    }
                    section = null;
                    operands.Clear();
                    break;

                case "endcidrange":
                    for (int i = 0; i + 2 < operands.Count; i += 3)
                        if (operands[i] is PdfString lo && operands[i + 1] is PdfString hi &&
                            operands[i + 2] is PdfNumber cid)
                            map._cidRanges.Add((ToInt(lo.Bytes), ToInt(hi.Bytes), cid.Int));
                    section = null;
                    operands.Clear();
                    break;

                case "endcidchar":
                    for (int i = 0; i + 1 < operands.Count; i += 2)
                        if (operands[i] is PdfString src && operands[i + 1] is PdfNumber n)
                            map._cids[ToInt(src.Bytes)] = n.Int;
                    section = null;
                    operands.Clear();
                    break;

                default:
                    // Outside a section, keep scanning until one begins.
                    if (section == null) operands.Clear();
                    break;
            }
        }
        return map;
    }

    private static int ToInt(byte[] b)
    {
        int v = 0;
        // Only the first four bytes count, so the result fits an int; <01 02> gives 0x0102 = 258.
        foreach (byte x in b.Take(4)) v = (v << 8) | x;
        return v;
    }

    private static string Dest(PdfObject o)
    {
        if (o is PdfString s) return Utf16(s.Bytes);
        // An unknown glyph name maps to an empty string rather than leaving the code unmapped.
        if (o is PdfName n) return PdfEncodings.FromGlyphName(n.Value) ?? "";
        return "";
    }

    /// <summary>
    /// Decodes PDF's UTF-16BE strings; a single byte is Latin-1.
    /// </summary>
    private static string Utf16(byte[] b)
    {
        // A single byte is taken as its Latin-1 character, so <41> gives "A".
        if (b.Length == 1) return ((char)b[0]).ToString();
        // A trailing odd byte is dropped so the decoder only ever sees whole UTF-16 units.
        return Encoding.BigEndianUnicode.GetString(b, 0, b.Length - b.Length % 2);
    }

    public string? Lookup(int code) =>
        _unicode.TryGetValue(code, out var s) ? s : null;

    /// <summary>
    /// How many bytes the next character code consumes,
    /// according to the <c>codespacerange</c> entries.
    /// </summary>
    public int CodeLength(byte[] s, int pos)
    {
        // Without codespace ranges, codes are taken as two bytes, the usual width for Identity-H.
        if (_codespace.Count == 0) return 2;
        // Shorter lengths are tried first, so the shortest range that matches decides the length;
        // the loop stops at the end of the data.
        for (int n = 1; n <= 4 && pos + n <= s.Length; n++)
        {
            foreach (var (lo, hi) in _codespace)
            {
                if (lo.Length != n) continue;
                bool inRange = true;
                for (int i = 0; i < n && inRange; i++)
                    inRange = s[pos + i] >= lo[i] && s[pos + i] <= hi[i];
                if (inRange) return n;
            }
        }
        // Keep scanning with the shortest codespace if no range was
        // enough so that a stray byte doesn't swallow a following code.
        return _codespace.Min(c => c.Lo.Length);
    }

    /// <summary>
    /// The CID for a character code from a show operator.
    /// 
    /// <c>cidrange</c>/<c>cidchar</c> entries win; with none at all, as in an
    /// Identity-H font, the CID is the code itself, otherwise an unmapped code gets 0.
    /// </summary>
    public int Cid(int code)
    {
        // An exact cidchar entry wins over any range that also covers the code.
        if (_cids.TryGetValue(code, out int exact)) return exact;
        foreach (var (lo, hi, cid) in _cidRanges)
            if (code >= lo && code <= hi) return cid + (code - lo);
        return _cidRanges.Count == 0 && _cids.Count == 0 ? code : 0;
    }
}
