using System.Globalization;

namespace TalreRia.Core.Pdf;

/// <summary>
/// The lexer's view of a PDF object.
/// </summary>
internal abstract class PdfObject
{
}

/// <summary>
/// A PDF name, the <c>/Key</c> written in a dictionary, or a <c>/Font</c> inside a content stream.
/// </summary>
/// <param name="value">The decoded name without the leading slash.</param>
internal sealed class PdfName(string value) : PdfObject
{
    public string Value { get; } = value;
    /// <summary>
    /// Prints the name with its leading slash, as written in PDF syntax.
    /// </summary>
    public override string ToString() => $"/{Value}";

    /// <summary>
    /// True when both names have the same value.
    /// </summary>
    public override bool Equals(object? obj) => obj is PdfName other && other.Value == Value;

    /// <summary>
    /// Hashes with ordinal comparison to match the ordinal == used in Equals.
    /// </summary>
    public override int GetHashCode() => Value.GetHashCode(StringComparison.Ordinal);
}

/// <summary>
/// A number.
/// </summary>
/// <param name="value">The numeric value represented.</param>
/// <param name="isInteger">True if no radix point, false if radix point is found.</param>
internal sealed class PdfNumber(double value, bool isInteger) : PdfObject
{
    public double Value { get; } = value;
    public bool IsInteger { get; } = isInteger;

    /// <summary>
    /// The value rounded to the nearest integer.
    /// </summary>
    public long Long => (long)Math.Round(Value);

    /// <summary>
    /// The value rounded to the nearest integer and clamped to the 32-bit range.
    /// </summary>
    public int Int => (int)Math.Clamp(Math.Round(Value), int.MinValue, int.MaxValue);

    public override string ToString() =>
        IsInteger ? Long.ToString(CultureInfo.InvariantCulture) : Value.ToString("0.######", CultureInfo.InvariantCulture);
}

/// <summary>
/// Holds decoded bytes and whether they did get collected from a hex string (<c>&lt;...&gt;</c>) or literal (parentheses).
/// </summary>
internal sealed class PdfString(byte[] bytes, bool hex) : PdfObject
{
    private readonly bool _hex = hex;

    /// <summary>
    /// The decoded bytes.
    /// </summary>
    public byte[] Bytes { get; set; } = bytes;

    /// <summary>
    /// The bytes decoded as PDF text.
    /// </summary>
    public string Text
    {
        get
        {
            byte[] b = Bytes;
            // A FE FF byte-order mark means UTF-16BE, and the two mark bytes are not decoded.
            if (b.Length >= 2 && b[0] == 0xfe && b[1] == 0xff)
                return System.Text.Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            // An EF BB BF mark means UTF-8; this mark is also skipped.
            if (b.Length >= 3 && b[0] == 0xef && b[1] == 0xbb && b[2] == 0xbf)
                return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
            // Strings with no mark are read byte for byte as Latin-1.
            return System.Text.Encoding.Latin1.GetString(b);
        }
    }

    public override string ToString() => Text;
}

/// <summary>
/// A boolean.
/// </summary>
internal sealed class PdfBool : PdfObject
{
    /// <summary>
    /// Private so that True and False remain the only instances.
    /// </summary>
    private PdfBool(bool value) => Value = value;

    public bool Value { get; }
    public override string ToString() => Value ? "true" : "false";

    /// <summary>
    /// The shared <c>true</c> instance.
    /// </summary>
    public static readonly PdfBool True = new(true);

    /// <summary>
    /// The shared <c>false</c> instance.
    /// </summary>
    public static readonly PdfBool False = new(false);
}

/// <summary>
/// The null value.
/// </summary>
internal sealed class PdfNull : PdfObject
{
    /// <summary>
    /// The shared null instance.
    /// </summary>
    public static readonly PdfNull Instance = new();
    public override string ToString() => "null";
}

/// <summary>
/// A <c>[]</c> array.
/// </summary>
internal sealed class PdfArray(List<PdfObject> items) : PdfObject
{
    /// <summary>
    /// The elements in order.
    /// </summary>
    public List<PdfObject> Items { get; } = items;
    public int Count => Items.Count;
    /// <summary>
    /// The index is passed to the list, which throws for out-of-range indexes.
    /// </summary>
    public PdfObject this[int i] => Items[i];
}

/// <summary>
/// A <c>&lt;&lt;&gt;&gt;</c> dictionary.
/// </summary>
internal sealed class PdfDict(OrderedDictionary<string, PdfObject>? items = null) : PdfObject
{
    /// <summary>
    /// The entries keyed by name, in file order. Keys are PDF names with the leading
    /// slash removed and the <c>#xx</c> escapes resolved.
    /// </summary>
    public OrderedDictionary<string, PdfObject> Items { get; } =
        items ?? new OrderedDictionary<string, PdfObject>(StringComparer.Ordinal);

    /// <summary>
    /// Gets the value of the key named <c>key</c>, or null if not found.
    /// </summary>
    public PdfObject? this[string key] => Items.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// True if a key named <c>key</c> exists.
    /// </summary>
    public bool Has(string key) => Items.ContainsKey(key);

    /// <summary>
    /// An empty dictionary.
    /// </summary>
    public static readonly PdfDict Empty = new();
}

/// <summary>
/// An indirect object reference.
/// </summary>
/// <param name="num">The object number.</param>
/// <param name="gen">The generation number.</param>
internal sealed class PdfRef(int num, int gen) : PdfObject, IEquatable<PdfRef>
{
    /// <summary>
    /// The object number.
    /// </summary>
    public int Num { get; } = num;

    /// <summary>
    /// The object generation.
    /// </summary>
    public int Gen { get; } = gen;
    /// <summary>
    /// References are equal when both the object number and the generation match.
    /// </summary>
    public bool Equals(PdfRef? other) => other != null && other.Num == Num && other.Gen == Gen;
    public override bool Equals(object? obj) => obj is PdfRef r && Equals(r);
    /// <summary>
    /// The hash combines the same two fields Equals compares, so PdfRef works as a dictionary key.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Num, Gen);
    public override string ToString() => $"{Num} {Gen} R";
}

/// <summary>
/// A stream: a dictionary over a raw, usually still-filtered body read straight from the file.
/// </summary>
internal sealed class PdfStream(PdfDict dict, byte[] raw) : PdfObject
{
    /// <summary>
    /// The stream dictionary, without the <c>stream</c> keyword or body.
    /// </summary>
    public PdfDict Dict { get; } = dict;

    /// <summary>
    /// The raw bytes after the <c>stream</c> keyword.
    /// </summary>
    public byte[] Raw { get; set; } = raw;
}

/// <summary>
/// A bare token in a <em>content stream</em> — <c>BT</c>, <c>Tj</c>, <c>rg</c>, <c>n</c> and the rest
/// of the content-stream syntax's words, not file-structure words like <c>obj</c> or <c>R</c>.
/// </summary>
internal sealed class PdfOperator(string name) : PdfObject
{
    /// <summary>
    /// The operator keyword exactly as written.
    /// </summary>
    public string Name { get; } = name;
    public override string ToString() => Name;
}

/// <summary>
/// Typed lookups on a PDF object that return null for any other kind of object.
/// </summary>
internal static class PdfObjectExtensions
{
    /// <summary>
    /// The number as a double, or null.
    /// </summary>
    public static double? Num(this PdfObject? o) => (o as PdfNumber)?.Value;

    /// <summary>
    /// The name as text, or null.
    /// </summary>
    public static string? NameValue(this PdfObject? o) => (o as PdfName)?.Value;
}
