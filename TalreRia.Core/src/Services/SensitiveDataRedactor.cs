/*
 * Masks identifiers that follow tax or registration labels, keeping the label and the last four
 * characters, and separately flags long digit runs that have no label.
 */
using System.Text.RegularExpressions;

namespace TalreRia.Core.Services;

public static partial class SensitiveDataRedactor
{
    public static string Redact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var match = TaxIdRegex().Match(value);
        if (!match.Success)
            return value;

        var prefix = match.Value[..(match.Length - match.Groups["d"].Length)];
        var digits = match.Groups["d"].Value;
        var compact = new string(digits.Where(char.IsLetterOrDigit).ToArray());
        var keep = Math.Min(4, compact.Length);
        var suffix = keep == 0 ? string.Empty : compact[^keep..];
        // Example: "NIP: 123-456-78-90" compacts to 1234567890 and becomes "NIP: ******7890"; no
        // more than eight stars are written, whatever the length.
        var mask = compact.Length <= keep ? string.Empty : new string('*', Math.Min(8, compact.Length - keep));
        // Recursing on the text after the match masks every later labelled identifier, and a blank
        // tail yields empty.
        return value[..match.Index] + prefix + mask + suffix + Redact(value[(match.Index + match.Length)..]);
    }

    /// <summary>
    /// Matches any run of at least seven characters that starts and ends with a digit.
    /// </summary>
    public static bool ContainsPossibleSensitiveIdentifier(string? value) => !string.IsNullOrWhiteSpace(value) && DigitSequenceRegex().IsMatch(value);

    private static Regex TaxIdRegex() => TaxIdRegexPattern;
    private static readonly Regex TaxIdRegexPattern = new(@"\b(?:NIP|VAT(?:\s?ID)?|TIN|EDRPOU|ЄДРПОУ|ЕДРПОУ|ІПН|ИНН|REGON|KRS|USt-IdNr|Company number|Reg(?:istration)?\.? (?:No|number))\b[^0-9A-Z]{0,12}(?<d>[A-Z]{0,2}[\d\s\-]{6,20}\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static Regex DigitSequenceRegex() => DigitSequenceRegexPattern;
    private static readonly Regex DigitSequenceRegexPattern = new(@"\d[\d\s\-]{5,}\d");
}
