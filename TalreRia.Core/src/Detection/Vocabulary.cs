using System.Text;
using System.Text.RegularExpressions;

namespace TalreRia.Core.Detection;

/// <summary>
/// The signature vocabulary that a paragraph or a label is read against.
///
/// Multilingual: English, Polish, German, and the Cyrillic scripts for Ukrainian
/// and Russian. A document is read as a whole; the reader's configured language
/// plays no part in it.
/// </summary>
internal static partial class Vocabulary
{
    /// <summary>
    /// Words that, directly after a role, show the text is a sentence about that
    /// party rather than a label naming it.
    /// </summary>
    private static readonly HashSet<string> SentenceWords = new()
    {
        "on", "in", "at", "is", "are", "was", "shall", "will", "may", "must", "can",
        "has", "have", "to", "by", "with", "who", "which", "that", "under", "agrees",
        "undertakes", "hereby", "receives", "pays", "should", "does", "and", "or",
        "jest", "ma", "może", "zobowiązuje", "oraz", "lub",
        "є", "має", "зобов", "та", "і",
        "является", "обязуется", "имеет", "и",
    };

    /// <summary>
    /// Matched against a single token, so the two-word entries here can never match.
    /// </summary>
    private static readonly HashSet<string> DateWords = new()
    {
        "date", "dated", "data", "datum", "дата", "fecha", "data podpisania", "дата підписання",
    };

    /// <summary>
    /// Holds the pieces that Tokens splits out of "e-mail" and "ім'я" ("e", "mail", "ім", "я"),
    /// because only the last token of a label is compared.
    /// </summary>
    private static readonly HashSet<string> FieldWords = new()
    {
        "name", "title", "position", "email", "e", "mail", "address", "phone", "tel", "telephone", "company", "printed",
        "imię", "nazwisko", "stanowisko", "adres", "telefon", "firma",
        "піб", "посада", "ім", "я", "адреса", "телефон",
        "фио", "должность", "адрес", "имя",
        "vorname", "nachname", "funktion",
    };

    /// <summary>
    /// Matched as whole words; a long Cyrillic or Polish word also matches by its
    /// stem, so that its inflected forms count.
    /// </summary>
    private static readonly string[] ProviderWords =
    {
        "seller", "vendor", "supplier", "provider", "contractor", "licensor", "lessor", "landlord",
        "issuer", "consultant", "executor", "performer", "service provider", "beneficiary",
        "sprzedawca", "sprzedawcy", "wystawca", "wystawcy", "wykonawca", "wykonawcy",
        "zleceniobiorca", "usługodawca", "dostawca", "licencjodawca",
        "продавець", "постачальник", "виконавець", "ліцензіар", "підрядник",
        "продавец", "поставщик", "исполнитель", "лицензиар", "подрядчик",
        "verkäufer", "lieferant", "auftragnehmer", "lizenzgeber", "rechnungssteller",
        "authorized to issue", "authorised to issue", "do wystawienia", "здав", "сдал",
    };

    /// <summary>
    /// Read in the same way as ProviderWords: whole words, or by stem for long Cyrillic or Polish
    /// words.
    /// </summary>
    private static readonly string[] CustomerWords =
    {
        "buyer", "customer", "client", "purchaser", "licensee", "lessee", "tenant",
        "recipient", "payer", "bill to", "billed to", "invoice to", "sold to",
        "nabywca", "nabywcy", "odbiorca", "odbiorcy", "zamawiający", "zamawiającego",
        "zleceniodawca", "usługobiorca", "licencjobiorca", "płatnik",
        "покупець", "замовник", "ліцензіат", "клієнт", "отримувач", "платник",
        "покупатель", "заказчик", "лицензиат", "клиент", "получатель", "плательщик",
        "käufer", "kunde", "auftraggeber", "lizenznehmer", "rechnungsempfänger",
        "authorized to receive", "authorised to receive", "do odbioru", "прийняв", "принял",
    };

    /// <summary>
    /// Words that can open a heading line in front of its role ("For and on behalf
    /// of the ..."). <see cref="HeadingRole"/> skips them before looking for the role.
    /// </summary>
    private static readonly HashSet<string> HeadingLeadWords = new()
    {
        "for", "the", "on", "behalf", "of", "za", "від", "от", "dla", "w", "imieniu", "imienia", "and",
    };

