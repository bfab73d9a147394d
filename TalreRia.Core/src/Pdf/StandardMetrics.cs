/*
 * Supplies per-character advance-width functions for the standard PDF fonts. It strips a subset
 * prefix, picks a width table from keywords in the font name, and returns a closure that measures
 * one character. The five tables are built once from space-separated rows when the class
 * initialises. Each table holds the 95 codes 32–126, so code c sits at index c − 32. Characters
 * outside that range are folded to an ASCII base letter or scaled from a nearby entry or the
 * font's fallback width.
 */
using System.Globalization;

namespace TalreRia.Core.Pdf;

/// <summary>
/// Advance widths for the PDF standard Type-1 fonts, indexed by character code 32–126.
/// </summary>
internal static class StandardMetrics
{
    private static readonly short[] Helvetica = Parse(
        "278 278 355 556 556 889 667 191 333 333 389 584 278 333 278 278",
        "556 556 556 556 556 556 556 556 556 556 278 278 584 584 584 556",
        "1015 667 667 722 722 667 611 778 722 278 500 667 556 833 722 778",
        "667 778 722 667 611 722 667 944 667 667 611 278 278 278 469 556",
        "333 556 556 500 556 556 278 556 556 222 222 500 222 833 556 556",
        "556 556 333 500 278 556 500 722 500 500 500 334 260 334 584");

    private static readonly short[] HelveticaBold = Parse(
        "278 333 474 556 556 889 722 238 333 333 389 584 278 333 278 278",
        "556 556 556 556 556 556 556 556 556 556 333 333 584 584 584 611",
        "975 722 722 722 722 667 611 778 722 278 556 722 611 833 722 778",
        "667 778 722 667 611 722 667 944 667 667 611 333 278 333 584 556",
        "333 556 611 556 611 556 333 611 611 278 278 556 278 889 611 611",
        "611 611 389 556 333 611 556 778 556 556 500 389 280 389 584");

    private static readonly short[] TimesRoman = Parse(
        "250 333 408 500 500 833 778 180 333 333 500 564 250 333 250 278",
        "500 500 500 500 500 500 500 500 500 500 278 278 564 564 564 444",
        "921 722 667 667 722 611 556 722 722 333 389 722 611 889 722 722",
        "556 722 667 556 611 722 722 944 722 722 611 333 278 333 469 500",
        "333 444 500 444 500 444 333 500 500 278 278 500 278 778 500 500",
        "500 500 333 389 278 500 500 722 500 500 444 480 200 480 541");

    private static readonly short[] TimesBold = Parse(
        "250 333 555 500 500 1000 833 278 333 333 500 570 250 333 250 278",
        "500 500 500 500 500 500 500 500 500 500 333 333 570 570 570 500",
        "930 722 667 722 722 667 611 778 778 389 500 778 667 944 722 778",
        "611 778 722 556 667 722 722 1000 722 722 667 333 278 333 581 500",
        "333 500 556 444 556 444 333 500 556 278 333 556 278 833 556 500",
        "556 556 444 389 333 556 500 722 500 500 444 394 220 394 520");

    private static readonly short[] TimesItalic = Parse(
        "250 333 420 500 500 833 778 214 333 333 500 675 250 333 250 278",
        "500 500 500 500 500 500 500 500 500 500 333 333 675 675 675 500",
        "920 611 611 667 722 611 611 722 722 333 444 667 556 833 667 722",
        "611 722 611 500 556 722 611 833 611 556 556 389 278 389 422 500",
        "333 500 500 444 500 444 278 500 500 278 278 444 278 722 500 500",
        "500 500 389 389 278 500 444 667 444 444 389 400 275 400 541");

