/*
 * Opens a PDF from bytes and resolves its objects on demand. Loading finds the `%PDF-` header and
 * reads the cross-reference chain from `startxref` back through `/Prev` links into one
 * number-to-entry map. If that chain or the catalog it points at cannot be read, the file is
 * rebuilt by scanning for `N G obj` headers instead. `GetObject` parses objects lazily, caches
 * them, and reads compressed objects out of decoded object streams that are cached separately. For
 * encrypted files the security handler is built after loading, and every cache is then cleared so
 * that objects are parsed again and decrypted.
 */
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace TalreRia.Core.Pdf;

/// <summary>A PDF document. Reads the cross-reference table, falls back to repairing damaged files, and resolves objects (including objects stored inside object streams).</summary>
internal sealed partial class PdfFile
{
    /// <summary>
    /// The whole file; every offset stored or parsed here indexes into this array.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Sections are read newest first and an existing number is never overwritten, so the newest
    /// definition of each object wins.
    /// </summary>
    private readonly Dictionary<int, XrefEntry> _xref = new();
    /// <summary>
    /// Null results are cached as well, so an unreadable object is not parsed a second time.
    /// </summary>
    private readonly Dictionary<int, PdfObject> _cache = new();
    /// <summary>
    /// Object numbers currently being parsed; re-entering one of them returns null instead of
    /// recursing without end.
    /// </summary>
    private readonly HashSet<int> _loading = new();
    /// <summary>
    /// Decoded object-stream content with its parsed header, keyed by stream instance identity.
    /// </summary>
    private Dictionary<PdfStream, (byte[] data, List<int> nums, List<int> offsets, int first)> _objStm = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Header positions found by the regex scan; null until `Rebuild` or `FromScan` fills it.
    /// </summary>
    private Dictionary<int, long>? _scanned;
    private PdfSecurity? _security;
    /// <summary>
    /// The encryption dictionary's own object number, which `Decrypt` leaves untouched; stays -1
    /// when `/Encrypt` is direct or absent.
    /// </summary>
    private int _encryptObj = -1;
    private List<PdfPage>? _pages;
    /// <summary>
    /// Count of bytes before `%PDF-`; offsets are tried as written and again shifted by this
    /// amount.
    /// </summary>
    private int _headerOffset;

    public PdfDict Trailer { get; private set; } = PdfDict.Empty;
    public bool IsEncrypted => Trailer.Has("Encrypt");
    private long LastXrefOffset { set; get; }
    private bool LastXrefIsStream { set; get; }
    private bool Repaired { set; get; }

    private PdfFile(byte[] data) => _data = data;

    public static PdfFile Open(string path, string? password = null) => Open(File.ReadAllBytes(path), password);

    /// <summary>
    /// Throws `InvalidDataException` when no header is found or repair fails;
    /// `PdfPasswordException` passes through unchanged.
    /// </summary>
    public static PdfFile Open(byte[] data, string? password = null)
    {
        var f = new PdfFile(data);
        f.Load(password);
        return f;
    }

    private void Load(string? password)
    {
        // %PDF may be preceded by other bytes; locate it
        int h = PdfParser.IndexOf(_data, "%PDF-", 0, Math.Min(_data.Length, 1024));
        // Only the first 1024 bytes are searched. With ten junk bytes before the header,
        // `_headerOffset` becomes 10.
        if (h < 0) throw new InvalidDataException(Localizer.NotAPdf);
        _headerOffset = h;

        try
        {
            ReadXrefChain();
            // sanity check: merely having /Root is not enough, the object it points at
            // actually needs to be readable (an encrypted file's catalog in an object stream can
            // only be read once the security handler exists)
            if (Trailer["Root"] is not PdfRef root) throw new InvalidDataException("no /Root");
            // An encrypted catalog stored in an object stream is not checked here, because that
            // stream cannot be decoded before the security handler exists.
            if (!(IsEncrypted && _xref[root.Num].StreamObj != 0) && Resolve(root) is not PdfDict) throw new InvalidDataException("the catalog cannot be read");
        }
        catch (PdfPasswordException) { throw; }
        catch { Rebuild(); }

        if (Trailer["Encrypt"] is { } enc)
        {
            if (enc is PdfRef er) _encryptObj = er.Num;
            if (Resolve(enc) is not PdfDict ed) throw new InvalidDataException("damaged encryption dictionary");
            var id = Resolve(Trailer["ID"]);
            // The first element of `/ID` supplies the file key input; a missing or malformed `/ID`
            // gives an empty array.
            byte[] fileId = id is PdfArray a ? (Resolve(a.Items.FirstOrDefault()) as PdfString)?.Bytes ?? [] : [];
            _security = PdfSecurity.Create(ed, fileId, password, Resolve);
            // Everything parsed so far was read without decryption, so cached objects,
            // object-stream contents and pages are all discarded.
            _cache.Clear();
            _objStm.Clear();
            _pages = null;
        }
    }

