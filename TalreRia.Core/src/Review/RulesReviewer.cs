/*
 * Reviews one document by running a fixed sequence of checks that each append red flags to one
 * shared list, then returns those flags sorted by severity together with the extracted facts.
 * Facts are read from the page models once and shared by the totals, dates, own-IBAN and history
 * checks. The structure check walks the top of the object graph as text, and the hidden-text check
 * reads each page's hidden runs. The structure and history checks swallow read failures, so flags
 * added before such a failure are kept.
 */
using TalreRia.Core.Detection;
using TalreRia.Core.Layout;
using TalreRia.Core.Pdf;

namespace TalreRia.Core.Review;

/// <summary>
/// Deterministic recipient checks: red flags from the document structure, the
/// hidden-text model and the totals, plus comparison against the recipient's own
/// signing history.
/// </summary>
internal static class RulesReviewer
{
    public static ReviewResult Run(
        PdfFile doc, IReadOnlyList<PageModel> pages, DocumentAnalysis analysis,
        SignerProfile profile, SigningHistory? history, string sha256, DateOnly today)
    {
        var id = new IdentityMatcher(profile);
        var flags = new List<RedFlag>();
        // Computed once here; the same facts drive several checks and are returned in the result.
        var facts = FactReader.Read(pages, id);

        Structure(doc, flags);
        HiddenText(pages, flags);
        Totals(facts, flags);
        Dates(facts, flags, today);
        OwnIbans(facts, profile, flags);
        // Without a history object, no comparison with earlier signings happens.
        if (history != null) History(history, analysis, facts, sha256, flags);

        // OrderByDescending is a stable sort, so flags of equal severity keep the order in which
        // the checks added them.
        return new ReviewResult { Flags = flags.OrderByDescending(f => f.Severity).ToList(), Facts = facts };
    }

    // ---- Structure: scripts, auto-execution, attachments ----

    private static void Structure(PdfFile doc, List<RedFlag> flags)
    {
        // An exception here ends only this scan; any flag already added stays in the list.
        try
        {
            var catalog = doc.Catalog;
            var description = Describe(doc, catalog, 0);
            // Describe writes a space after every key, so "/JS " matches the key JS itself and not
            // a longer key that starts with JS.
            if (description.Contains("/JavaScript") || description.Contains("/JS "))
                flags.Add(new RedFlag { Severity = FlagSeverity.Critical, Category = "javascript", Message = Localizer.FlagJavaScript });
            if (description.Contains("/Launch"))
                flags.Add(new RedFlag { Severity = FlagSeverity.Critical, Category = "javascript", Message = Localizer.FlagLaunch });
            if (description.Contains("/EmbeddedFiles"))
                flags.Add(new RedFlag { Severity = FlagSeverity.Warning, Category = "attachment", Message = Localizer.FlagAttachments });
        }
        catch { /* structure scan is best effort */ }
    }

    /// <summary>Crude textual rendering of the top of the object graph, enough to spot risky keys.</summary>
    private static string Describe(PdfFile doc, PdfObject? obj, int depth)
    {
        // The depth cap stops the walk on cyclic or deep graphs, such as long Next chains;
        // anything deeper contributes nothing.
        if (depth > 4 || obj == null) return "";
        if (obj is PdfRef)
        {
            // A reference that cannot be resolved is treated as empty rather than failing the
            // scan.
            try { obj = doc.Resolve(obj); }
            catch { return ""; }
        }
        var sb = new System.Text.StringBuilder();
        switch (obj)
        {
            // A stream is described by its dictionary at the same depth.
            case PdfStream st: return Describe(doc, st.Dict, depth);
            case PdfDict d:
                foreach (var (key, value) in d.Items)
                {
                    sb.Append('/').Append(key).Append(' ');
                    // Only these keys are followed; every other key adds just its name, so its
                    // value is never inspected.
                    if (key is "OpenAction" or "JavaScript" or "AA" or "Names" or "EmbeddedFiles" or "Next" or "A" or "S")
                        sb.Append(Describe(doc, value, depth + 1)).Append(' ');
                }
                break;
            case PdfArray a:
                // Only the first 32 array items are described.
                foreach (var item in a.Items.Take(32)) sb.Append(Describe(doc, item, depth + 1)).Append(' ');
                break;
            // Names keep their slash, so an action dictionary with S set to Launch renders as "/S
            // /Launch" and is caught by the Launch check. Numbers, strings and other objects add
            // nothing.
            case PdfName n: sb.Append('/').Append(n.Value); break;
        }
        return sb.ToString();
    }