    /// <summary>Words that are never part of a person's name.</summary>
    private static readonly HashSet<string> NotNameWords = new()
    {
        "llc", "ltd", "limited", "inc", "gmbh", "sp", "spółka", "company", "corp", "ag", "bv", "plc",
        "tov", "тов", "фоп",
        "director", "manager", "signature", "date", "name", "title", "seal", "stamp",
        "the", "of", "and", "by", "for", "on", "behalf", "attorney", "fact", "chairman", "board",
        "president", "prezes", "zarządu", "директор",
        "board", "ceo", "cfo", "cto", "officer",
    };

    /// <summary>
    /// The lookbehinds keep "electronic signature" and "e-signature" from counting, and "(?!s)"
    /// drops "signatures". The "m.p." form must end the text; the Cyrillic "м.п." may appear
    /// anywhere.
    /// </summary>
    private static Regex SignatureRegex() => SignatureRegexPattern;
    private static readonly Regex SignatureRegexPattern = new(@"(?<!electronic[\s-])(?<!digital[\s-])(?<!e-)\bsignature\b(?!s)|\bsign here\b|\bsignatory\b|\bsigned by\b|\bpodpis(u|em)?\b|\bpodpis osoby\b|\bпідпис(у|ом)?\b|\bподпись\b|\bподписи?\s+(лица|уполномоч)|\bunterschrift\b|\(sign\)|\bpodpisano\b|\bm\.?\s?p\.?\s*$|\bм\.\s?п\.?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Whether a text asks for a signature at all.</summary>
    public static bool HasSignatureKeyword(string text) => SignatureRegex().IsMatch(text);

    /// <summary>
    /// A delegation phrase ("for and on behalf of", "w imieniu", "від імені",
    /// "от имени", "im Namen von") and, in the group <c>who</c>, whatever follows it
    /// to the end of the line.
    /// </summary>
    public static Regex OnBehalfRegex() => OnBehalfRegexPattern;
    private static readonly Regex OnBehalfRegexPattern = new(@"\b(?:for and on behalf of|on behalf of|w imieniu|від імені|от имени|im namen (?:von|der|des))\b[:\s]*(?<who>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether a line ends in a date label ("Date:", "Data", "Дата") and is at most
    /// six tokens long.
    /// </summary>
    public static bool EndsWithDateLabel(string text)
    {
        // The trailing punctuation is cut before tokenizing so that "Date:" and "Data." end in the
        // bare word.
        var t = text.Trim().TrimEnd(':', '.', ' ').Trim();
        if (t.Length == 0)
        {
            return false;
        }
        var tokens = Tokens(t);
        if (tokens.Count == 0)
        {
            return false;
        }
        // The length test keeps a long sentence that happens to end in "date" from counting as a
        // label.
        return DateWords.Contains(tokens[^1]) && tokens.Count <= 6;
    }

    /// <summary>
    /// Whether a caption written above or below a line names a date ("(date)", "Data podpisania"):
    /// at most four tokens, one of them a date word, and no signature keyword.
    /// </summary>
    public static bool IsDateCaption(string text)
    {
        var tokens = Tokens(text);
        return tokens.Count is > 0 and <= 4 && tokens.Any(DateWords.Contains) && !HasSignatureKeyword(text);
    }

    /// <summary>Whether a label mentions a date word anywhere ("Date of birth:").</summary>
    public static bool HasDateWord(string text) => Tokens(text).Any(DateWords.Contains);

    /// <summary>
    /// The shortest compacted company name that is matched on its own; shorter ones would match
    /// unrelated text.
    /// </summary>
    public const int MinNameLen = 5;

    /// <summary>
    /// The name when a line is nothing but a person's name ("Jan Kowalski", "J. Smith"), else
    /// null: two to four capitalised words, no digits, no company form, role, label or other word
    /// that is never part of a name. Right at the line (<paramref name="isNear"/>) a name may also
    /// be written in capitals.
    /// </summary>
    public static string? AsPersonName(string text, bool isNear)
    {
        var t = text.Trim();
        var words = t.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2 || words.Length > (isNear ? 4 : 3) || t.Length > 50) return null;
        foreach (var w in words)
        {
            var letters = w.Trim('.', ',', '-', '\'');
            if (letters.Length == 0 || !char.IsUpper(letters[0])) return null;
            if (!letters.All(c => char.IsLetter(c) || c is '.' or '-' or '\'' or '’')) return null;
            // "KOWALSKI" is a name only right at the line; further away capitals are headings.
            if (!isNear && letters.Length > 2 && letters.Skip(1).All(char.IsUpper)) return null;
        }
        if (Tokens(t).Any(NotNameWords.Contains) || LooksLikeCompany(t) || HasSignatureKeyword(t) || Roles(t).Any())
            return null;
        return t;
    }

    /// <summary>Only the digits of a text ("PL 123-456-78-90" → "1234567890").</summary>
    public static string Digits(string text) => new(text.Where(c => c is >= '0' and <= '9').ToArray());

    /// <summary>
    /// Whether a line is a short field label that ends in a colon ("Name:",
    /// "Title:", "Посада:"), at most four tokens long.
    /// </summary>
    public static bool EndsWithFieldLabel(string text)
    {
        var t = text.Trim();
        // Unlike the date label, the colon is required here, because field words such as "name" or
        // "address" are common in prose.
        if (!t.EndsWith(':'))
        {
            return false;
        }
        var tokens = Tokens(t);
        var count = tokens.Count;
        return count > 0 && count <= 4 && FieldWords.Contains(tokens[^1]);
    }

    /// <summary>Each role a text mentions, the first match per side.</summary>
    public static IEnumerable<(Side Side, string Role)> Roles(string text)
    {
        // Padding with spaces lets ContainsWord match whole words by looking for " word ".
        var norm = " " + string.Join(' ', Tokens(text)) + " ";
        foreach (var w in ProviderWords)
        {
            // The break returns only the first provider word in list order, so at most one pair
            // per side is returned.
            if (ContainsWord(norm, w)) { yield return (Side.Provider, w); break; }
        }
        foreach (var w in CustomerWords)
        {
            if (ContainsWord(norm, w)) { yield return (Side.Customer, w); break; }
        }
    }

    /// <summary>
    /// The role a text speaks of as a STANDALONE LABEL, or null.
    ///
    /// A label, not a mention. Counting "The customer agrees under this appendix"
    /// would make every clause that uses a party's word about that party, which is
    /// most of an agreement's appendices.
    ///
    /// A label begins with the role (after the words a heading writes in front of
    /// it) and is short, ends in a colon or holds a slash; a sentence word right
    /// after the role makes it prose. Failing that, a role inside a parenthesis at
    /// the end of the text ("ENGINEER (CLIENT)") is what the text is for.
    /// </summary>
    public static (Side Side, string Role)? HeadingRole(string text)
    {
        // Links are removed first, because their length and slashes would otherwise decide the
        // length and slash tests below.
        var stripped = Regex.Replace(text, @"(?:https?://|www\.)\S+", " ").Trim();
        // Sixty characters is the upper bound for a heading; anything longer is taken as prose.
        if (stripped.Length > 60)
        {
            return null;
        }
        // A sentence, not a label: lowercase words closed by a full stop.
        if (Regex.IsMatch(stripped, @"\p{Ll}{3,}\.$"))
        {
            return null;
        }
        var all = Tokens(stripped);
        if (all.Count == 0) { return null; }
        var lead = 0;
        // Example: in "For and on behalf of the Seller", six lead tokens are skipped, and "seller"
        // is what remains.
        while (lead < all.Count && HeadingLeadWords.Contains(all[lead])) { lead++; }
        // Four tokens at most after the lead words, or a colon, or a slash (as in
        // "Seller/Sprzedawca"), mark a label.
        var endsAsLabel = all.Count - lead <= 4 || stripped.EndsWith(':') || stripped.Contains('/');
        // Only the first three tokens after the lead are used, which is enough for the longest
        // two-word role.
        var norm = " " + string.Join(' ', all.Skip(lead).Take(3)) + " ";
        var match = Regex.Match(stripped, @"\(([^()]{3,40})\)\s*:?\s*$");
        // Example: "ENGINEER (CLIENT):" gives " client ", which is searched anywhere, not just at
        // the start.
        var inBrackets = match.Success ? " " + string.Join(' ', Tokens(match.Groups[1].Value)) + " " : "";
        // Provider words are tried first, so a text that qualifies for both sides resolves to
        // Provider.
        foreach (var (side, words) in new[] { (Side.Provider, ProviderWords), (Side.Customer, CustomerWords) })
        {
            foreach (var w in words)
            {
                if (endsAsLabel && StartsWithWord(norm, w)
                    && !SentenceWords.Contains(all.ElementAtOrDefault(lead + Tokens(w).Count) ?? ""))
                {
                    return (side, w);
                }
                if (inBrackets.Length > 0 && ContainsWord(inBrackets, w))
                {
                    return (side, w);
                }
            }
        }
        return null;
    }

    private static bool StartsWithWord(string headWithSpaces, string word)
    {
        var w = word.ToLowerInvariant();
        if (headWithSpaces.StartsWith(" " + w + " ", StringComparison.Ordinal))
        {
            return true;
        }
        if (w.Length >= 6 && !w.Contains(' ') && IsCyrillicOrPolish(w))
        {
            // The stem is the word minus a closing vowel or soft sign, with no closing space, so
            // "wykonawca" also matches "wykonawcę" and "ліцензіар" does not match "ліцензіат".
            // This applies only to words of six letters or more.
            return headWithSpaces.StartsWith(" " + Stem(w), StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>The other party.</summary>
    public static Side Opposite(Side s) => s == Side.Provider ? Side.Customer
        : s == Side.Customer ? Side.Provider : Side.Unknown;

    private static bool ContainsWord(string normalizedWithSpaces, string word)
    {
        var w = word.ToLowerInvariant();
        if (normalizedWithSpaces.Contains(" " + w + " ", StringComparison.Ordinal))
        {
            return true;
        }
        if (w.Length >= 6 && !w.Contains(' ') && IsCyrillicOrPolish(w))
        {
            // This is the same stem rule as StartsWithWord, but the stem may occur anywhere. With
            // no leading-space anchor on the right side, the stem also matches longer words that
            // start with it.
            return normalizedWithSpaces.Contains(" " + Stem(w), StringComparison.Ordinal);
        }
        return false;
    }

    private static string Stem(string w) => "aąeęioóuyаеєиіїоуыэюяь".Contains(w[^1]) ? w[..^1] : w;

    /// <summary>Whether a word is Cyrillic or Polish, the words that may match by their stem.</summary>
    private static bool IsCyrillicOrPolish(string w) =>
        w.Any(c => c is >= '\u0400' and <= '\u04FF' or 'є' or 'і' or 'ї' or 'ó' or 'ą' or 'ć' or 'ę' or 'ł' or 'ń' or 'ś' or 'ź' or 'ż')
        || w.EndsWith("ca") || w.EndsWith("cy");

    /// <summary>
    /// Words like "Group", "Bank" and "Center" also count, so plain names that contain them are
    /// read as companies.
    /// </summary>
    private static Regex CompanySuffixRegex() => CompanySuffixRegexPattern;
    private static readonly Regex CompanySuffixRegexPattern = new(@"\b(LLC|LLP|Ltd|Limited|Inc|Corp|GmbH|AG|PLC|N\.\s?V|B\.\s?V|S\.\s?A|S\.\s?L|s\.r\.o|sp\.\s?z\s?o\.?\s?o|spółka|UAB|OÜ|SIA|ТОВ|ТзОВ|ПП|ФОП|ООО|АО|Company|Group|Holding|Entertainment|Center|Centre|Bank)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Whether a text carries a company's legal form or a corporate word.</summary>
    public static bool LooksLikeCompany(string text) => CompanySuffixRegex().IsMatch(text);

    /// <summary>The lowercased runs of letters and digits in a text.</summary>
    public static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        // Lowercasing is culture-invariant, so results do not depend on the machine's locale.
        var lower = text.ToLowerInvariant();
        foreach (var c in lower)
        {
            // Apostrophes, hyphens and dots split tokens: "зобов'язується" becomes two tokens, so
            // SentenceWords holds its first, "зобов".
            if (char.IsLetterOrDigit(c))
            {
                current.Append(c);
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }
        return tokens;
    }

    /// <summary>A text reduced to its lowercased letters and digits.</summary>
    public static string Compact(string text)
    {
        var sb = new StringBuilder(text.Length);
        // Composing to NFC first keeps a letter and its accent as one character. Otherwise
        // IsLetterOrDigit would drop the combining mark. Tokens does not do this.
        var lower = text.Normalize(NormalizationForm.FormC).ToLowerInvariant();
        foreach (var c in lower)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>The edit distance between two strings.</summary>
    public static int Levenshtein(string a, string b)
    {
        if (a.Length == 0)
        {
            return b.Length;
        }
        if (b.Length == 0)
        {
            return a.Length;
        }
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        return previous[b.Length];
    }
}