    /// <summary>
    /// Concatenates all rows in order, so the row split is only for layout and the running position
    /// gives the index.
    /// </summary>
    private static short[] Parse(params string[] rows)
    {
        // RemoveEmptyEntries ignores repeated spaces, and InvariantCulture keeps parsing
        // independent of the host locale.
        return rows.SelectMany(r => r.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                   .Select(s => short.Parse(s, CultureInfo.InvariantCulture))
                   .ToArray();
    }

    /// <summary>
    /// Width of a known standard font, or null if the font is not one.
    /// </summary>
    public static Func<string, double>? For(string baseFont)
    {
        // "ABCDEF+Calibri" — the subset prefix ends with a plus.
        var name = baseFont.Contains('+')
            ? baseFont[(baseFont.IndexOf('+') + 1)..]
            : baseFont;
        // All keyword tests below compare against this lower-cased name, so matching is
        // case-insensitive.
        var low = name.ToLowerInvariant();

        // These flags only affect the table choice in the serif and sans branches; the fixed-width
        // branches ignore them.
        var bold   = low.Contains("bold") || low.Contains("black") || low.Contains("heavy");
        var italic = low.Contains("italic") || low.Contains("oblique");

        short[] table;
        double fallback;

        // Tested before the family checks, so a name such as "DejaVu Sans Mono" yields a constant
        // 600 rather than a sans table.
        if (low.Contains("courier") || low.Contains("mono"))
            return _ => 600;
        if (low.Contains("symbol") || low.Contains("dingbat"))
            return _ => 600;

        // The "sans" exclusions send names like "Noto Sans Serif" to the Helvetica branch instead.
        if (low.Contains("times") || (low.Contains("roman") && !low.Contains("sans"))
            || (low.Contains("serif") && !low.Contains("sans"))
            || low.Contains("georgia") || low.Contains("cambria"))
        {
            // Bold wins over italic, so a bold-italic name gets TimesBold.
            table = bold ? TimesBold : italic ? TimesItalic : TimesRoman;
            fallback = 500;
        }
        else if (low.Contains("helvetica") || low.Contains("arial") || low.Contains("sans")
                 || low.Contains("calibri") || low.Contains("verdana") || low.Contains("tahoma"))
        {
            // Sans fonts have no italic table, so an oblique sans name uses the upright one.
            table = bold ? HelveticaBold : Helvetica;
            fallback = 556;
        }
        else
        {
            // Any name that matches no keyword returns null.
            return null;
        }

        // The closure captures the chosen table and fallback, so each call only does a lookup.
        return text => Width(table, fallback, text);
    }

    private static double Width(short[] table, double fallback, string text)
    {
        // Only the first character of the string is measured; empty or null input gets the
        // fallback.
        if (string.IsNullOrEmpty(text)) return fallback;
        // For example, "A" is code 65 and reads index 33.
        var c = text[0];

        // Printable ASCII maps straight onto the table.
        if (c >= 32 && c <= 126) return table[c - 32];
        // A no-break space takes the width of an ordinary space, which is entry 0.
        if (c == '\u00A0') return table[0];

        // Accented letters decompose to their ASCII base letter.
        var folded = text.Normalize(System.Text.NormalizationForm.FormD);
        // FormD splits "é" into "e" plus a combining accent, so folded[0] is 'e' and the lookup
        // uses index 69.
        if (folded.Length > 0 && folded[0] >= 32 && folded[0] <= 126)
            return table[folded[0] - 32];

        // Characters that fold to nothing printable are estimated from related ASCII entries or
        // from multiples of the fallback, for example an en dash is 1.5 times the hyphen width,
        // and a Cyrillic capital is 1.3 times the fallback.
        return c switch
        {
            'ł' => table['l' - 32],
            'Ł' => table['L' - 32],
            'ø' => table['o' - 32],
            'Ø' => table['O' - 32],
            '–' => table['-' - 32] * 1.5,
            '—' => fallback * 1.8,
            '‘' or '’' or '‚' => table['\'' - 32] * 1.2,
            '“' or '”' or '„' => table['"' - 32],
            '•' => fallback * 0.6,
            '…' => fallback * 1.8,
            '€' => fallback,
            _ when c is >= 'Ѐ' and <= 'ӿ' => char.IsUpper(c) ? fallback * 1.3 : fallback,
            _ => fallback,
        };
    }
}
