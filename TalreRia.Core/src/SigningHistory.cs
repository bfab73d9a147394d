/*
 * Keeps two local stores under SignerProfile's default directory: an append-only signing history
 * with one JSON record per line, and a list of signature templates kept as one JSON file. The
 * template list is read on first use, cached, and rewritten whole after each change. Create pins a
 * placement to the nearest qualifying text segment above it. Match walks templates newest first,
 * checks keys, resolves the page and finds the anchor again by its compacted text to rebuild the
 * rectangle.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TalreRia.Core.Layout;

namespace TalreRia.Core;

/// <summary>The local signing history (one JSON record per line).</summary>
public sealed class SigningHistory
{
    public SigningHistory(string? path = null) =>
        FilePath = path ?? Path.Combine(SignerProfile.DefaultDirectory, "history.jsonl");

    public string FilePath { get; }

    public void Append(HistoryEntry entry)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Line breaks are replaced so each record stays on a single line, which Read depends on to
        // split records.
        var line = JsonSerializer.Serialize(entry, SignerProfile.JsonStore.HistoryEntry).ReplaceLineEndings(" ");
        File.AppendAllText(FilePath, line + "\r\n");
    }

    public IEnumerable<HistoryEntry> Read()
    {
        if (!File.Exists(FilePath)) yield break;
        foreach (var line in File.ReadLines(FilePath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            HistoryEntry? entry = null;
            // A line that does not parse is skipped and reading goes on with the next one.
            try { entry = JsonSerializer.Deserialize<HistoryEntry>(line, SignerProfile.JsonStore.HistoryEntry); }
            catch { }
            if (entry is not null) yield return entry;
        }
    }

    public static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower-case hex of the file's SHA-256, always 64 characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

/// <summary>Saved signature places, tied to the anchor of the nearest text line.</summary>
public sealed class TemplateStore
{
    private readonly string _path;
    private List<SignTemplate>? _items;

    public TemplateStore(string? path = null) =>
        _path = path ?? Path.Combine(SignerProfile.DefaultDirectory, "templates.json");

    public IReadOnlyList<SignTemplate> All => Items;

    /// <summary>
    /// Read once and cached, so later outside edits to the file are not seen. A missing file or a
    /// JSON null gives an empty list.
    /// </summary>
    private List<SignTemplate> Items => _items ??= File.Exists(_path)
        ? JsonSerializer.Deserialize(File.ReadAllText(_path), SignerProfile.JsonStore.ListSignTemplate) ?? []
        : [];

    public void Add(SignTemplate t)
    {
        // An existing template with the same anchor text that shares any key is replaced, leaving
        // one place per anchor for that counterparty.
        Items.RemoveAll(x => x.AnchorText == t.AnchorText && x.Keys.Intersect(t.Keys).Any());
        Items.Add(t);
        Save();
    }

    public bool Remove(string id)
    {
        var removed = Items.RemoveAll(x => x.Id == id) > 0;
        if (removed) Save();
        return removed;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(Items, SignerProfile.JsonStore.ListSignTemplate));
    }

    internal static List<string> DocumentKeys(DocumentAnalysis a, string producer)
    {
        var keys = new List<string>(a.CounterpartyKeys);
        if (!string.IsNullOrWhiteSpace(a.Counterparty)) keys.Add("name:" + TalreRia.Core.Detection.Vocabulary.Compact(a.Counterparty));
        if (!string.IsNullOrWhiteSpace(producer)) keys.Add("producer:" + TalreRia.Core.Detection.Vocabulary.Compact(producer));
        return keys;
    }

    internal static SignTemplate Create(IReadOnlyList<PageModel> pages, int pageNumber, ViewRect placement, List<string> keys, string? counterparty)
    {
        // A candidate has at least 3 non-space characters, a Bottom no greater than the
        // placement's Bottom, and a Y less than the placement's vertical middle. The smallest edge
        // gap wins.
        var above = pages[pageNumber - 1].Segments
            .Where(s => s.Text.Trim().Length >= 3 && s.Box.Bottom <= placement.Bottom && s.Box.Y < placement.Y + placement.Height * 0.5)
            .OrderBy(s => Distance(s.Box, placement))
            .FirstOrDefault() ?? throw new InvalidOperationException(Localizer.NoTemplateAnchor);
        return new SignTemplate
        {
            Keys = keys,
            Counterparty = counterparty,
            AnchorText = TalreRia.Core.Detection.Vocabulary.Compact(above.Text),
            PageFromEnd = pages.Count - pageNumber,
            Dx = placement.X - above.Box.X,
            Dy = placement.Y - above.Box.Y,
            Width = placement.Width,
            Height = placement.Height,
        };
    }

    internal (SignTemplate Tmpl, int Page, ViewRect Rect, bool ByDocument)? Match(IReadOnlyList<PageModel> pages, List<string> docKeys)
    {
        foreach (var t in Items.OrderByDescending(t => t.Created))
        {
            // ByDocument is true only when a non-producer key matches. A producer key alone still
            // selects the template.
            var byDocument = t.Keys.Any(k => !k.StartsWith("producer:") && docKeys.Contains(k));
            var byProducer = t.Keys.Any(k => k.StartsWith("producer:") && docKeys.Contains(k));
            if (!byDocument && !byProducer) continue;
            // PageFromEnd 1 on a 3-page document gives page 2. A document with too few pages gives
            // a number below 1, and the template is skipped.
            var number = t.PageNumber > 0 ? t.PageNumber : pages.Count - t.PageFromEnd;
            if (number < 1 || number > pages.Count) continue;
            var anchor = pages[number - 1].Segments.FirstOrDefault(s => TalreRia.Core.Detection.Vocabulary.Compact(s.Text) == t.AnchorText);
            if (anchor is null) continue;
            return (t, number, new ViewRect(anchor.Box.X + t.Dx, anchor.Box.Y + t.Dy, t.Width, t.Height), byDocument);
        }
        return null;
    }

    private static double Distance(ViewRect a, ViewRect b)
    {
        // Per axis, the gap between the rectangles, or 0 where they overlap. For example, a
        // spanning X 0..10 and b starting at X 15 gives dx 5.
        var dx = Math.Max(0, Math.Max(a.X - b.Right, b.X - a.Right));
        var dy = Math.Max(0, Math.Max(a.Y - b.Bottom, b.Y - a.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