    // ---------------- cross-reference chain ----------------

    private void ReadXrefChain()
    {
        long offset = FindStartXref();
        LastXrefOffset = offset;
        // `seen` stops a `/Prev` cycle from looping forever and keeps a hybrid `/XRefStm` offset
        // from being read twice.
        var seen = new HashSet<long>();
        PdfDict? firstTrailer = null;
        long? cur = offset;
        bool first = true;

        while (cur != null && seen.Add(cur.Value))
        {
            var (trailer, isStream) = ReadXrefSection(cur.Value);
            if (first) { LastXrefIsStream = isStream; first = false; }
            // Only the newest trailer is kept; older trailers contribute just their `/Prev` and
            // `/XRefStm` links.
            firstTrailer ??= trailer;
            // hybrid-reference files: an older section may hold additional entries
            if (trailer["XRefStm"] is PdfNumber xs && seen.Add((long)xs.Value))
                try { ReadXrefSection((long)xs.Value); } catch { }
            cur = (trailer["Prev"] as PdfNumber) is { } p ? (long)p.Value : null;
        }
        Trailer = firstTrailer ?? throw new InvalidDataException("no trailer");
    }

    private long FindStartXref()
    {
        int from = Math.Max(0, _data.Length - 4096);
        // The last `startxref` in the final 4096 bytes is preferred, and the whole file is
        // searched only if none is found there.
        int idx = PdfParser.LastIndexOf(_data, "startxref", from, _data.Length);
        if (idx < 0) idx = PdfParser.LastIndexOf(_data, "startxref", 0, _data.Length);
        if (idx < 0) throw new InvalidDataException("no startxref");
        // 9 is the length of `startxref`; the offset number follows it.
        var p = new PdfParser(_data, idx + 9);
        if (p.ReadObject() is not PdfNumber n) throw new InvalidDataException("bad startxref");
        return (long)n.Value;
    }

    private (PdfDict trailer, bool isStream) ReadXrefSection(long offset)
    {
        // For example, offset 500 in a file with 10 leading bytes is tried at 500 and then at 510.
        foreach (long off in new[] { offset, offset + _headerOffset })
        {
            if (off < 0 || off >= _data.Length) continue;
            var p = new PdfParser(_data, (int)off);
            p.SkipWhitespace();
            if (p.PeekKeyword() == "xref") return (ReadXrefTable(p), false);

            // cross-reference stream: the indirect object itself is the trailer
            int save = p.Position;
            if (p.ReadObject() is PdfNumber && p.ReadObject() is PdfNumber && p.ReadKeyword() == "obj")
            {
                p.Position = save;
                return (ReadXrefStream(p), true);
            }
        }
        throw new InvalidDataException("no cross-reference table at offset " + offset);
    }

