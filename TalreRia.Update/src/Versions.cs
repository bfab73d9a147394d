namespace TalreRia.Update;

using System;

/// <summary>
/// Version numbers of the form "1.0.0.403".
/// </summary>
public static class Versions
{
    /// <summary>
    /// Reads one of our version numbers, or null when the text holds none.
    /// </summary>
    public static Version? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // For example, "v1.2.3-dirty" becomes "1.2.3", and "7" becomes "7.0".
        string s = text.Trim();
        if (s.StartsWith('v') || s.StartsWith('V'))
        {
            s = s[1..];
        }

        // Cut off any marking attached when building, such as +branch or -dirty.
        int cut = s.IndexOfAny(new[] { '+', '-', ' ' });
        if (cut >= 0)
        {
            s = s[..cut];
        }

        // Version.TryParse rejects a number with only one part.
        if (!s.Contains('.'))
        {
            s += ".0";
        }

        return Version.TryParse(s, out Version? v) ? Normalize(v) : null;
    }

    /// <summary>
    /// Keeps all four parts and fills the missing ones with 0.
    /// </summary>
    public static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Back to text, as a.b.c, with the fourth part only when it is not 0.
    /// </summary>
    public static string Display(Version v)
    {
        v = Normalize(v);
        return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
    }

    public static bool IsNewer(Version candidate, Version current) =>
        Normalize(candidate) > Normalize(current);
}