    // ---- Hidden text ----

    private static void HiddenText(IReadOnlyList<PageModel> pages, List<RedFlag> flags)
    {
        foreach (var page in pages)
            foreach (var h in page.Hidden)
            {
                // Quotes are capped at 80 characters; a 100-character run becomes its first 80
                // characters plus an ellipsis.
                var quote = h.Text.Length > 80 ? h.Text[..80] + "…" : h.Text;
                // Any kind not listed here is reported as off-page text.
                var (sev, msg) = h.Kind switch
                {
                    HiddenKind.Invisible => (FlagSeverity.Critical, Localizer.FlagInvisibleText),
                    HiddenKind.White => (FlagSeverity.Critical, Localizer.FlagWhiteText),
                    HiddenKind.Tiny => (FlagSeverity.Warning, Localizer.FlagTinyText),
                    _ => (FlagSeverity.Warning, Localizer.FlagOffPageText),
                };
                flags.Add(new RedFlag { Severity = sev, Category = "hidden-text", Message = msg, Quote = quote, Page = page.Number });
            }
    }

    // ---- Totals ----

    private static void Totals(DocumentFacts f, List<RedFlag> flags)
    {
        if (f.Net is { } net && f.Vat is { } vat && f.Gross is { } gross)
        {
            // The tolerance allows cent rounding: with net 100.00 and VAT 19.00, a gross of 119.01
            // passes and 119.02 is flagged.
            if (Math.Abs(net + vat - gross) > 0.011M)
                flags.Add(new RedFlag { Severity = FlagSeverity.Critical, Category = "totals", Message = Localizer.FlagTotals(net, vat, gross) });
        }
        // The amount in words should match the payable total.
        if (f.AmountInWords is { } words && f.Gross is { } g && Math.Abs(Math.Floor(g) - words) >= 1)
            flags.Add(new RedFlag { Severity = FlagSeverity.Warning, Category = "amount-in-words", Message = Localizer.FlagAmountInWords(words, g) });
    }

    private static void Dates(DocumentFacts f, List<RedFlag> flags, DateOnly today)
    {
        if (f.IssueDate is { } issue && f.DueDate is { } due && due < issue)
            flags.Add(new RedFlag { Severity = FlagSeverity.Warning, Category = "due-date", Message = Localizer.FlagDueBeforeIssue(due, issue) });
        // One day ahead is still accepted; an issue date two days after today is flagged.
        if (f.IssueDate is { } issued && issued > today.AddDays(1))
            flags.Add(new RedFlag { Severity = FlagSeverity.Warning, Category = "future-date", Message = Localizer.FlagFutureIssueDate(issued) });
    }

    // ---- Counterparty bank details vs the recipient's own ----

    private static void OwnIbans(DocumentFacts f, SignerProfile profile, List<RedFlag> flags)
    {
        // With no IBANs in the profile there is nothing to compare against.
        if (profile.Ibans.Count == 0) return;
        // Spaces are stripped from the profile IBANs only, so document IBANs match only when they
        // have no spaces.
        var known = profile.Ibans.Select(i => i.Replace(" ", "")).ToHashSet();
        // Each document IBAN that is missing from the profile gets its own flag.
        foreach (var iban in f.OwnIbans.Where(i => !known.Contains(i)))
            flags.Add(new RedFlag
            {
                Severity = FlagSeverity.Warning,
                Category = "own-iban",
                Message = Localizer.FlagUnknownOwnIban(iban, profile.DisplayCompany),
                Quote = iban,
            });
    }

    // ---- Comparison against signing history ----