    private PdfDict ReadXrefTable(PdfParser p)
    {
        p.ReadKeyword(); // xref
        while (true)
        {
            p.SkipWhitespace();
            if (p.PeekKeyword() == "trailer") break;
            // Each subsection starts with a first object number and an entry count, followed by
            // that many `offset gen n|f` entries.
            if (p.ReadObject() is not PdfNumber first || p.ReadObject() is not PdfNumber count) throw new InvalidDataException("bad cross-reference table");
            int start = first.Int;
            for (int i = 0; i < count.Int; i++)
            {
                if (p.ReadObject() is not PdfNumber off || p.ReadObject() is not PdfNumber gen) throw new InvalidDataException("bad cross-reference entry");
                string kind = p.ReadKeyword();
                int num = start + i;
                // In-use entries with offset 0 are skipped. A free entry is still recorded, so it
                // hides any older definition of the same number.
                if (kind == "n" && !_xref.ContainsKey(num) && off.Value > 0) _xref[num] = new XrefEntry((long)off.Value, gen.Int, 0, 0);
                else if (kind == "f" && !_xref.ContainsKey(num)) _xref[num] = new XrefEntry(-1, gen.Int, 0, 0);
            }
        }
        p.ReadKeyword(); // trailer
        return p.ReadObject() as PdfDict ?? throw new InvalidDataException("bad trailer");
    }

    private PdfDict ReadXrefStream(PdfParser p)
    {
        // No number is expected here, and `Decrypt` leaves `/Type /XRef` streams encrypted-free.
        var (objNum, obj) = ReadIndirectAt(p.Position);
        if (obj is not PdfStream s) throw new InvalidDataException("a cross-reference stream was expected");
        // Caching the stream lets later `GetObject` calls for its number skip a second parse.
        _cache[objNum] = s;
        var d = s.Dict;
        // Non-numeric widths count as 0.
        int[]? w = d["W"] is PdfArray wa ? wa.Items.Select(x => (int)(PdfObjectExtensions.Num(x) ?? 0)).ToArray() : null;
        if (w == null) throw new InvalidDataException("no /W");
        if (w.Length < 3) throw new InvalidDataException("bad /W");
        int size = (int)(PdfObjectExtensions.Num(d["Size"]) ?? 0);
        // `/Index` holds pairs of first number and count; without it one subsection covers 0 up to
        // `/Size`.
        var index = d["Index"] is PdfArray ia ? ia.Items.Select(x => (int)(PdfObjectExtensions.Num(x) ?? 0)).ToList() : new List<int> { 0, size };
        // The resolver is an identity function, so references inside `/Filter` or `/DecodeParms`
        // are passed on unresolved.
        byte[] data = PdfFilters.Decode(s.Raw, d["Filter"], d["DecodeParms"], o => o);
        // For example, `/W [1 2 1]` gives 4-byte records.
        int rec = w[0] + w[1] + w[2];
        int pos = 0;
        for (int i = 0; i + 1 < index.Count; i += 2)
        {
            for (int k = 0; k < index[i + 1]; k++, pos += rec)
            {
                // A record that runs past the decoded data ends that subsection.
                if (pos + rec > data.Length) break;
                // A zero-width type field means every entry is type 1.
                int t = w[0] == 0 ? 1 : (int)Field(data, pos, w[0]);
                long f2 = Field(data, pos + w[0], w[1]);
                long f3 = Field(data, pos + w[0] + w[1], w[2]);
                int num = index[i] + k;
                if (_xref.ContainsKey(num)) continue;
                _xref[num] = t switch
                {
                    1 => new XrefEntry(f2, (int)f3, 0, 0),     // uncompressed object
                    2 => new XrefEntry(-1, 0, (int)f2, (int)f3), // stored in an object stream
                    _ => new XrefEntry(-1, (int)f3, 0, 0),       // free
                };
            }
        }
        return d;
    }

    /// <summary>
    /// Reads a big-endian unsigned field; bytes 01 F4 with width 2 give 500, and width 0 gives 0.
    /// </summary>
    private static long Field(byte[] d, int pos, int width) { long v = 0; for (int i = 0; i < width; i++) v = (v << 8) | d[pos + i]; return v; }

    // ---------------- repair ----------------

    private static Regex ObjHeaderRegex() => ObjHeaderRegexPattern;
    /// <summary>
    /// Matches up to 7 digits not preceded by a digit, PDF whitespace, a generation of up to 5
    /// digits, then `obj` as a whole word.
    /// </summary>
    private static readonly Regex ObjHeaderRegexPattern = new(@"(?<![0-9])(\d{1,7})[\x00\t\n\f\r ]+(\d{1,5})[\x00\t\n\f\r ]+obj\b", RegexOptions.CultureInvariant);

