using System.Text.RegularExpressions;

namespace TalreRia.Core.Detection;

/// <summary>
/// Decides, on plain text, whether anything on a page is about the user — and
/// if so, which company.
/// </summary>
internal sealed partial class IdentityMatcher
{
    private readonly SignerProfile _profile;
    private readonly List<string> _companyCompact;
    private readonly HashSet<string> _keywords;
    private readonly List<string> _taxIds;
    private readonly List<string> _ibans;
    private readonly List<string> _addresses;

    /// <summary>Everyone this user answers to, and how a contract might call them.</summary>
    private readonly List<(TeamMember Member, List<string> Words)> _people;

    public IdentityMatcher(SignerProfile profile)
    {
        _profile = profile;
        // Compacted names shorter than five characters are dropped so that short names do not
        // match unrelated text.
        _companyCompact = profile.CompanyNames.Select(Vocabulary.Compact).Where(s => s.Length >= Vocabulary.MinNameLen).Distinct().ToList();
        _keywords = profile.CompanyKeywords.Select(k => k.ToLowerInvariant()).ToHashSet();
        // Tax IDs are reduced to digits, and anything under six digits is discarded.
        _taxIds = profile.TaxIds.Select(Vocabulary.Digits).Where(t => t.Length >= 6).ToList();
        // IBANs are compared with spaces removed and in upper case. Values shorter than ten
        // characters are ignored.
        _ibans = profile.Ibans.Select(i => i.Replace(" ", "").ToUpperInvariant()).Where(i => i.Length >= 10).ToList();
        // Compacted addresses shorter than eight characters are too unspecific to count.
        _addresses = profile.Addresses.Select(Vocabulary.Compact).Where(a => a.Length >= 8).ToList();

        _people = [];
        // The signatory is listed before teammates, so Person reports the signatory when both
        // would match.
        if (!string.IsNullOrWhiteSpace(profile.Signatory.Name))
            _people.Add((profile.Signatory, Surnames(profile.Signatory)));
        foreach (var m in profile.Teammates)
            _people.Add((m, Surnames(m)));
    }

    /// <summary>
    /// Family names a member answers to: the last word of the name and of
    /// each alias, when it is at least four letters long.
    /// </summary>
    private static List<string> Surnames(TeamMember m)
    {
        var words = new List<string>();
        var nameTokens = Vocabulary.Tokens(m.Name);
        if (nameTokens.Count > 0) words.Add(nameTokens[^1]);
        foreach (var a in m.Aliases)
        {
            var aliasTokens = Vocabulary.Tokens(a);
            if (aliasTokens.Count > 0) words.Add(aliasTokens[^1]);
        }
        // Surnames shorter than four letters are dropped, because fuzzy matching on them would hit
        // common words.
        return words.Where(s => s.Length >= 4).Distinct().ToList();
    }

    /// <summary>True when the text is about one of the user's companies, not merely containing the words.</summary>
    public bool IsCompany(string text) => CompanyEvidence(text) is not null;

    /// <summary>
    /// Which of our identifiers the text carries, worded for a reason line: the company name (or
    /// its distinctive keyword), a tax number, a bank account or an address; null when none.
    /// </summary>
    public string? CompanyEvidence(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var compact = Vocabulary.Compact(text);
        if (_companyCompact.Any(compact.Contains) || Vocabulary.Tokens(text).Any(_keywords.Contains))
            return Localizer.EvidenceName;
        // Tax numbers are compared by their digits, however they are grouped.
        if (_taxIds.Count > 0 && DigitsRegex().Matches(text).Cast<Match>().Any(m => _taxIds.Any(Vocabulary.Digits(m.Value).Contains)))
            return Localizer.EvidenceTaxId;
        var upper = text.Replace(" ", "").ToUpperInvariant();
        if (_ibans.Any(upper.Contains)) return Localizer.EvidenceAccount;
        if (_addresses.Any(compact.Contains))
            return Localizer.EvidenceAddress;
        return null;
    }

    /// <summary>
    /// The teammate this text is about, allowing one slipped letter, and
    /// allowing longer words a little more.
    ///
    /// Words are tested one at a time, not as one string, because the order of
    /// the written name is not fixed and a legal form hangs off the end of it.
    /// </summary>
    public TeamMember Person(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Tokens shorter than four letters are skipped, which matches the minimum surname length.
        var tokens = Vocabulary.Tokens(text).Where(t => t.Length >= 4).ToList();
        foreach (var (member, words) in _people)
            foreach (var t in tokens)
                foreach (var w in words)
                {
                    // One edit is allowed for words under eight letters and two for longer ones.
                    // For example, "Kowalsky" matches "Kowalski", with one edit.
                    var allow = w.Length >= 8 ? 2 : 1;
                    // A cheap length check comes first, so Levenshtein runs only when the lengths
                    // differ by no more than the allowance.
                    if (Math.Abs(t.Length - w.Length) <= allow && Vocabulary.Levenshtein(t, w) <= allow)
                        return member;
                }
        return null;
    }

    /// <summary>
    /// This compares references, so only the profile's own signatory object counts, not an equal
    /// copy of it.
    /// </summary>
    public bool IsSignatory(TeamMember m) => m is not null && ReferenceEquals(m, _profile.Signatory);

    private static Regex DigitsRegex() => DigitsRegexPattern;
    private static readonly Regex DigitsRegexPattern = new(@"\d[\d\s\-]{5,}\d");
}
