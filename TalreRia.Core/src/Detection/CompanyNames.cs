using System.Text.RegularExpressions;

namespace TalreRia.Core.Detection;

/// <summary>
/// Turns one legal name into the set of renderings that appear in an agreement,
/// in any language: "Acme sp. z o.o." belongs to the brand "Acme" as the
/// signatory knows it, and to both the Polish and the English legal form.
/// </summary>
public static class CompanyNames
{
    /// <summary>
    /// Every legal form the signatory is likely to meet, each with the
    /// equivalents in the languages contracts are drafted in.
    /// </summary>
    private static readonly string[][] LegalForms =
    [
        ["sp. z o.o.", "spółka z ograniczoną odpowiedzialnością", "spółka z o.o.",
            "sp. z o. o.", "sp.z o.o.", "LLC", "Limited Liability Company"],
        ["S.A.", "spółka akcyjna", "SA", "JSC", "Joint Stock Company"],
        ["sp.k.", "spółka komandytowa"],
        ["sp.j.", "spółka jawna"],

        ["ТОВ", "Товариство з обмеженою відповідальністю", "TOV", "LLC",
            "Limited Liability Company"],
        ["ПП", "Приватне підприємство", "PE", "Private Enterprise"],
        ["ФОП", "Фізична особа-підприємець", "FOP", "Individual Entrepreneur"],

        ["ООО", "Общество с ограниченной ответственностью", "OOO", "LLC",
            "Limited Liability Company"],
        ["ИП", "Индивидуальный предприниматель", "Individual Entrepreneur"],

        ["LLC", "L.L.C.", "Limited Liability Company"],
        ["Ltd", "Ltd.", "Limited"],
        ["Inc.", "Inc", "Incorporated"],
        ["GmbH", "Gesellschaft mit beschränkter Haftung"],
        ["B.V.", "BV", "Besloten Vennootschap"],
        ["N.V.", "NV", "Naamloze Vennootschap"],
        ["s.r.o.", "spol. s r.o.", "společnost s ručením omezeným"],
        ["UAB", "uždaroji akcinė bendrovė"],
        ["OÜ", "osaühing"],
        ["SIA", "sabiedrība ar ierobežotu atbildību"],
        ["Kft.", "Kft"],
        ["S.R.L.", "SRL"],
        ["S.L.", "SL"],
        ["S.A.S.", "SAS"],
        ["AG", "Aktiengesellschaft"],
        ["PLC", "Public Limited Company"],
    ];