    private void Rebuild()
    {
        Repaired = true;
        _xref.Clear();
        _cache.Clear();
        // Latin-1 maps each byte to one character, so a match index equals the byte offset.
        string s = Encoding.Latin1.GetString(_data);
        _scanned = new Dictionary<int, long>();
        // later definitions win
        foreach (Match m in ObjHeaderRegex().Matches(s))
        {
            int num = int.Parse(m.Groups[1].Value), gen = int.Parse(m.Groups[2].Value);
            _scanned[num] = m.Index;
            _xref[num] = new XrefEntry(m.Index, gen, 0, 0);
        }

        // index the contents of object streams as well
        foreach (var (num, offset) in _scanned.ToList())
        {
            try
            {
                if (GetObject(num) is PdfStream st && st.Dict["Type"] is PdfName t && t.Value == "ObjStm")
                {
                    var (_, nums) = ObjStmHeader(st);
                    for (int i = 0; i < nums.Count; i++)
                        if (!_scanned.ContainsKey(nums[i])) _xref[nums[i]] = new XrefEntry(-1, 0, num, i);
                }
            }
            catch { }
        }

        // trailer: use the last `trailer` dictionary that has a /Root, else reconstruct one
        PdfDict? trailer = null;
        int p = 0;
        // Every `trailer` keyword is tried in file order, so the last dictionary with a `/Root`
        // reference is kept.
        while ((p = PdfParser.IndexOf(_data, "trailer", p, -1)) >= 0)
        {
            var pp = new PdfParser(_data, p + 7);
            if (pp.ReadObject() is PdfDict d && d["Root"] is PdfRef) trailer = d;
            p += 7;
        }
        if (trailer == null)
        {
            // from an xref stream with an intact /Root
            foreach (int num in _xref.Keys.OrderByDescending(k => k))
            {
                if (SafeGet(num) is PdfStream s2 && s2.Dict["Type"] is PdfName tt && tt.Value == "XRef" && s2.Dict["Root"] is PdfRef)
                { trailer = s2.Dict; break; }
            }
        }
        if (trailer == null)
        {
            // As a last resort a minimal trailer is built holding only `/Root` for the first
            // catalog found.
            foreach (int num in _xref.Keys)
                if (SafeGet(num) is PdfDict d && d["Type"] is PdfName t && t.Value == "Catalog")
                { trailer = new PdfDict(); trailer.Items["Root"] = new PdfRef(num, _xref[num].Gen); break; }
        }
        Trailer = trailer ?? throw new InvalidDataException("no document catalog");
        // With no parseable `startxref` the offset becomes 0.
        LastXrefOffset = FindStartXrefOrNull() ?? 0;
        LastXrefIsStream = false;
    }

    private long? FindStartXrefOrNull() { try { return FindStartXref(); } catch { return null; } }

    private PdfObject? SafeGet(int num) { try { return GetObject(num); } catch { return null; } }

    /// <summary>All object numbers that can be referenced.</summary>
    public IEnumerable<int> ObjectNumbers => _xref.Where(e => e.Value.Offset > 0 || e.Value.InStream).Select(e => e.Key).Order();
    public int MaxObjectNumber => _xref.Count == 0 ? 0 : _xref.Keys.Max();
    /// <summary>
    /// Objects inside object streams always report generation 0.
    /// </summary>
    public int GenerationOf(int num) => _xref.TryGetValue(num, out var e) && !e.InStream ? e.Gen : 0;

    // ---------------- objects ----------------

    public PdfObject? Resolve(PdfObject? o)
    {
        // iterative, with a depth limit — a reference chain goes round in a loop otherwise
        for (int i = 0; i < 32 && o is PdfRef r; i++) o = GetObject(r.Num);
        return o is PdfRef ? null : o;
    }

    public T? Get<T>(PdfDict? d, string key) where T : PdfObject => d == null ? null : Resolve(d[key]) as T;

