using System.Collections;
using System.Runtime.CompilerServices;

namespace TalreRia.Core;

// .NET Framework 4.8 lacks these types of newer .NET; only the members the program calls are here.

/// <summary>A calendar date without a time of day.</summary>
public readonly record struct DateOnly
{
    private readonly DateTime _date;

    private DateOnly(DateTime date) => _date = date.Date;

    public DateOnly(int year, int month, int day) : this(new DateTime(year, month, day)) { }

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public DateOnly AddDays(int value) => new(_date.AddDays(value));

    public string ToString(string? format, IFormatProvider? provider) => _date.ToString(format, provider);

    public static bool operator <(DateOnly left, DateOnly right) => left._date < right._date;
    public static bool operator >(DateOnly left, DateOnly right) => left._date > right._date;
}

/// <summary>A dictionary that enumerates its entries in the order they were first added.</summary>
internal sealed class OrderedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : notnull
{
    private readonly Dictionary<TKey, int> _index;
    private readonly List<KeyValuePair<TKey, TValue>> _entries = [];

    public OrderedDictionary(IEqualityComparer<TKey> comparer) => _index = new Dictionary<TKey, int>(comparer);

    /// <summary>Setting an existing key replaces its value in place, keeping its position.</summary>
    public TValue this[TKey key]
    {
        get => _entries[_index[key]].Value;
        set
        {
            if (_index.TryGetValue(key, out var i)) _entries[i] = new(key, value);
            else { _index[key] = _entries.Count; _entries.Add(new(key, value)); }
        }
    }

    public IEnumerable<TValue> Values => _entries.Select(e => e.Value);

    public bool ContainsKey(TKey key) => _index.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value)
    {
        if (_index.TryGetValue(key, out var i)) { value = _entries[i].Value; return true; }
        value = default!;
        return false;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Compares objects by identity, never by their own Equals.</summary>
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();

    private ReferenceEqualityComparer() { }

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj);
}