    /// <summary>
    /// Words that make a brand common and therefore not worth searching for on
    /// their own — a page that says "Group" is not a page about us.
    /// </summary>
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "group", "holding", "holdings", "company", "trade", "trading", "consulting", "services",
        "service", "systems", "solutions", "international", "global", "polska", "poland",
        "ukraine", "україна", "invest", "capital", "partners", "law", "legal", "office",
        "bank", "studio", "media", "tech", "software", "logistics", "finance", "management",
        "development",
    };

    /// <summary>
    /// Returns the full name first, then each legal-form spelling on the bare name, then the bare
    /// name, then the aliases. Entries are deduplicated by their compacted key, so "Acme sp. z
    /// o.o." and "Acme sp.z o.o." count once and the first spelling wins.
    /// </summary>
    public static List<string> Expand(string name, IEnumerable<string> extra = null)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Add(string s)
        {
            s = s.Trim();
            var key = Vocabulary.Compact(s);
            // A string that compacts to nothing is dropped, so an empty or punctuation-only alias
            // never becomes a search term.
            if (key.Length == 0 || !seen.Add(key)) return;
            result.Add(s);
        }

        name = name.Trim();
        if (name.Length > 0)
        {
            Add(name);

            var (bare, forms) = Split(name);
            // Forms is null when no legal form was found, so an unsuffixed name yields only itself
            // and the aliases.
            if (forms is not null)
                foreach (var form in forms)
                    Add(bare + " " + form);

            // The bare brand is searched on its own only when at least five compacted characters
            // remain and it is not a common word; shorter brands such as "Abc" and common ones
            // such as "Holding" would match too much text.
            if (forms is not null && Vocabulary.Compact(bare).Length >= Vocabulary.MinNameLen && !Generic.Contains(bare))
                Add(bare);
        }

        foreach (var alias in extra ?? [])
            Add(alias);

        return result;
    }

    /// <summary>
    /// Separates the operating name from the legal form. Suffix gets priority:
    /// in "Holding Acme sp. z o.o." the trailing form is the one a signatory
    /// writes, and the leading one, if any, belongs to the brand.
    /// </summary>
    public static (string BaseName, string[] LegalForm) Split(string name)
    {
        // A trailing form is tried before a leading one, so "Holding Acme sp. z o.o." splits at
        // the suffix and keeps "Holding" as part of the brand.
        if (FormAtEnd(name) is { } end)
            return (TrimQuotes(name[..end.Start].TrimEnd(' ', ',', '.', '-')), end.Forms);

        if (FormAtStart(name) is { } begin)
            return (TrimQuotes(name[(begin.Start + 1)..]), begin.Forms);

        return (name, null);
    }

    /// <summary>
    /// The distinctive word of a company name, for finding it on a page on its own: the first
    /// word of the name without its legal form that is not a common one ("Group", "Trading"),
    /// lower-case; null when there is none of at least four letters.
    /// </summary>
    public static string? Keyword(string name) =>
        Vocabulary.Tokens(Split(name.Trim()).BaseName)
            .FirstOrDefault(w => w.Length >= 4 && !Generic.Contains(w) && !w.All(char.IsDigit));

    /// <summary>
    /// Makes the space inside a legal form unbreakable — "sp. z o.o." is one
    /// name, not three pieces of a shared line's layout.
    /// </summary>
    public static string KeepFormTogether(string name)
    {
        // Only the part from the form onward loses its breaking spaces; the brand before it can
        // still wrap.
        if (FormAtEnd(name) is { } e)
            return name[..e.Start] + name[e.Start..].Replace(' ', '\u00A0');
        if (FormAtStart(name) is { } s)
            return name[..s.Start].Replace(' ', '\u00A0') + name[s.Start..];
        return name;
    }

    /// <summary>Where a suffix form starts in <paramref name="name"/>, space-tolerant.</summary>
    private static (int Start, string[] Forms)? FormAtEnd(string name)
    {
        var compact = Vocabulary.Compact(name);
        string[] matched = null!;
        var best = 0;

        foreach (var forms in LegalForms)
            foreach (var f in forms)
            {
                var c = Vocabulary.Compact(f);
                // Only a strictly longer compacted match replaces the current best, so "sp. z
                // o.o." wins over a shorter form that ends the same way. On equal length, the
                // first group listed in LegalForms keeps the match.
                if (c.Length <= best || !compact.EndsWith(c, StringComparison.Ordinal)) continue;

                // the form must be its own word: "Polska SAS" yes, "Polskas" no
                if (compact.Length == c.Length) continue;
                // The compacted match length is mapped back to an index in the original text,
                // because the original may hold dots and spaces that the compacted form dropped.
                var cut = CutPoint(name, c.Length);
                if (cut <= 0) continue;
                // If the characters on both sides of the cut are letters or digits, the form sits
                // inside a word and is rejected.
                if (char.IsLetterOrDigit(name[cut - 1]) && char.IsLetterOrDigit(name[cut])) continue;

                matched = forms;
                best = c.Length;
            }

        if (matched is null) return null;
        // CutPoint is run again for the winning length, since the loop kept only the length and
        // not the index.
        return (CutPoint(name, best), matched);
    }

    private static (int Start, string[] Forms)? FormAtStart(string name)
    {
        foreach (var forms in LegalForms)
            foreach (var f in forms)
                if (name.StartsWith(f + " ", StringComparison.OrdinalIgnoreCase))
                    return (f.Length, forms);
        return null;
    }

    /// <summary>
    /// Index just after a suffix of <paramref name="letters"/> letters — counted
    /// in letters, so "S.A.S." and "SAS" cut at the same place even though one
    /// of them has more symbols in it.
    /// </summary>
    private static int CutPoint(string name, int letters)
    {
        var i = name.Length;
        // Only letters and digits count toward the length, so dots, spaces and hyphens inside the
        // form are stepped over. For "Acme S.A.S." with 3 letters, the walk stops at index 5, on
        // the "S".
        while (i > 0 && letters > 0)
        {
            i--;
            if (char.IsLetterOrDigit(name[i])) letters--;
        }
        return i;
    }

    private static string TrimQuotes(string s) =>
        s.Trim().Trim('"', '«', '»', '“', '”', '„', '\'').Trim();
}
