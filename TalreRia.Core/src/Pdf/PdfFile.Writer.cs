using System.Text;

namespace TalreRia.Core.Pdf;

/// <summary>
/// The writing half: objects replaced or added, and the file written from them — either the source
/// bytes unchanged with an incremental update appended, or a whole new file.
/// </summary>
internal sealed partial class PdfFile
{
    private readonly Dictionary<int, PdfObject> _written = new();
    private int _nextNumber;

    /// <summary>Adds a new indirect object, written by <see cref="Save"/>.</summary>
    public PdfRef Add(PdfObject o)
    {
        // New numbers start above every number the file uses or its trailer reserves.
        if (_nextNumber == 0) _nextNumber = Math.Max(MaxObjectNumber + 1, (int)(Trailer["Size"].Num() ?? 0));
        _written[_nextNumber] = o;
        return new PdfRef(_nextNumber++, 0);
    }

    /// <summary>Writes <paramref name="o"/> in place of the object <paramref name="r"/> names.</summary>
    public void Replace(PdfRef r, PdfObject o) => _written[r.Num] = o;

    /// <summary>
    /// Incremental: the source bytes unchanged, then the replaced and added objects (encrypted with the
    /// document's key when the source is encrypted), a cross-reference section of the same kind as the
    /// last one and a trailer whose /Prev points back. Otherwise every object is written anew, decrypted,
    /// without the object and cross-reference streams, so the copy opens without a password.
    /// </summary>
    public byte[] Save(bool incremental)
    {
        using var output = new MemoryStream();
        var offsets = new SortedDictionary<int, long>();
        if (incremental)
        {
            output.Write(_data, 0, _data.Length);
            if (_data.Length > 0 && _data[_data.Length - 1] is not ((byte)'\n' or (byte)'\r')) output.WriteByte((byte)'\n');
            // The sections of a repaired file cannot be trusted, so the update also lists every
            // object at the offset the scan found.
            if (Repaired)
                foreach (var e in _xref.Where(e => e.Value.Offset > 0 && !e.Value.InStream)) offsets[e.Key] = e.Value.Offset;
        }
        else
        {
            Ascii(output, "%PDF-1.7\n%\u00e2\u00e3\u00cf\u00d3\n");
            foreach (int num in ObjectNumbers)
            {
                if (num == _encryptObj || _written.ContainsKey(num)) continue;
                var o = GetObject(num);
                // The objects inside object streams are written on their own.
                if (o == null || (o is PdfStream st && st.Dict["Type"].NameValue() is "ObjStm" or "XRef")) continue;
                offsets[num] = output.Position;
                WriteObject(output, num, o, false);
            }
        }
        foreach (var w in _written.OrderBy(w => w.Key))
        {
            offsets[w.Key] = output.Position;
            WriteObject(output, w.Key, w.Value, incremental && _security != null);
        }

        long xrefAt = output.Position;
        int size = Math.Max(offsets.Keys.DefaultIfEmpty().Max() + 1, incremental ? (int)(Trailer["Size"].Num() ?? 0) : 0);
        bool asStream = incremental && LastXrefIsStream;
        if (asStream) offsets[size++] = xrefAt;

        var trailer = new PdfDict();
        trailer.Items["Size"] = Int(size);
        trailer.Items["Root"] = RootRef ?? throw new InvalidDataException("no /Root");
        if (Trailer["Info"] is PdfRef info) trailer.Items["Info"] = info;
        if (incremental && Trailer["Encrypt"] is { } encrypt) trailer.Items["Encrypt"] = encrypt;
        // The first ID stays (the key of an encrypted file is derived from it); the second marks this version.
        var id = Guid.NewGuid().ToByteArray();
        trailer.Items["ID"] = new PdfArray([new PdfString(FirstId ?? id, true), new PdfString(id, true)]);
        if (incremental && LastXrefOffset > 0) trailer.Items["Prev"] = Int(LastXrefOffset);

        // Subsections of consecutive numbers; a new file lists every number, the free ones too.
        var nums = incremental ? offsets.Keys.ToList() : Enumerable.Range(0, size).ToList();
        var table = new StringBuilder("xref\n");
        var rows = new MemoryStream();
        var index = new List<PdfObject>();
        for (int i = 0, j; i < nums.Count; i = j + 1)
        {
            for (j = i; j + 1 < nums.Count && nums[j + 1] == nums[j] + 1; j++) { }
            table.Append(nums[i]).Append(' ').Append(j - i + 1).Append('\n');
            index.Add(Int(nums[i]));
            index.Add(Int(j - i + 1));
            for (int k = i; k <= j; k++)
            {
                bool used = offsets.TryGetValue(nums[k], out long off);
                int gen = used ? GenerationOf(nums[k]) : 65535;
                table.Append($"{off:D10} {gen:D5} {(used ? 'n' : 'f')}\r\n");
                // cross-reference stream rows: /W [1 4 2]
                rows.Write([(byte)(used ? 1 : 0), (byte)(off >> 24), (byte)(off >> 16), (byte)(off >> 8), (byte)off, (byte)(gen >> 8), (byte)gen], 0, 7);
            }
        }
        if (asStream)
        {
            trailer.Items["Type"] = new PdfName("XRef");
            trailer.Items["W"] = new PdfArray([Int(1), Int(4), Int(2)]);
            trailer.Items["Index"] = new PdfArray(index);
            WriteObject(output, size - 1, new PdfStream(trailer, rows.ToArray()), false);
        }
        else Ascii(output, table.Append("trailer\n").Append(Serialize(trailer, null)).Append('\n').ToString());
        Ascii(output, $"startxref\n{xrefAt}\n%%EOF\n");
        return output.ToArray();
    }

