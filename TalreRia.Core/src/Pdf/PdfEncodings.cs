using System.Globalization;
using System.Text;

namespace TalreRia.Core.Pdf;

/// <summary>
/// The simple-font encodings the PDF specification publishes (Annex D) and the glyph names of the
/// Adobe Glyph List that fonts use in them and in <c>/Differences</c>.
/// </summary>
internal static class PdfEncodings
{
    /// <summary>WinAnsiEncoding, code → character (Windows code page 1252).</summary>
    public static readonly string WinAnsi = Latin1With(0x80,
        "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ");

    /// <summary>MacRomanEncoding, code → character.</summary>
    public static readonly string MacRoman = Latin1With(0x80,
        "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø" +
        "¿¡¬√ƒ≈∆«»…\u00A0ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄¤‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\uF8FFÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ");

    /// <summary>StandardEncoding, code → glyph name; null where the code is unused.</summary>
    public static readonly string?[] StandardNames = BuildStandard();

    private static string Latin1With(int from, string high)
    {
        var chars = new char[256];
        for (int i = 0; i < 256; i++) chars[i] = (char)i;
        high.CopyTo(0, chars, from, high.Length);
        return new string(chars);
    }

    private static string?[] BuildStandard()
    {
        var names = new string?[256];
        // Printable ASCII, except that 0x27 and 0x60 are the curly quotes in this encoding.
        string ascii = "space exclam quotedbl numbersign dollar percent ampersand quoteright parenleft parenright asterisk plus comma hyphen period slash " +
                       "zero one two three four five six seven eight nine colon semicolon less equal greater question at";
        int code = 0x20;
        foreach (var n in ascii.Split(' ')) names[code++] = n;
        for (char c = 'A'; c <= 'Z'; c++) names[c] = c.ToString();
        code = 0x5B;
        foreach (var n in "bracketleft backslash bracketright asciicircum underscore quoteleft".Split(' ')) names[code++] = n;
        for (char c = 'a'; c <= 'z'; c++) names[c] = c.ToString();
        code = 0x7B;
        foreach (var n in "braceleft bar braceright asciitilde".Split(' ')) names[code++] = n;
        // The upper half, as code:name pairs (hexadecimal codes).
        const string high =
            "A1:exclamdown A2:cent A3:sterling A4:fraction A5:yen A6:florin A7:section A8:currency A9:quotesingle " +
            "AA:quotedblleft AB:guillemotleft AC:guilsinglleft AD:guilsinglright AE:fi AF:fl B1:endash B2:dagger " +
            "B3:daggerdbl B4:periodcentered B6:paragraph B7:bullet B8:quotesinglbase B9:quotedblbase BA:quotedblright " +
            "BB:guillemotright BC:ellipsis BD:perthousand BF:questiondown C1:grave C2:acute C3:circumflex C4:tilde " +
            "C5:macron C6:breve C7:dotaccent C8:dieresis CA:ring CB:cedilla CD:hungarumlaut CE:ogonek CF:caron " +
            "D0:emdash E1:AE E3:ordfeminine E8:Lslash E9:Oslash EA:OE EB:ordmasculine F1:ae F5:dotlessi F8:lslash " +
            "F9:oslash FA:oe FB:germandbls";
        foreach (var pair in high.Split(' '))
            names[int.Parse(pair[..2], NumberStyles.HexNumber)] = pair[3..];
        return names;
    }

    /// <summary>Glyph names whose text is not the name itself, a letter with an accent, or a <c>uniXXXX</c>/<c>uXXXX</c> code.</summary>
    private static readonly Dictionary<string, string> Named = BuildNamed();

