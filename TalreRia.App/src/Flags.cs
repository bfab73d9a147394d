/*
 * Turns command-line arguments into a case-insensitive map of flag names to optional values;
 * tokens not starting with "--" and not consumed as a value are skipped.
 */
namespace TalreRia.App;

/// <summary>
/// Command-line flags: <c>--name value</c> or boolean <c>--name</c>, case-insensitive.
/// </summary>
sealed class Flags
{
    readonly Dictionary<string, string?> _values = new(StringComparer.OrdinalIgnoreCase);

    public static Flags Parse(string[] args)
    {
        var f = new Flags();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (!a.StartsWith("--")) continue;
            string name = a[2..];
            string? value = null;
            // For "--screenshot out.png --accept", screenshot maps to "out.png" and accept to
            // null.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                value = args[++i];
            // A repeated flag keeps its last value.
            f._values[name] = value;
        }
        return f;
    }

    public bool Has(string key) => _values.ContainsKey(key);
    /// <summary>
    /// Null means either absent or valueless; use Has to tell them apart.
    /// </summary>
    public string? Get(string key) => _values.TryGetValue(key, out var v) ? v : null;
}
