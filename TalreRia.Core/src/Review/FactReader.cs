using System.Globalization;
using System.Text.RegularExpressions;
using TalreRia.Core.Detection;
using TalreRia.Core.Layout;

namespace TalreRia.Core.Review;

/// <summary>
/// Reads the business facts of an invoice by its layout.
///
/// A field's value can sit to the right of its label ("Invoice nr: FV/0123/14/2024"),
/// below it (a table cell) or - in tables - in a separate header line ("Date / Number of service,
/// Qty, Unit price, Total price"). The reader takes the nearest fragment that is not the label
/// itself: in the label's own line, then to the right on the same row, then on the next line below.
/// The value is read by its own print's format.
/// </summary>
internal static partial class FactReader
{
    /// <summary>
    /// The facts of a document. The number and the dates are taken where they first appear, the
    /// amounts where they last appear (the summary under the items); without a gross label the
    /// amount due stands for the gross. An IBAN is ours when its block names our company.
    /// </summary>
    public static DocumentFacts Read(IReadOnlyList<PageModel> pages, IdentityMatcher id)
    {
        var facts = new DocumentFacts();
        decimal? due = null;
        string? amountCurrency = null, anyCurrency = null;
        foreach (var page in pages)
            foreach (var s in page.Segments)
            {
                var lower = s.Text.ToLowerInvariant();
                var currency = CurrencyRegex().Match(s.Text) is { Success: true } c ? c.Value.ToUpperInvariant() : null;
                anyCurrency ??= currency;
                if (facts.InvoiceNumber == null && InvoiceNoRegex().Match(s.Text) is { Success: true } no)
                    facts.InvoiceNumber = no.Groups["n"].Value.TrimEnd('.');
                if (facts.IssueDate == null && Has(lower, IssueLabels)) facts.IssueDate = ValueRight(page, s, ParseDate, IssueLabels);
                if (facts.DueDate == null && Has(lower, DueLabels)) facts.DueDate = ValueRight(page, s, ParseDate, DueLabels);
                foreach (Match m in IbanRegex().Matches(s.Text))
                {
                    var iban = Regex.Replace(m.Value, @"\s", "");
                    var list = Block(page, s).Any(b => id.IsCompany(b.Text)) ? facts.OwnIbans : facts.CounterpartyIbans;
                    if (!list.Contains(iban)) list.Add(iban);
                }

                // A line that spells the amount in words holds no figures of its own ("Total amount in words: ...").
                if (Has(lower, WordsLabels))
                {
                    facts.AmountInWords ??= WordsNear(page, s);
                    continue;
                }
                // A rate label ("VAT 23%: 230,00") holds the tax amount after the rate.
                var vatRate = VatRateLabelRegex().Match(lower);
                var vat = vatRate.Success ? ParseAmount(s.Text[vatRate.Length..]) ?? ValueRight(page, s, ParseAmount)
                    : Has(lower, VatLabels) ? ValueRight(page, s, ParseAmount, VatLabels) : null;
                var read = 0;
                if (Has(lower, NetLabels) && ValueRight(page, s, ParseAmount, NetLabels) is { } net) { facts.Net = net; read++; }
                if (vat != null) { facts.Vat = vat; read++; }
                if (Has(lower, GrossLabels) && ValueRight(page, s, ParseAmount, GrossLabels) is { } gross) { facts.Gross = gross; read++; }
                if (Has(lower, DueTotalLabels) && ValueRight(page, s, ParseAmount, DueTotalLabels) is { } total) { due = total; read++; }
                if (read > 0) amountCurrency ??= currency;
            }
        facts.Gross ??= due;
        facts.Currency = amountCurrency ?? anyCurrency;
        return facts;
    }

    /// <summary>
    /// The block a line belongs to: the lines of its column (those spanning its left edge) above
    /// and below it, up to a gap of more than 1.8 line heights.
    /// </summary>
    private static List<Segment> Block(PageModel page, Segment line)
    {
        var column = page.Segments.Where(t => t.Box.X <= line.Box.X + 1 && t.Box.Right >= line.Box.X).OrderBy(t => t.Baseline).ToList();
        var i = column.IndexOf(line);
        var from = i;
        while (from > 0 && column[from].Baseline - column[from - 1].Baseline < 1.8 * column[from].Size) from--;
        var to = i;
        while (to < column.Count - 1 && column[to + 1].Baseline - column[to].Baseline < 1.8 * column[to].Size) to++;
        return column.GetRange(from, to - from + 1);
    }