    private void WriteObject(Stream output, int num, PdfObject o, bool encrypt)
    {
        int gen = GenerationOf(num);
        Func<byte[], byte[]>? strings = encrypt ? b => _security!.EncryptString(b, num, gen) : null;
        if (o is PdfStream s)
        {
            var raw = encrypt ? _security!.EncryptStream(s.Raw, num, gen) : s.Raw;
            var dict = new PdfDict();
            foreach (var (key, value) in s.Dict.Items) dict.Items[key] = value;
            dict.Items["Length"] = Int(raw.Length);
            Ascii(output, $"{num} {gen} obj\n{Serialize(dict, strings)}\nstream\n");
            output.Write(raw, 0, raw.Length);
            Ascii(output, "\nendstream\nendobj\n");
        }
        else Ascii(output, $"{num} {gen} obj\n{Serialize(o, strings)}\nendobj\n");
    }

    /// <summary>An object in PDF syntax; strings are written in hex, through <paramref name="strings"/> when given.</summary>
    private static string Serialize(PdfObject? o, Func<byte[], byte[]>? strings)
    {
        var sb = new StringBuilder();
        Append(o);
        return sb.ToString();

        void Append(PdfObject? x)
        {
            switch (x)
            {
                case PdfName n:
                    sb.Append('/');
                    foreach (byte b in Encoding.UTF8.GetBytes(n.Value))
                        if (b is > 32 and < 127 and not (byte)'#' && !PdfParser.IsDelimiter(b)) sb.Append((char)b);
                        else sb.Append('#').Append(b.ToString("X2"));
                    break;
                case PdfString s: sb.Append('<').Append(Convert.ToHexString(strings?.Invoke(s.Bytes) ?? s.Bytes)).Append('>'); break;
                case PdfArray a:
                    sb.Append('[');
                    foreach (var item in a.Items) { Append(item); sb.Append(' '); }
                    sb.Append(']');
                    break;
                case PdfDict d:
                    sb.Append("<<");
                    foreach (var (key, value) in d.Items) { Append(new PdfName(key)); sb.Append(' '); Append(value); sb.Append(' '); }
                    sb.Append(">>");
                    break;
                case null: sb.Append("null"); break;
                default: sb.Append(x.ToString()); break; // numbers, booleans, null, references
            }
        }
    }

    private static PdfNumber Int(long v) => new(v, true);

    private static void Ascii(Stream s, string text)
    {
        var bytes = Encoding.Latin1.GetBytes(text);
        s.Write(bytes, 0, bytes.Length);
    }
}
