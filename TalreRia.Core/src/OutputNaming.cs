namespace TalreRia.Core;

/// <summary>How a signed copy is named for the user.</summary>
public static class OutputNaming
{
    /// <summary>
    /// <c>&lt;name&gt; (signed with Jalvivio).pdf</c> next to the original; if that exists or
    /// equals the source, <c>&lt;name&gt; (signed with Jalvivio) (2).pdf</c>, <c>(3)</c>… — never overwrites.
    /// </summary>
    public static string GetSignedPath(string originalPath)
    {
        // The path is resolved to an absolute path first. This makes the source-equality check and
        // the output directory independent of the current working directory, and keeps the
        // returned path absolute.
        string full = Path.GetFullPath(originalPath);
        string? dir = Path.GetDirectoryName(full);
        // Any existing signed suffix is removed first. Re-signing "X (signed with Jalvivio)
        // (2).pdf" then yields names built from "X" rather than from a doubled suffix.
        string name = StripSuffix(Path.GetFileNameWithoutExtension(full));

        // The output always has a ".pdf" extension and sits in the source's directory, whatever
        // the source's own extension is.
        string candidate = Path.Combine(dir, $"{name} (signed with Jalvivio).pdf");
        // The loop ends only when the candidate neither exists on disk nor equals the source path,
        // ignoring case. Numbering starts at 2, so the second copy is "(2)" and there is never a
        // "(1)". Example: if "X (signed with Jalvivio).pdf" and "(2)" both exist, the result is "X
        // (signed with Jalvivio) (3).pdf". The existence check and the later write are separate
        // steps, so a file created in between is not detected here.
        for (int n = 2; File.Exists(candidate) || string.Equals(candidate, full, StringComparison.OrdinalIgnoreCase); n++)
            candidate = Path.Combine(dir, $"{name} (signed with Jalvivio) ({n}).pdf");
        return candidate;
    }

    private static string StripSuffix(string name)
    {
        int at = name.IndexOf(" (signed with Jalvivio)", StringComparison.OrdinalIgnoreCase);
        // The suffix is cut only when it follows at least one character. A name that starts with
        // the suffix (at == 0) is kept whole, so the base name never becomes empty. Only the first
        // occurrence is cut, and everything after it, such as " (2)", is dropped with it.
        return at > 0 ? name[..at] : name;
    }
}