    /// <summary>
    /// The first amount in a text, a percentage aside. The decimal part is a separator and two
    /// digits at the end; every other separator groups thousands.
    /// </summary>
    private static decimal? ParseAmount(string text)
    {
        foreach (Match m in AmountRegex().Matches(text))
        {
            if (text[(m.Index + m.Length)..].TrimStart().StartsWith("%", StringComparison.Ordinal)) continue;
            var v = m.Value;
            var cents = v.Length > 3 && v[^3] is '.' or ',';
            var whole = new string(v[..(cents ? v.Length - 3 : v.Length)].Where(char.IsDigit).ToArray());
            if (decimal.TryParse(whole + (cents ? "." + v[^2..] : ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)) return amount;
        }
        return null;
    }

    /// <summary>Does the text contain any of the labels.</summary>
    private static bool Has(string lower, string[] labels) => labels.Any(l => lower.Contains(l, StringComparison.Ordinal));

    /// <summary>
    /// The rate must follow the tax word within four non-digit characters, e.g. "VAT 23%" or "ПДВ:
    /// 20 %".
    /// </summary>
    private static Regex VatRateLabelRegex() => VatRateLabelRegexPattern;
    private static readonly Regex VatRateLabelRegexPattern = new(@"^\s*(vat|ptu|ндс|пдв|mwst|ust)\b[^\d]{0,4}\d{1,2}(?:[.,]\d+)?\s*%", RegexOptions.CultureInvariant);

    /// <summary>
    /// The value that goes with the label: first in the label's own line, then to the right on the same row,
    /// and only then just below it.
    /// </summary>
    private static T? ValueRight<T>(PageModel page, Segment label, Func<string, T?> parse, string[]? labels = null) where T : struct
    {
        var text = label.Text;

        // The line of a table may hold several labels at once ("Unit price | Total price"),
        // then the value is read after the first of them found in the line.
        if (labels != null)
        {
            var lower = text.ToLowerInvariant();
            // Labels are matched against the lower-cased copy, but the index is used on the
            // original text; ToLowerInvariant keeps the length for these scripts, so the slice
            // lines up.
            var best = labels.Select(l => (l, i: lower.IndexOf(l, StringComparison.Ordinal)))
                             .Where(x => x.i >= 0).OrderBy(x => x.i).FirstOrDefault();
            // When no label is found, best is the default tuple with a null label, which skips
            // this branch.
            if (best.l != null && parse(text[(best.i + best.l.Length)..]) is { } direct)
                return direct;
        }

        // Take the value by its own print: the part of the line after its last label.
        var colon = text.LastIndexOf(':');
        // Without a colon, fall back to the trailing digit run, e.g. "Unit price, Total price 1
        // 234,50 PLN" gives "1 234,50 PLN".
        var after = colon >= 0 ? text[(colon + 1)..] : LastLabelTail(text);
        if (parse(after) is { } value) return value;

        // Same row means baselines within 40% of the label's size (at least 2 units); the value
        // may start up to 2 units left of the label's right edge and at most 260 to the right of
        // it.
        foreach (var s in page.Segments.Where(s => s != label
            && Math.Abs(s.Baseline - label.Baseline) < Math.Max(2, 0.4 * label.Size)
            && s.Box.X >= label.Box.Right - 2 && s.Box.X - label.Box.Right < 260).OrderBy(s => s.Box.X))
            if (parse(s.Text) is { } h) return h;

        // Only the nearest line below within 1.8 line heights that overlaps the label horizontally
        // is tried; if it doesn't parse, the result is null rather than a search further down.
        var below = page.Segments.Where(s => s.Baseline > label.Baseline
            && s.Baseline - label.Baseline < label.Size * 1.8
            && s.Box.HorizontalOverlap(label.Box) > 0)
            .OrderBy(s => s.Baseline)
            .FirstOrDefault();
        return below == null ? null : parse(below.Text);
    }

    /// <summary>The tail of the line after its last label, where the value of a wide table (multi-column header) sits.</summary>
    private static string LastLabelTail(string text)
    {
        // A table header may hold several labels at once: "Date / Number of service, Qty, Unit price, Total price" -
        // then the value sits after the last of them. Take the run from a digit to the line end,
        // with at most a short word after it (a currency or a unit).
        var m = Regex.Match(text, @"[\d][\d\s.,/\-]*\S*\s*\p{L}{0,4}$");
        // An empty tail makes the parse fail, so the search moves on to neighbouring segments.
        return m.Success ? m.Value : "";
    }

    /// <summary>Amount in words ("Słownie: ..."): read by the words themselves, no digits at all.</summary>
    private static decimal? WordsNear(PageModel page, Segment label)
    {
        var parts = new List<string> { label.Text };
        // Collects up to about three lines below, taking the label's own line as well, so a phrase
        // wrapped over several lines is read as a whole.
        parts.AddRange(page.Segments.Where(s => s != label && s.Baseline > label.Baseline - 1
            && s.Baseline - label.Baseline < label.Size * 3.2 && s.Box.X >= label.Box.X - 5 && s.Box.X < label.Box.Right + 260)
            .OrderBy(s => s.Baseline).ThenBy(s => s.Box.X).Select(s => s.Text));
        var joined = string.Join(" ", parts);
        // The label before the amount in words ends with a colon ("Słownie: ..."),
        // cut it off: only the phrase counts.
        var colon = joined.IndexOf(':');
        // Only the first colon is cut, so a colon later in the phrase stays in it.
        if (colon >= 0) joined = joined[(colon + 1)..];
        // The first chunk that parses wins, so the document currency is taken over a conversion
        // given after the slash.
        foreach (var chunk in joined.Split('/')) // "... USD / ... EUR" - the document currency comes first
            if (NumberWords.Parse(chunk) is { } w) return w;
        return null;
    }

    public static DateOnly? ParseDate(string text)
    {
        var t = text.Trim();
        Match m = Regex.Match(t, @"\b(\d{4})-(\d{2})-(\d{2})\b");
        if (m.Success && TryDate(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), out DateOnly d)) return d;
        // Day comes first here, so "03/04/2024" reads as 3 April; a month-first date only matches
        // when the day is over 12 and even then is read the wrong way round or rejected.
        m = Regex.Match(t, @"\b(\d{1,2})[./](\d{1,2})[./](\d{4})\b"); // dd.mm.yyyy / dd/mm/yyyy (international format)
        if (m.Success && TryDate(int.Parse(m.Groups[3].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value), out d)) return d;
        var low = t.ToLowerInvariant();
        m = Regex.Match(low, @"\b(" + string.Join('|', Months) + @")\s+(\d{1,2}),?\s+(\d{4})\b");
        // Months lists English names only; IndexOf + 1 turns the matched name into 1..12.
        if (m.Success && TryDate(int.Parse(m.Groups[3].Value), Array.IndexOf(Months, m.Groups[1].Value) + 1, int.Parse(m.Groups[2].Value), out d)) return d;
        m = Regex.Match(low, @"\b(\d{1,2})\s+(" + string.Join('|', Months) + @")\s+(\d{4})\b");
        if (m.Success && TryDate(int.Parse(m.Groups[3].Value), Array.IndexOf(Months, m.Groups[2].Value) + 1, int.Parse(m.Groups[1].Value), out d)) return d;
        return null;
    }

