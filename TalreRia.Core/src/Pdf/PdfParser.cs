/*
 * Tokenizes PDF bytes between a start and an end offset, advancing one shared Position that
 * callers may read or reset between calls. ReadObject looks at the first byte and hands off to the
 * name, string, array, dictionary, number or keyword reader, passing a depth counter down through
 * nested arrays and dictionaries. In file mode, a non-negative integer followed by an integer and
 * a standalone R becomes a reference, and keywords such as endobj found inside containers are
 * rewound so the caller resumes on them. In content-stream mode keywords come back as operators.
 * Malformed input is mostly skipped rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TalreRia.Core.Pdf;

/// <summary>
/// Zero-copy lexer / parser over a byte buffer. Works in both file mode (whole PDF, returns
/// indirect references) and content-stream mode (operators returned as values, no references).
/// </summary>
internal sealed class PdfParser
{
    /// <summary>
    /// The buffer is held by reference. _end is an exclusive limit that every read checks before
    /// indexing.
    /// </summary>
    private readonly byte[] _data;
    private readonly int _end;
    private readonly bool _content;

    public PdfParser(byte[] data, int start = 0, int end = -1, bool contentStream = false)
    {
        _data = data;
        Position = start;
        // A negative end means the whole buffer, and larger ends are clamped; for example, end
        // 5000 on a 4000-byte buffer gives 4000.
        _end = end < 0 ? data.Length : Math.Min(end, data.Length);
        _content = contentStream;
    }

    /// <summary>
    /// Every read starts at Position and leaves it just past the token, so callers can seek by
    /// assigning it.
    /// </summary>
    public int Position { get; set; }
    public byte[] Data => _data;
    public int End => _end;

    /// <summary>
    /// The whitespace set is NUL, tab, LF, FF, CR and space.
    /// </summary>
    public static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    public static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';
    /// <summary>
    /// Keywords, names and numbers each run over consecutive regular bytes.
    /// </summary>
    private static bool IsRegular(byte b) => !IsWhite(b) && !IsDelimiter(b);

    public void SkipWhitespace()
    {
        while (Position < _end)
        {
            byte b = _data[Position];
            if (IsWhite(b)) { Position++; continue; }
            // A comment runs from % to the end of the line and counts as whitespace; the newline
            // itself is skipped on the next pass.
            if (b == '%') { while (Position < _end && _data[Position] != '\n' && _data[Position] != '\r') Position++; continue; }
            break;
        }
    }

    /// <summary>Read one keyword (regular-character run) eg "xref", "startxref", "trailer", "BT".</summary>
    public string? PeekKeyword()
    {
        // The saved Position is restored, so the skipped whitespace and the keyword are both left
        // unread.
        int save = Position;
        string? k = ReadKeyword();
        Position = save;
        return k;
    }

    public string? ReadKeyword()
    {
        SkipWhitespace();
        if (Position >= _end || !IsRegular(_data[Position])) return null;
        byte b = _data[Position];
        // A token starting with a digit/sign/dot would be a number read elsewhere; guard anyway.
        if (b is (byte)'+' or (byte)'-' or (byte)'.' || (b >= '0' && b <= '9')) return null;
        int start = Position;
        while (Position < _end && IsRegular(_data[Position])) Position++;
        // Latin1 maps each byte to one char, so the keyword's length equals the bytes consumed;
        // the array and dictionary readers rely on this when they rewind by op.Name.Length.
        return Encoding.Latin1.GetString(_data, start, Position - start);
    }

    /// <summary>Read the next direct object or operator. Returns null at end of input.</summary>
    public PdfObject? ReadObject(int depth = 0)
    {
    // The label lets stray closers and unknown bytes be skipped without recursing.
    next:
        SkipWhitespace();
        if (Position >= _end) return null;
        // This caps recursion through nested arrays and dictionaries at 256 levels.
        if (depth > 256) throw new InvalidDataException("objects nested too deep");
        byte b = _data[Position];
        switch (b)
        {
            case (byte)'/': return ReadName();
            case (byte)'(': return ReadLiteralString();
            case (byte)'[':
            {
                Position++; // '['
                var items = new List<PdfObject>();
                while (true)
                {
                    SkipWhitespace();
                    if (Position >= _end) break;
                    if (_data[Position] == ']') { Position++; break; }
                    PdfObject? item = ReadObject(depth + 1);
                    // Null means the input ended inside the array, so the partial array is
                    // returned.
                    if (item is null) break;
                    if (item is PdfOperator op && !_content)
                    {
                        // Inside a file-mode array a stray keyword means something went wrong —
                        // bail out without consuming so the caller can recover.
                        if (op.Name is "endobj" or "stream" or "endstream") { Position -= op.Name.Length; break; }
                        continue; // ignore garbage
                    }
                    // In content mode, operators are kept as ordinary array items.
                    items.Add(item);
                }
                return new PdfArray(items);
            }
            case (byte)'<':
                // "<<" opens a dictionary, while a single "<" starts a hex string.
                if (Position + 1 < _end && _data[Position + 1] == '<') return ReadDict(depth);
                return ReadHexString();
            // Unmatched closing delimiters are dropped one byte at a time.
            case (byte)')':
            case (byte)'>':
            case (byte)']':
            case (byte)'}':
                Position++; // stray
                goto next;
            default:
            {
                if (b == '+' || b == '-' || b == '.' || (b >= '0' && b <= '9'))
                {
                    PdfNumber n = ReadNumber();
                    // For example, "12 0 R" yields PdfRef(12, 0), whereas for "12 0 obj" Position
                    // is reset after 12 and the number 12 is returned.
                    if (!_content && n.IsInteger && n.Value >= 0)
                    {
                        // maybe "num num R"
                        int save = Position;
                        SkipWhitespace();
                        // The generation must start with a digit, so "5 -1 R" stays as a plain
                        // number.
                        if (Position < _end && _data[Position] >= '0' && _data[Position] <= '9')
                        {
                            PdfNumber gen = ReadNumber();
                            SkipWhitespace();
                            // R must be followed by a non-regular byte or the end of input, so in
                            // "1 0 RG" the RG is not taken as a reference.
                            if (gen.IsInteger && Position < _end && _data[Position] == 'R'
                                && (Position + 1 >= _end || !IsRegular(_data[Position + 1])))
                            {
                                Position++;
                                return new PdfRef(n.Int, gen.Int);
                            }
                        }
                        // Resetting Position makes the second number get read again as its own
                        // token.
                        Position = save;
                    }
                    return n;
                }
                string? kw = ReadKeyword();
                // For example, '{' reaches this point because no case handles it.
                if (kw is null) { Position++; goto next; } // skip unknown byte
                // The values true, false and null map to shared instances; every other keyword,
                // including R on its own or endobj, becomes an operator for the caller to
                // interpret.
                return kw switch
                {
                    "true" => PdfBool.True,
                    "false" => PdfBool.False,
                    "null" => PdfNull.Instance,
                    _ => new PdfOperator(kw),
                };
            }
        }
    }

    private PdfDict ReadDict(int depth)
    {
        // ReadObject has already checked both bytes.
        Position += 2; // "<<"
        var d = new PdfDict();
        while (true)
        {
            SkipWhitespace();
            if (Position >= _end) break;
            if (_data[Position] == '>' && Position + 1 < _end && _data[Position + 1] == '>') { Position += 2; break; }
            // Keys must be names, so anything else is read as one object and thrown away.
            if (_data[Position] != '/')
            {
                // garbage inside dict - try to skip one object
                int save = Position;
                PdfObject? o = ReadObject(depth + 1);
                // In either mode, a structural keyword here ends the dictionary with Position back
                // on that keyword.
                if (o is PdfOperator op && op.Name is "endobj" or "stream" or "endstream" or "obj")
                {
                    Position = save;
                    break;
                }
                if (o is null) break;
                continue;
            }
            PdfName key = ReadName();
            SkipWhitespace();
            // A key directly before ">>" gets a null value, and the next pass then closes the
            // dictionary.
            if (Position < _end && _data[Position] == '>' && Position + 1 < _end && _data[Position + 1] == '>')
            {
                d.Items[key.Value] = PdfNull.Instance;
                continue;
            }
            PdfObject? value = ReadObject(depth + 1);
            if (value is null) break;
            if (value is PdfOperator vop && !_content)
            {
                // Rewinding by the keyword's length leaves Position on the keyword for the caller.
                if (vop.Name is "endobj" or "stream" or "endstream") { Position -= vop.Name.Length; break; }
                continue;
            }
            // Duplicate keys overwrite each other, so the last value wins.
            d.Items[key.Value] = value;
        }
        return d;
    }

    public PdfName ReadName()
    {
        // assumes current char == '/'
        Position++;
        var buffer = new List<byte>();
        while (Position < _end && IsRegular(_data[Position]))
        {
            byte b = _data[Position++];
            // A #xx escape becomes one byte; for example, "/A#20B" reads as "A B". A '#' that is
            // not followed by two hex digits is kept as is.
            if (b == '#' && Position + 1 < _end && IsHex(_data[Position]) && IsHex(_data[Position + 1]))
            {
                buffer.Add((byte)((HexVal(_data[Position]) << 4) | HexVal(_data[Position + 1])));
                Position += 2;
            }
            else buffer.Add(b);
        }
        byte[] bytes = buffer.ToArray();
        string s;
        // The strict decoder throws on invalid UTF-8, and the Latin1 fallback turns any byte
        // sequence into a name.
        try { s = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { s = Encoding.Latin1.GetString(bytes); }
        return new PdfName(s);
    }

    private PdfNumber ReadNumber()
    {
        int start = Position;
        bool hasDot = false;
        if (Position < _end && (_data[Position] == '+' || _data[Position] == '-')) Position++;
        // handle multiple leading signs loosely: PDF forbids, ignore
        while (Position < _end && (_data[Position] == '-' || _data[Position] == '+')) Position++;
        while (Position < _end)
        {
            byte b = _data[Position];
            if (b >= '0' && b <= '9') { Position++; continue; }
            // Only the first dot is taken, so "1.2.3" reads as 1.2 and leaves ".3" for the next
            // token.
            if (b == '.' && !hasDot) { hasDot = true; Position++; continue; }
            break;
        }
        string s = Encoding.Latin1.GetString(_data, start, Position - start);
        // The sign comes from how many minus signs there are: "--5" gives 5 and "+-5" gives -5.
        int sign = s.Count(c => c == '-') % 2 == 1 ? -1 : 1;
        s = s.TrimStart('+', '-');
        // A bare sign or a lone dot reads as the integer 0.
        if (s.Length == 0 || s == ".") return new PdfNumber(0, true);
        // Adding a leading zero lets ".5" parse as 0.5.
        if (s.StartsWith('.')) s = "0" + s;
        double v = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) * sign;
        // IsInteger only means there is no dot, so "3." is not an integer.
        return new PdfNumber(v, !hasDot);
    }

    private PdfString ReadLiteralString()
    {
        // assumes current char == '('
        Position++;
        var buffer = new List<byte>();
        // Depth counts unescaped parentheses, so balanced inner pairs stay in the content; for
        // example, "(a(b)c)" gives a(b)c.
        int depth = 1;
        while (Position < _end)
        {
            byte b = _data[Position++];
            if (b == '\\')
            {
                if (Position >= _end) break;
                byte e = _data[Position++];
                switch (e)
                {
                    case (byte)'n': buffer.Add((byte)'\n'); break;
                    case (byte)'r': buffer.Add((byte)'\r'); break;
                    case (byte)'t': buffer.Add((byte)'\t'); break;
                    case (byte)'b': buffer.Add(8); break;
                    case (byte)'f': buffer.Add(12); break;
                    // A backslash before an end of line continues the line: nothing is added, and
                    // CRLF is consumed as one break.
                    case (byte)'\r':
                        if (Position < _end && _data[Position] == '\n') Position++;
                        break;
                    case (byte)'\n': break;
                    default:
                        if (e >= '0' && e <= '7')
                        {
                            int octal = e - '0';
                            // Up to three octal digits are read, so "\101" gives 65. The byte cast
                            // keeps the low 8 bits, so "\777" (511) gives 255.
                            for (int i = 0; i < 2 && Position < _end && _data[Position] >= '0' && _data[Position] <= '7'; i++)
                                octal = octal * 8 + (_data[Position++] - '0');
                            buffer.Add((byte)octal);
                        }
                        else buffer.Add(e); // backslash before regular char = that char
                        break;
                }
                continue;
            }
            if (b == '(') { depth++; buffer.Add(b); continue; }
            if (b == ')') { if (--depth == 0) break; buffer.Add(b); continue; }
            // A bare CR or a CRLF inside the string becomes a single LF.
            if (b == '\r') { if (Position < _end && _data[Position] == '\n') Position++; buffer.Add((byte)'\n'); continue; }
            buffer.Add(b);
        }
        // If the string is unterminated, the bytes read up to _end are returned.
        return new PdfString(buffer.ToArray(), false);
    }

    private PdfString ReadHexString()
    {
        // assumes current char == '<'
        Position++;
        var buffer = new List<byte>();
        int hi = -1;
        while (Position < _end)
        {
            byte b = _data[Position++];
            if (b == '>') break;
            if (!IsHex(b)) continue; // ignore whitespace and junk
            int v = HexVal(b);
            if (hi < 0) hi = v;
            else { buffer.Add((byte)((hi << 4) | v)); hi = -1; }
        }
        // With an odd number of digits, the last one is padded with zero, so "<ABC>" gives AB C0.
        if (hi >= 0) buffer.Add((byte)(hi << 4));
        return new PdfString(buffer.ToArray(), true);
    }

    private static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9'
        || b is >= (byte)'a' and <= (byte)'f' || b is >= (byte)'A' and <= (byte)'F';

    /// <summary>
    /// OR-ing with 0x20 lowercases A–F; the method is only called on bytes that passed IsHex.
    /// </summary>
    private static int HexVal(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        _ => (b | 0x20) - 'a' + 10,
    };

    /// <summary>Find a raw byte pattern at or after <paramref name="from"/>; returns index or -1.</summary>
    public static int IndexOf(byte[] data, string needle, int from, int to = -1)
    {
        // Latin1 turns each needle char into a single byte.
        byte[] n = Encoding.Latin1.GetBytes(needle);
        to = to < 0 ? data.Length : Math.Min(to, data.Length);
        if (from < 0) from = 0;
        // The match index is relative to the span, so from is added back to give a buffer offset.
        int idx = data.AsSpan(from, Math.Max(0, to - from)).IndexOf(n);
        return idx < 0 ? -1 : from + idx;
    }

    public static int LastIndexOf(byte[] data, string needle, int from, int to)
    {
        byte[] n = Encoding.Latin1.GetBytes(needle);
        // Only matches lying entirely inside the from..to window are found, and the last of them
        // is returned.
        from = Math.Max(0, from);
        to = Math.Min(to, data.Length);
        int idx = data.AsSpan(from, Math.Max(0, to - from)).LastIndexOf(n);
        return idx < 0 ? -1 : from + idx;
    }
}