    public PdfObject? GetObject(int num)
    {
        if (_cache.TryGetValue(num, out var cached)) return cached;
        // Unknown numbers and free entries resolve to null.
        if (!_xref.TryGetValue(num, out var e) || (e.Offset <= 0 && !e.InStream)) return null;
        if (!_loading.Add(num)) return null; // cyclic reference

        try
        {
            PdfObject? obj;
            if (e.InStream)
            {
                obj = FromObjectStream(e.StreamObj, e.Index, num);
            }
            else
            {
                try { obj = ReadIndirectAt(e.Offset, num).obj; }
                catch when (_scanned == null || _scanned.ContainsKey(num))
                {
                    // the xref table and the file disagree — the file reflects what was actually written
                    obj = FromScan(num);
                }
            }
            _cache[num] = obj;
            return obj;
        }
        finally { _loading.Remove(num); }
    }

    private PdfObject? FromScan(int num)
    {
        if (_scanned == null)
        {
            _scanned = new();
            // Later headers overwrite earlier ones, so the last definition of each number is kept.
            foreach (Match m in ObjHeaderRegex().Matches(Encoding.Latin1.GetString(_data)))
                _scanned[int.Parse(m.Groups[1].Value)] = m.Index;
        }
        return _scanned.TryGetValue(num, out long off) ? ReadIndirectAt(off, num).obj : null;
    }

    /// <summary>Reads the indirect object defined at the given offset (also tried shifted by the header offset); its number is checked when one is expected.</summary>
    private (int num, PdfObject? obj) ReadIndirectAt(long offset, int? expectedNum = null)
    {
        foreach (long off in new[] { offset, offset + _headerOffset })
        {
            if (off < 0 || off >= _data.Length) continue;
            var p = new PdfParser(_data, (int)off);
            if (p.ReadObject() is not PdfNumber num || p.ReadObject() is not PdfNumber gen) continue;
            if (p.ReadKeyword() != "obj") continue;
            // The generation is not compared, only the object number; a mismatch moves on to the
            // shifted offset.
            if (expectedNum.HasValue && num.Int != expectedNum.Value) continue;

            PdfObject? obj = p.ReadObject();
            // `N G obj endobj` with no body reads as null.
            if (obj is PdfOperator { Name: "endobj" }) obj = PdfNull.Instance; // empty object
            if (obj is PdfDict d && p.PeekKeyword() == "stream")
            {
                p.ReadKeyword();
                int start = p.Position;
                // The end-of-line after `stream` (CR LF, LF or a lone CR) is not part of the data.
                if (start < _data.Length && _data[start] == '\r') start++;
                if (start < _data.Length && _data[start] == '\n') start++;
                byte[] raw = StreamBytes(d, start);
                obj = new PdfStream(d, raw);
            }
            // Decryption uses the number and generation read from the object header.
            obj = Decrypt(obj, num.Int, gen.Int);
            return (num.Int, obj);
        }
        throw new InvalidDataException($"object {expectedNum} not found at offset {offset}");
    }

    /// <summary>Raw content of a stream, by `/Length` when present (up to the `endstream`), otherwise by scanning.</summary>
    private byte[] StreamBytes(PdfDict d, int start)
    {
        // `/Length` may be an indirect reference, which resolves through `GetObject`.
        long? len = Resolve(d["Length"]) is PdfNumber n ? (long)n.Value : null;
        // the declared length is only trustworthy when `endstream` follows right after it
        if (len is >= 0 && start + len <= _data.Length)
        {
            int after = (int)(start + len.Value);
            if (new PdfParser(_data, after).PeekKeyword() == "endstream")
                return _data.AsSpan()[start..after].ToArray();
        }
        // otherwise the content goes up to `endstream`, without the line break before it
        int end = PdfParser.IndexOf(_data, "endstream", start, -1);
        // Without an `endstream`, the data runs to the end of the file; a final LF, CR or CR LF is
        // then trimmed.
        if (end < 0) end = _data.Length;
        int e = end;
        if (e > start && _data[e - 1] == '\n') e--;
        if (e > start && _data[e - 1] == '\r') e--;
        return _data.AsSpan()[start..e].ToArray();
    }

