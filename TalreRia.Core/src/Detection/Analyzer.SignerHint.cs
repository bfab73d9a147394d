using System.Text.RegularExpressions;
using TalreRia.Core.Layout;

namespace TalreRia.Core.Detection;

internal sealed partial class Analyzer
{
    /// <summary>
    /// A one-line hint of who signs here and for which company. This is advisory only:
    /// signatories may have changed since the document was written, and the customer decides.
    /// </summary>
    private static string? SignerHint(Slot s)
    {
        string? company = s.OtherCompany, name = s.OtherName, title = null;

        var candidates = new List<string> { s.Left, s.Right }
            .Concat(s.Block.Where(b => b.Rank < 3).Select(b => b.Seg.Text.Trim()));
        foreach (var raw in candidates)
        {
            var t = raw.Replace("_", " ").Trim().Trim('/', ' ');
            if (t.Length == 0) continue;
            // The lazy title group takes the first " of " in the line, so "Head of Sales of Acme"
            // splits after "Head" only if "Sales of Acme" looks like a company.
            if (Regex.Match(t, @"^(?<title>[\p{L} \-]{3,40}?)\s+of\s+(?<co>.+)$") is { Success: true } titleOf
                && Vocabulary.LooksLikeCompany(titleOf.Groups["co"].Value))
            {
                // "[role] of [company]" -- the organisation is the company, the role belongs to the signatory.
                company ??= titleOf.Groups["co"].Value.Trim();
                title ??= titleOf.Groups["title"].Value.Trim();
                continue;
            }
            if (Regex.Match(t, @"^(title|position|stanowisko|посада|должность)\s*:\s*(?<t>.+)$", RegexOptions.IgnoreCase) is { Success: true } mt)
                title ??= mt.Groups["t"].Value.Trim();
            else if (company is null && Vocabulary.LooksLikeCompany(t) && t.Length <= 60 && !t.Contains(':'))
                company = t;
            else if (title is null && Regex.IsMatch(t, @"^(director|ceo|president|manager|attorney-in-fact|acting director|prezes|директор)\b", RegexOptions.IgnoreCase))
                // Only role words that can only belong to a person in this position. "Authorised officer",
                // "Adwokat" and the like are just as likely to head a line whose next line names the
                // organisation, and then THEY are the organisation.
                title = t;
        }

        if (company is not null || name is not null)
        {
            var who = string.Join(", ", new[] { name, title }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // Example: company "Acme Ltd", name "J. Doe" and title "Director" give "Acme Ltd (J.
            // Doe, Director)".
            return company is null ? who : who.Length > 0 ? $"{company} ({who})" : company;
        }

        // No explicit company or person: fall back to the block's own text.
        var parts = new List<string>();
        // Sorting by −Rank lists the farthest lines first, so they read top to bottom toward the
        // slot.
        foreach (var text in s.Block.Where(b => !b.Up && b.Rank < 3).OrderBy(b => -b.Rank).Select(b => b.Seg.Text))
        {
            AddPart(parts, text);
        }

        AddPart(parts, s.Left);
        AddPart(parts, s.Right);
        if (s.OtherName is not null && !parts.Any(p => p.Contains(s.OtherName))) AddPart(parts, s.OtherName);

        // Lines just below the slot that read as a person's name.
        foreach (var (seg, _, _) in s.Block.Where(b => b.Up && b.Rank < 2))
            if (Vocabulary.AsPersonName(seg.Text, isNear: true) is not null) AddPart(parts, seg.Text);

        var hint = string.Join(", ", parts);
        // Hints longer than 140 characters are cut to 140 and followed by an ellipsis.
        return hint.Length == 0 ? null : hint.Length > 140 ? hint[..140] + "…" : hint;
    }

    private static void AddPart(List<string> parts, string t)
    {
        if (string.IsNullOrWhiteSpace(t)) return;
        t = Regex.Replace(t.Replace("_", " "), @"\s+", " ").Trim().Trim('/', ' ', ':');
        if (t.Length < 2) return;
        // Skip signature and date labels.
        if (Vocabulary.HasSignatureKeyword(t) || Vocabulary.EndsWithDateLabel(t) || t.StartsWith("Date", StringComparison.OrdinalIgnoreCase)) return;
        if (!parts.Contains(t)) parts.Add(t);
    }
}
