using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalreRia.Core.Services;

namespace TalreRia.Core.Telemetry;

/// <summary>
/// One usage event: a type and a flat set of properties. Nothing that names a document, a company
/// or a place on the disk goes in: results carry their status and numbers, never their message;
/// any text is scrubbed of paths, file names and quoted names, and tax numbers are masked
/// (<see cref="SensitiveDataRedactor"/>).
/// </summary>
public sealed class UsageEvent
{
    private readonly JsonObject _properties = new();

    public UsageEvent(string type)
    {
        Set("type", type);
        Set("time", DateTimeOffset.UtcNow.ToString("o"));
    }

    /// <summary>
    /// Sets one property: null, a bool, a number, a <see cref="TimeSpan"/> (whole milliseconds),
    /// an enum (its name), a list of texts, or a text (scrubbed like an error message).
    /// </summary>
    public UsageEvent Set(string key, object? value)
    {
        _properties[key] = value switch
        {
            null => null,
            bool b => JsonValue.Create(b),
            int i => JsonValue.Create(i),
            long l => JsonValue.Create(l),
            double d => JsonValue.Create(d),
            decimal m => JsonValue.Create(m),
            TimeSpan t => JsonValue.Create((long)t.TotalMilliseconds),
            Enum e => JsonValue.Create(e.ToString()),
            string s => JsonValue.Create(Scrub(s)),
            IEnumerable<string> list => new JsonArray(list.Select(s => (JsonNode?)JsonValue.Create(Scrub(s))).ToArray()),
            _ => JsonValue.Create(Scrub(value.ToString() ?? "")),
        };
        return this;
    }

    /// <summary>
    /// One sign of one file: the outcome and how it was reached, never the file's name or the
    /// result's message (which names the companies).
    /// </summary>
    public static UsageEvent ForSign(SignResult result, string file, TimeSpan elapsed, string source,
        int batch = 1, bool aiReview = false, bool aiPlacement = false)
    {
        var e = new UsageEvent("sign")
            .Set("status", result.Status)
            .Set("kind", DocumentKind(file))
            .Set("ms", elapsed)
            .Set("source", source)
            .Set("batch", batch)
            .Set("ai_review", aiReview)
            .Set("ai_placement", aiPlacement)
            .Set("incremental", result.Incremental);
        if (result.Analysis is { } a)
        {
            e.Set("method", a.Chosen?.Method)
             .Set("confidence", Math.Round((decimal)a.Confidence, 2))
             .Set("pages", a.Pages.Count)
             .Set("candidates", a.Candidates.Count)
             .Set("scan", a.IsScan)
             .Set("flags", (a.Review?.Flags ?? []).Select(f => f.Category).ToList());
        }
        return e;
    }

    /// <summary>An error in one of the program's own paths: its type, its scrubbed message and the methods it passed.</summary>
    public static UsageEvent ForError(string where, Exception ex)
    {
        // Only the methods: the frames' file names and line numbers are the build machine's paths.
        var frames = new StackTrace(ex, false).GetFrames()?
            .Select(f => f.GetMethod())
            .Where(m => m != null)
            .Select(m => (m!.DeclaringType?.FullName ?? "?") + "." + m.Name)
            .Take(20)
            .ToList() ?? [];
        return new UsageEvent("error")
            .Set("where", where)
            .Set("exception", ex.GetType().FullName)
            .Set("message", ex.Message)
            .Set("inner", ex.InnerException?.GetType().FullName)
            .Set("frames", frames);
    }

    /// <summary>The kind of document by its extension alone: <c>pdf</c>, <c>docx</c>, <c>doc</c>… or <c>other</c>.</summary>
    public static string DocumentKind(string path)
    {
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return ext is "pdf" or "docx" or "doc" or "docm" or "dotx" or "rtf" or "odt" ? ext : "other";
    }

    /// <summary>The event as one line of JSON.</summary>
    public string ToJson() => _properties.ToJsonString();

    // Quoted text is usually a name or a path; a drive, share or absolute path runs to the end of
    // its line (names may hold spaces); a word ending in a document or image extension is a file
    // name (not "System.Text.Json.JsonException": the extension must end the word).
    private static readonly Regex QuotedPattern = new(@"""[^""\r\n]*""|'[^'\r\n]*'|«[^»\r\n]*»|“[^”\r\n]*”|„[^”\r\n]*”", RegexOptions.CultureInvariant);
    private static readonly Regex PathPattern = new(@"(?:\b[A-Za-z]:[\\/]|\\\\|(?<![\w.:/])/[^\s/]+/)[^\r\n]*", RegexOptions.CultureInvariant);
    private static readonly Regex FilePattern = new(@"[^\s\\/:*?""<>|]+\.(?:pdf|docx?|docm|dotx|rtf|odt|xlsx?|png|jpe?g|lnk|exe|dll|json|txt|tmp)(?!\w|\.\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string Scrub(string text)
    {
        text = QuotedPattern.Replace(text, "…");
        text = PathPattern.Replace(text, "<path>");
        text = FilePattern.Replace(text, "<file>");
        return SensitiveDataRedactor.Redact(text);
    }
}