    private static Dictionary<string, string> BuildNamed()
    {
        // name:hex pairs; the hex is the Unicode code point.
        const string table =
            "space:20 exclam:21 quotedbl:22 numbersign:23 dollar:24 percent:25 ampersand:26 quotesingle:27 parenleft:28 " +
            "parenright:29 asterisk:2A plus:2B comma:2C hyphen:2D period:2E slash:2F zero:30 one:31 two:32 three:33 four:34 " +
            "five:35 six:36 seven:37 eight:38 nine:39 colon:3A semicolon:3B less:3C equal:3D greater:3E question:3F at:40 " +
            "bracketleft:5B backslash:5C bracketright:5D asciicircum:5E underscore:5F grave:60 braceleft:7B bar:7C " +
            "braceright:7D asciitilde:7E nbspace:A0 nonbreakingspace:A0 exclamdown:A1 cent:A2 sterling:A3 currency:A4 " +
            "yen:A5 brokenbar:A6 section:A7 dieresis:A8 copyright:A9 ordfeminine:AA guillemotleft:AB logicalnot:AC " +
            "sfthyphen:AD registered:AE macron:AF degree:B0 plusminus:B1 twosuperior:B2 threesuperior:B3 acute:B4 mu:B5 " +
            "paragraph:B6 periodcentered:B7 middot:B7 cedilla:B8 onesuperior:B9 ordmasculine:BA guillemotright:BB " +
            "onequarter:BC onehalf:BD threequarters:BE questiondown:BF AE:C6 Eth:D0 multiply:D7 Oslash:D8 Thorn:DE " +
            "germandbls:DF ae:E6 eth:F0 divide:F7 oslash:F8 thorn:FE Dcroat:110 dcroat:111 dotlessi:131 Lslash:141 " +
            "lslash:142 OE:152 oe:153 florin:192 circumflex:2C6 caron:2C7 breve:2D8 dotaccent:2D9 ring:2DA ogonek:2DB " +
            "tilde:2DC hungarumlaut:2DD pi:3C0 endash:2013 emdash:2014 quoteleft:2018 quoteright:2019 quotesinglbase:201A " +
            "quotedblleft:201C quotedblright:201D quotedblbase:201E dagger:2020 daggerdbl:2021 bullet:2022 ellipsis:2026 " +
            "perthousand:2030 guilsinglleft:2039 guilsinglright:203A fraction:2044 Euro:20AC afii61352:2116 trademark:2122 " +
            "Omega:2126 partialdiff:2202 Delta:2206 product:220F summation:2211 minus:2212 radical:221A infinity:221E " +
            "integral:222B approxequal:2248 notequal:2260 lessequal:2264 greaterequal:2265 lozenge:25CA ff:FB00 fi:FB01 " +
            "fl:FB02 ffi:FB03 ffl:FB04";
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in table.Split(' '))
        {
            int colon = pair.IndexOf(':');
            map[pair[..colon]] = ((char)int.Parse(pair[(colon + 1)..], NumberStyles.HexNumber)).ToString();
        }
        // Cyrillic, which fonts name afii10017… in the order of the alphabet (Ё and ё sit after Е and е).
        const string upper = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯҐЂЃЄЅІЇЈЉЊЋЌЎ";
        const string lower = "абвгдеёжзийклмнопрстуфхцчшщъыьэюяґђѓєѕіїјљњћќў";
        for (int i = 0; i < upper.Length; i++)
        {
            map["afii" + (10017 + i)] = upper[i].ToString();
            map["afii" + (10065 + i)] = lower[i].ToString();
        }
        map["afii10145"] = "Џ";
        map["afii10193"] = "џ";
        return map;
    }

    /// <summary>Accent suffixes of glyph names ("Eacute", "aogonek") and the combining mark each adds.</summary>
    private static readonly (string Suffix, char Mark)[] Accents =
    [
        ("acute", '\u0301'), ("grave", '\u0300'), ("circumflex", '\u0302'), ("tilde", '\u0303'),
        ("dieresis", '\u0308'), ("ring", '\u030A'), ("cedilla", '\u0327'), ("caron", '\u030C'),
        ("ogonek", '\u0328'), ("dotaccent", '\u0307'), ("macron", '\u0304'), ("breve", '\u0306'),
        ("hungarumlaut", '\u030B'), ("commaaccent", '\u0326'),
    ];

    /// <summary>
    /// The text a glyph name stands for, by the Adobe Glyph List rules: a suffix after a period is
    /// ignored, underscores join ligature parts, <c>uniXXXX…</c> and <c>uXXXX</c> give the code
    /// points; null when the name is unknown.
    /// </summary>
    public static string? FromGlyphName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        int dot = name!.IndexOf('.');
        if (dot >= 0) name = name[..dot];
        if (name.Length == 0) return null;
        if (name.Contains('_'))
        {
            var sb = new StringBuilder();
            foreach (var part in name.Split('_'))
            {
                if (Component(part) is not { } t) return null;
                sb.Append(t);
            }
            return sb.ToString();
        }
        return Component(name);
    }

    private static string? Component(string name)
    {
        if (Named.TryGetValue(name, out var known)) return known;
        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z' or >= 'a' and <= 'z') return name;

        // uniXXXX, several code points in a row allowed
        if (name.Length >= 7 && (name.Length - 3) % 4 == 0 && name.StartsWith("uni", StringComparison.Ordinal))
        {
            var sb = new StringBuilder();
            for (int i = 3; i < name.Length; i += 4)
            {
                if (Hex(name.Substring(i, 4)) is not { } cp) return null;
                sb.Append(char.ConvertFromUtf32(cp));
            }
            return sb.ToString();
        }
        // uXXXX to uXXXXXX, one code point
        if (name.Length is >= 5 and <= 7 && name[0] == 'u' && Hex(name[1..]) is { } u)
            return char.ConvertFromUtf32(u);

        // A letter with an accent, composed: "Eacute" → "É", "zdotaccent" → "ż".
        if (name.Length > 1 && name[0] is >= 'A' and <= 'Z' or >= 'a' and <= 'z')
            foreach (var (suffix, mark) in Accents)
                if (name.Length == suffix.Length + 1 && name.EndsWith(suffix, StringComparison.Ordinal))
                {
                    var composed = (name[0].ToString() + mark).Normalize(NormalizationForm.FormC);
                    return composed.Length == 1 ? composed : null;
                }
        return null;
    }

    /// <summary>A code point written in hexadecimal, outside the surrogate range; null otherwise.</summary>
    private static int? Hex(string s)
    {
        if (!int.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int v)) return null;
        return v is (>= 0 and < 0xD800) or (> 0xDFFF and <= 0x10FFFF) ? v : null;
    }
}