    private static void History(
        SigningHistory history, DocumentAnalysis a, DocumentFacts f, string sha256, List<RedFlag> flags)
    {
        List<HistoryEntry> entries;
        // The list is materialised because it is scanned several times below.
        try { entries = history.Read().ToList(); } catch { return; /* unreadable history must not break a review */ }
        if (entries.Count == 0) return;

        // Exact same file re-signed: the "send it again after you paid once" caution.
        if (entries.Where(e => e.Sha256 == sha256).OrderByDescending(e => e.Time).FirstOrDefault() is { } prior)
            flags.Add(new RedFlag { Severity = FlagSeverity.Warning, Category = "duplicate", Message = Localizer.FlagSameFile(prior.Time) });

        // Same counterparty (by key overlap or compact name) seen before.
        var keys = a.CounterpartyKeys.ToHashSet();
        // Name matching applies only when the compacted name reaches MinNameLen; shorter names
        // match by key overlap alone.
        var name = Vocabulary.Compact(a.Counterparty ?? "");
        // An earlier entry matches when its compacted name contains the current one. Newest
        // entries come first, so later FirstOrDefault calls find the most recent match.
        var earlier = entries.Where(e =>
                e.CounterpartyKeys.Any(keys.Contains)
                || (name.Length >= Vocabulary.MinNameLen && Vocabulary.Compact(e.Counterparty ?? "").Contains(name)))
            .OrderByDescending(e => e.Time).ToList();
        // No earlier entry from this counterparty means no counterparty checks run.
        if (earlier.Count == 0) return;

        var who = a.Counterparty ?? Localizer.ThisCounterparty;

        // Same invoice number as an earlier document from this counterparty.
        if (f.InvoiceNumber is { } no &&
            earlier.FirstOrDefault(e => e.InvoiceNumber == no) is { } earlierNo)
            flags.Add(new RedFlag
            {
                Severity = FlagSeverity.Warning, Category = "duplicate",
                Message = Localizer.FlagDuplicateNumber(no, who, earlierNo.Time),
            });

        // Bank details differ from the ones this counterparty used before — the classic
        // vendor-email-compromise pattern, so it is worth a loud flag.
        var knownIbans = earlier.SelectMany(e => e.CounterpartyIbans).Distinct().ToList();
        // Flags only when both sides have IBANs and none is shared; one IBAN in common suppresses
        // the flag.
        if (f.CounterpartyIbans.Count > 0 && knownIbans.Count > 0
            && !f.CounterpartyIbans.Intersect(knownIbans).Any())
            flags.Add(new RedFlag
            {
                Severity = FlagSeverity.Critical, Category = "iban-changed",
                Message = Localizer.FlagCounterpartyIbanChanged(who, string.Join(", ", knownIbans), string.Join(", ", f.CounterpartyIbans)),
            });

        // Own bank details appearing differently than before.
        var knownOwn = earlier.SelectMany(e => e.OwnIbans).Distinct().ToList();
        // Uses the same no-overlap rule for the recipient's own IBANs, across earlier entries from
        // this counterparty only.
        if (f.OwnIbans.Count > 0 && knownOwn.Count > 0 && !f.OwnIbans.Intersect(knownOwn).Any())
            flags.Add(new RedFlag
            {
                Severity = FlagSeverity.Warning, Category = "own-iban",
                Message = Localizer.FlagOwnIbanChanged(who, string.Join(", ", knownOwn), string.Join(", ", f.OwnIbans)),
            });

        // An amount far outside the usual range for this counterparty.
        var amounts = earlier.Where(e => e.Amount is > 0).Select(e => e.Amount!.Value).OrderBy(v => v).ToList();
        // Needs at least three positive amounts from earlier entries; missing or zero amounts are
        // left out.
        if (f.Total is { } total && amounts.Count >= 3)
        {
            // With an even count this takes the upper middle value: for 10, 20, 30 and 40 it takes
            // 30.
            var median = amounts[amounts.Count / 2];
            // Strictly greater than three times the median: with a median of 30, a total of 90
            // passes and 90.01 is flagged.
            if (total > median * 3)
                flags.Add(new RedFlag
                {
                    Severity = FlagSeverity.Warning, Category = "amount-unusual",
                    Message = Localizer.FlagUnusualAmount(total, who, median),
                });
        }
    }
}