    private PdfObject? FromObjectStream(int streamNum, int index, int num)
    {
        // The container goes through `GetObject`, so it is decrypted and cached before its content
        // is decoded.
        if (GetObject(streamNum) is not PdfStream st) return null;
        var (data, nums, offsets, first) = ObjStmContent(st);
        // The recorded index is used when the header agrees; otherwise the number is searched for
        // in the header.
        int ix = index < nums.Count && nums[index] == num ? index : nums.IndexOf(num);
        if (ix < 0) return null;
        // Member offsets in the header are relative to `/First`.
        var p = new PdfParser(data, first + offsets[ix]);
        // Members are not passed to `Decrypt`, because the containing stream was already decrypted
        // as a whole.
        return p.ReadObject();
    }

    private (byte[] data, List<int> nums, List<int> offsets, int first) ObjStmContent(PdfStream st)
    {
        if (_objStm.TryGetValue(st, out var cached)) return cached;
        byte[] data = DecodeStream(st);
        // The header holds `/N` pairs of object number and offset; reading stops early at the
        // first non-number, so the lists may be shorter than `/N`.
        int n = (int)(PdfObjectExtensions.Num(Resolve(st.Dict["N"])) ?? 0);
        int first = (int)(PdfObjectExtensions.Num(Resolve(st.Dict["First"])) ?? 0);
        var p = new PdfParser(data, 0, first);
        var nums = new List<int>();
        var offs = new List<int>();
        for (int i = 0; i < n; i++)
        {
            if (p.ReadObject() is not PdfNumber a) break;
            if (p.ReadObject() is not PdfNumber b) break;
            nums.Add(a.Int);
            offs.Add(b.Int);
        }
        var result = (data, nums, offs, first);
        _objStm[st] = result;
        return result;
    }

    private (byte[] data, List<int> nums) ObjStmHeader(PdfStream st)
    {
        var (data, nums, _, _) = ObjStmContent(st);
        return (data, nums);
    }

    // ---------------- decryption & streams ----------------

    private PdfObject? Decrypt(PdfObject? obj, int num, int gen)
    {
        // Nothing is decrypted before the handler exists, nor is the encryption dictionary itself
        // or a null object.
        if (_security == null || num == _encryptObj || obj == null) return obj;
        switch (obj)
        {
            // Strings are changed in place; nested strings use the number and generation of the
            // enclosing object.
            case PdfString s: s.Bytes = _security.DecryptString(s.Bytes, num, gen); break;
            case PdfArray a: foreach (var it in a.Items) Decrypt(it, num, gen); break;
            case PdfDict d: foreach (var it in d.Items.Values) Decrypt(it, num, gen); break;
            case PdfStream s:
                string? typeName = s.Dict["Type"] is PdfName tn ? tn.Value : null;
                foreach (var it in s.Dict.Items.Values) Decrypt(it, num, gen);
                // Cross-reference streams are never decrypted, metadata only when the handler
                // encrypts metadata, and streams whose first filter is `/Crypt` are skipped.
                if (typeName != "XRef" && (typeName != "Metadata" || _security.EncryptMetadata) && !IsIdentityCrypt(s.Dict))
                    s.Raw = _security.DecryptStream(s.Raw, num, gen);
                break;
        }
        return obj;
    }

    private static bool IsIdentityCrypt(PdfDict d)
    {
        // streams whose (first) filter is /Crypt are not decrypted here
        return (d["Filter"] is PdfName f && f.Value == "Crypt")
            || (d["Filter"] is PdfArray fa && fa.Items.FirstOrDefault() is PdfName n && n.Value == "Crypt");
    }

    /// <summary>Decoded stream data.</summary>
    public byte[] DecodeStream(PdfStream s) => PdfFilters.Decode(s.Raw, s.Dict["Filter"] ?? s.Dict["F"], s.Dict["DecodeParms"] ?? s.Dict["DP"], Resolve);

    // ---------------- structure ----------------

    public PdfDict Catalog => Resolve(Trailer["Root"]) as PdfDict ?? PdfDict.Empty;
    public PdfRef? RootRef => Trailer["Root"] as PdfRef;
    public string? InfoText(string key)
        => Resolve((Resolve(Trailer["Info"]) as PdfDict)?[key]) is PdfString s ? s.Text : null;

