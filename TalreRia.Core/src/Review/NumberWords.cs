using System.Text;
using TalreRia.Core.Detection;

namespace TalreRia.Core.Review;

/// <summary>
/// An amount written in words, in English, Polish, Ukrainian or Russian ("one thousand two hundred
/// and thirty", "tysiąc dwieście trzydzieści", "одна тисяча двісті тридцять", "одна тысяча двести
/// тридцать"), read back to its number.
/// </summary>
internal static class NumberWords
{
    /// <summary>
    /// The number spelled by the first run of number words in the text; null when there is none.
    /// Words before the run (a label, a currency) are skipped, and the run ends at the first other
    /// word, so the currency and the cents after it ("złotych 00/100", "dollars and 50 cents") stay out.
    /// </summary>
    public static decimal? Parse(string text)
    {
        decimal total = 0, group = 0;
        var started = false;
        foreach (var word in Words(text))
        {
            if (word == "hundred") group = (group == 0 ? 1 : group) * 100;
            else if (Values.TryGetValue(word, out var v))
            {
                // A scale word closes the group before it ("dwa tysiące" = 2 × 1000, "тисяча" alone = 1000).
                if (v >= 1000) { total += (group == 0 ? 1 : group) * v; group = 0; }
                else group += v;
            }
            else if (!started || word == "and") continue;
            else break;
            started = true;
        }
        return started ? total + group : null;
    }

    /// <summary>
    /// The lower-cased words and digit runs of a text, Polish letters and "ё" folded to their plain
    /// forms and apostrophes dropped ("п'ять", "pięć" and "piec" read alike).
    /// </summary>
    private static IEnumerable<string> Words(string text) =>
        Vocabulary.Tokens(new string(Fold(text).Where(c => c is not ('\'' or '’' or 'ʼ' or '`')).ToArray()));

    private static string Fold(string text)
    {
        var sb = new StringBuilder(text.ToLowerInvariant());
        for (var i = 0; i < sb.Length; i++)
        {
            var k = "ąćęłńóśźżё".IndexOf(sb[i]);
            if (k >= 0) sb[i] = "acelnoszzе"[k];
        }
        return sb.ToString();
    }

    /// <summary>Every form of each number word, by value; English "hundred" multiplies and is read apart.</summary>
    private static readonly (decimal Value, string Forms)[] Table =
    {
        (0, "zero нуль ноль"),
        (1, "one jeden jedna jedno один одна одне одно одну"),
        (2, "two dwa dwie два дві две"),
        (3, "three trzy три"),
        (4, "four cztery чотири четыре"),
        (5, "five pięć п'ять пять"),
        (6, "six sześć шість шесть"),
        (7, "seven siedem сім семь"),
        (8, "eight osiem вісім восемь"),
        (9, "nine dziewięć дев'ять девять"),
        (10, "ten dziesięć десять"),
        (11, "eleven jedenaście одинадцять одиннадцать"),
        (12, "twelve dwanaście дванадцять двенадцать"),
        (13, "thirteen trzynaście тринадцять тринадцать"),
        (14, "fourteen czternaście чотирнадцять четырнадцать"),
        (15, "fifteen piętnaście п'ятнадцять пятнадцать"),
        (16, "sixteen szesnaście шістнадцять шестнадцать"),
        (17, "seventeen siedemnaście сімнадцять семнадцать"),
        (18, "eighteen osiemnaście вісімнадцять восемнадцать"),
        (19, "nineteen dziewiętnaście дев'ятнадцять девятнадцать"),
        (20, "twenty dwadzieścia двадцять двадцать"),
        (30, "thirty trzydzieści тридцять тридцать"),
        (40, "forty czterdzieści сорок"),
        (50, "fifty pięćdziesiąt п'ятдесят пятьдесят"),
        (60, "sixty sześćdziesiąt шістдесят шестьдесят"),
        (70, "seventy siedemdziesiąt сімдесят семьдесят"),
        (80, "eighty osiemdziesiąt вісімдесят восемьдесят"),
        (90, "ninety dziewięćdziesiąt дев'яносто девяносто"),
        (100, "sto сто"),
        (200, "dwieście двісті двести"),
        (300, "trzysta триста"),
        (400, "czterysta чотириста четыреста"),
        (500, "pięćset п'ятсот пятьсот"),
        (600, "sześćset шістсот шестьсот"),
        (700, "siedemset сімсот семьсот"),
        (800, "osiemset вісімсот восемьсот"),
        (900, "dziewięćset дев'ятсот девятьсот"),
        (1_000, "thousand tysiąc tysiące tysięcy тисяча тисячі тисяч тисячу тысяча тысячи тысяч тысячу"),
        (1_000_000, "million milion miliony milionów мільйон мільйона мільйони мільйонів миллион миллиона миллионов"),
        (1_000_000_000, "billion miliard miliardy miliardów мільярд мільярда мільярди мільярдів миллиард миллиарда миллиардов"),
    };

    private static readonly Dictionary<string, decimal> Values = Table
        .SelectMany(e => Words(e.Forms).Select(w => (w, e.Value)))
        .GroupBy(x => x.w).ToDictionary(g => g.Key, g => g.First().Value);
}
