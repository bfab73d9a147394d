/*
 * Pairs a signature slot with one nearby date slot and picks the date format to write there.
 * MatchDates keeps dates on the same page whose centre lies in the signature's column (set by
 * AssignColumns) and within a vertical window, then takes the nearest. DateFormatFor tries text on
 * the date's own line, then the most frequent format across all pages, then the profile default.
 * DetectFormat recognises numeric, ISO and English month-name dates, and FormatDate renders with
 * the invariant culture. Describe builds a short localized label for a slot.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TalreRia.Core.Layout;

namespace TalreRia.Core.Detection;

internal sealed partial class Analyzer
{
    /// <summary>
    /// Find the date slot that pairs with this signature: the nearest one in its column, from a little
    /// above to somewhat below it. At most one date is returned.
    /// </summary>
    public List<(Slot Date, string Format)> MatchDates(Slot chosen, List<Slot> dates, IReadOnlyList<PageModel> pages)
    {
        // Holds at most one pair; the list shape lets callers treat "no date" as an empty result.
        var result = new List<(Slot, string)>();
        var candidates = dates
            .Where(d => d.Page.Number == chosen.Page.Number)
            .Where(d => d.Anchor.CenterX >= chosen.Column.X && d.Anchor.CenterX <= chosen.Column.Right)
            .Where(d => {
                // Y grows downward, so the window reaches 70 above and 130 below; with the
                // signature at 520, a date at 600 (delta 80) qualifies but one at 440 (delta -80)
                // does not.
                var delta = d.RefY - chosen.RefY;
                return delta > -70 && delta < 130;
            })
            .OrderBy(d => Math.Abs(d.RefY - chosen.RefY))
            .ToList();

        // No date in the column and window gives an empty list.
        if (candidates.Count == 0) return result;
        var primary = candidates[0];
        result.Add((primary, DateFormatFor(primary, pages)));
        return result;
    }

    /// <summary>
    /// Same-line means a baseline within 4 of the date's own segment, or of its LineY when it has
    /// none, excluding that segment itself.
    /// </summary>
    private string DateFormatFor(Slot dateSlot, IReadOnlyList<PageModel> pages)
    {
        // Same line first, then the whole document, most frequent format wins.
        foreach (var s in dateSlot.Page.Segments
            .Where(s => Math.Abs(s.Baseline - (dateSlot.OwnSegment?.Baseline ?? dateSlot.LineY)) < 4
                    && s != dateSlot.OwnSegment)
            .Select(s => s.Text))
        {
            var format = DetectFormat(s);
            if (format is not null) return format;
        }

        // OrderByDescending is stable, so on a tie the format first seen in page and segment order
        // wins.
        var counts = new Dictionary<string, int>();
        foreach (var page in pages)
        foreach (var seg in page.Segments)
        {
            var f = DetectFormat(seg.Text);
            if (f is not null) counts[f] = counts.GetValueOrDefault(f) + 1;
        }
        if (counts.Count > 0)
            return counts.OrderByDescending(kv => kv.Value).First().Key;

        return _profile.DefaultDateFormat ?? "dd.MM.yyyy";
    }

    internal static string? DetectFormat(string text)
    {
        // The backreference forces both separators to match; the first number is taken as the day,
        // so "5.03.2024" gives "d.MM.yyyy".
        if (Regex.Match(text, @"\b(\d{1,2})([./-])(\d{1,2})\2(\d{4})\b") is { Success: true } m)
        {
            var sep = m.Groups[2].Value;
            var d = m.Groups[1].Value.Length == 2 ? "dd" : "d";
            var mo = m.Groups[3].Value.Length == 2 ? "MM" : "M";
            return $"{d}{sep}{mo}{sep}yyyy";
        }
        // Checked after the day-first pattern, which cannot match here because it needs a
        // four-digit year at the end.
        if (Regex.IsMatch(text, @"\b\d{4}-\d{2}-\d{2}\b")) return "yyyy-MM-dd";

        // Lower-casing lets the lower-case Months list match "March" or "MARCH".
        var low = text.ToLowerInvariant();
        // "March 5, 2024" gives "MMMM d, yyyy"; a two-digit day gives "MMMM dd, yyyy".
        if (Regex.Match(low, @"\b(" + string.Join('|', Months) + @")\s+(\d{1,2}),\s*\d{4}\b") is { Success: true } e)
            return e.Groups[2].Value.Length == 2 ? "MMMM dd, yyyy" : "MMMM d, yyyy";
        // Day width is not tracked here: "05 March 2024" also gives "d MMMM yyyy".
        if (Regex.Match(low, @"\b\d{1,2}\s+(" + string.Join('|', Months) + @")\s+\d{4}\b").Success)
            return "d MMMM yyyy";
        return null;
    }

    /// <summary>
    /// The invariant culture makes MMMM produce English month names, matching what DetectFormat
    /// recognises.
    /// </summary>
    public static string FormatDate(DateOnly date, string format)
        => date.ToString(format, CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ helpers

    public static string Describe(Slot s)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(s.Kind switch { SlotKind.Underscore => Localizer.SlotUnderscore, SlotKind.DrawnLine => Localizer.SlotDrawnLine, SlotKind.Caption => Localizer.SlotCaption, _ => Localizer.SlotField });
        var label = s.Kind == SlotKind.Caption ? s.LabelText : s.Left;
        // Underscores are removed before the label is cut to 50 characters and quoted.
        if (!string.IsNullOrWhiteSpace(label)) sb.Append(' ').Append(Localizer.Quote(Truncate(label.Replace("_", "").Trim(), 50)));
        return sb.ToString();
    }

    /// <summary>
    /// A cut string ends with an ellipsis, so its length is n + 1.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "…";
}