    /// <summary>The pages with their inherited attributes (resources, boxes, rotation).</summary>
    public IReadOnlyList<PdfPage> Pages => _pages ??= LoadPages();

    private List<PdfPage> LoadPages()
    {
        var result = new List<PdfPage>();
        // Identity tracking stops cycles; a node reachable twice is walked only once, so it yields
        // one page.
        var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        var root = Catalog["Pages"];
        Walk(root, root as PdfRef, null, null, null, null, 0);
        return result;

        void Walk(PdfObject? node, PdfRef? nodeRef, PdfObject? res, PdfObject? media, PdfObject? crop, PdfObject? rotate, int depth)
        {
            if (depth > 64) return;
            if (Resolve(node) is not PdfDict d || !visited.Add(d)) return;
            // The nearest ancestor value wins; values stay unresolved until a leaf needs them.
            res = d["Resources"] ?? res;
            media = d["MediaBox"] ?? media;
            crop = d["CropBox"] ?? crop;
            rotate = d["Rotate"] ?? rotate;

            string? type = d["Type"] is PdfName tn ? tn.Value : null;
            var kids = Resolve(d["Kids"]) as PdfArray;
            // leaf: /Type /Page, or as a fallback something with no /Kids (some generators leave the tag out)
            if (type == "Page" || (type != "Pages" && kids == null))
            {
                // A missing or degenerate media box defaults to 612 by 792 points, US Letter.
                var mediaBox = Box(media) ?? new PdfRect(0, 0, 612, 792);
                var cropBox = Box(crop) is { } cb ? Intersect(cb, mediaBox) : mediaBox;
                // Rotation is normalised into 0..359 and then rounded down to a multiple of 90, so
                // -90 gives 270 and 100 gives 90.
                int rot = (((int)(PdfObjectExtensions.Num(Resolve(rotate)) ?? 0) % 360) + 360) % 360;
                result.Add(new PdfPage
                {
                    Number = result.Count + 1,
                    Ref = nodeRef,
                    Dict = d,
                    Resources = Resolve(res) as PdfDict ?? PdfDict.Empty,
                    Info = new PageInfo(result.Count + 1, mediaBox, cropBox, rot / 90 * 90),
                });
                return;
            }
            if (kids == null) return;
            foreach (var k in kids.Items)
                Walk(k, k as PdfRef, res, media, crop, rotate, depth + 1);
        }
    }

    private PdfRect? Box(PdfObject? o)
    {
        // Fewer than four entries gives null, and non-numeric entries count as 0.
        if (Resolve(o) is not PdfArray a || a.Count < 4) return null;
        var v = a.Items.Select(x => PdfObjectExtensions.Num(Resolve(x)) ?? 0).ToArray();
        var r = PdfRect.FromEdges(v[0], v[1], v[2], v[3]);
        // A box narrower or shorter than 1 unit counts as missing, so the caller's default
        // applies.
        return r.Width < 1 || r.Height < 1 ? null : r;
    }

    private static PdfRect Intersect(PdfRect a, PdfRect b)
    {
        // A crop of [0 0 700 700] on media [0 0 612 792] gives [0 0 612 700]; if they do not
        // overlap, the media box is used.
        var r = PdfRect.FromEdges(Math.Max(a.Left, b.Left), Math.Max(a.Bottom, b.Bottom), Math.Min(a.Right, b.Right), Math.Min(a.Top, b.Top));
        return r.Width < 1 || r.Height < 1 ? b : r;
    }

    /// <summary>
    /// The first `/ID` string's bytes, or null when `/ID` is missing or not an array of strings.
    /// </summary>
    public byte[]? FirstId => (Resolve(Trailer["ID"]) as PdfArray)?.Items.FirstOrDefault() is { } id && Resolve(id) is PdfString s ? s.Bytes : null;

    // ---------------- xref entry ----------------

    private readonly record struct XrefEntry(long Offset, int Gen, int StreamObj, int Index)
    {
        public bool InStream => StreamObj > 0;
    }
}