    private static bool TryDate(int y, int mo, int d, out DateOnly date)
    {
        date = default;
        // The year window 1990..2100 turns away stray digit runs such as reference numbers; the
        // day check against DaysInMonth runs before construction, so "31.02.2024" yields false
        // instead of throwing.
        if (y is < 1990 or > 2100 || mo is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(y, mo)) return false;
        date = new DateOnly(y, mo, d);
        return true;
    }

    /// <summary>Amount: in a European format ("1 234,50", "1.234,50") or in a foreign one ("1234.50") - the notation is told by the separators.</summary>
    private static Regex AmountRegex() => AmountRegexPattern;
    private static readonly Regex AmountRegexPattern = new(@"(?<![\d.,])\d{1,3}(?:[ \u00A0.,]\d{3})+(?:[.,]\d{2})?(?![\d])|(?<![\d.,])\d+(?:[.,]\d{2})?(?![\d.,])");

    private static Regex InvoiceNoRegex() => InvoiceNoRegexPattern;
    private static readonly Regex InvoiceNoRegexPattern = new(@"(?:invoice\s*(?:no\.?|nr\.?|number|#)|faktura\s*(?:numer|nr\.?)(?:\s*/\s*invoice\s*no\.?)?|document\s*number|рахунок\s*№|счет\s*№|счёт\s*№)\s*[:.]?\s*(?<n>[A-Za-z0-9][A-Za-z0-9\-/.]{1,30})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static Regex CurrencyRegex() => CurrencyRegexPattern;
    private static readonly Regex CurrencyRegexPattern = new(@"\b(EUR|EURO|USD|PLN|UAH|GBP|CHF|USDT)\b", RegexOptions.IgnoreCase);

    private static Regex IbanRegex() => IbanRegexPattern;
    private static readonly Regex IbanRegexPattern = new(@"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?\b");

    private static readonly string[] IssueLabels = { "issue date", "date of issue", "invoice date", "data wystawienia", "дата виставлення", "дата выставления", "дата складання", "дата составления" };
    private static readonly string[] DueLabels = { "due date", "payment due", "termin płatności", "термін оплати", "срок оплаты", "pay by", "payment deadline", "zahlbar bis", "fällig" };
    private static readonly string[] NetLabels = { "total net", "net total", "wartość netto", "razem netto", "subtotal", "сума без пдв", "сумма без ндс" };
    private static readonly string[] VatLabels = { "vat amount", "wartość vat", "kwota vat", "сума пдв", "сумма ндс", "tax amount" };
    private static readonly string[] GrossLabels = { "total gross", "wartość brutto", "gross total", "grand total", "всього з пдв", "всего с ндс" };
    private static readonly string[] DueTotalLabels = { "total due", "do zapłaty", "total to be paid", "amount due", "to be paid", "до сплати", "к оплате", "total amount" };
    private static readonly string[] WordsLabels = { "in words", "słownie", "say total", "сума прописом", "сумма прописью", "amount in words" };
    private static readonly string[] Months = { "january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december" };
}
