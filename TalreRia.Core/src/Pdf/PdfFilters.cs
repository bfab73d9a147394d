/*
 * Undoes a PDF stream's filter chain: each named filter decodes the output of the one before it.
 * FlateDecode and LZW output then also passes through Predict, which undoes PNG or TIFF row
 * prediction. The decoders are lenient, skipping stray bytes and keeping partial output rather
 * than failing. An unrecognised filter ends the chain and returns what was decoded so far.
 */
using System.IO.Compression;

namespace TalreRia.Core.Pdf;

/// <summary>
/// PDF stream filters: FlateDecode (+ PNG/TIFF predictors), LZW, ASCIIHex, ASCII85,
/// RunLength. Image codecs (DCT/JPX/JBIG2/CCITT) are returned raw.
/// </summary>
internal static class PdfFilters
{
    public static byte[] Decode(byte[] raw, PdfObject filter, PdfObject parms, Func<PdfObject, PdfObject> resolve)
    {
        // Both operands are resolved first because either may be an indirect reference. An array
        // gives one filter per item, and a non-name item becomes an empty string that later stops
        // the chain. A missing entry gives no filters, so raw comes back unchanged.
        filter = resolve(filter);
        parms = resolve(parms);
        List<string> filters = filter switch
        {
            PdfName n => [n.Value],
            PdfArray arr => arr.Items.Select(x => resolve(x).NameValue() ?? "").ToList(),
            _ => [],
        };
        var data = raw;
        for (int i = 0; i < filters.Count; i++)
        {
            // One dictionary applies to every filter, while an array supplies one per filter by
            // position. A missing slot means no parameters, and so no prediction.
            var p = parms switch
            {
                PdfDict d => d,
                PdfArray a when i < a.Count => resolve(a[i]) as PdfDict,
                _ => null,
            };
            switch (filters[i])
            {
                case "FlateDecode" or "Fl":
                    data = Predict(Inflate(data), p, resolve);
                    break;
                case "Crypt":
                    break;
                case "LZWDecode" or "LZW":
                    // EarlyChange defaults to 1, which widens LZW codes one table entry early.
                    data = Predict(Lzw(data, (int)(resolve(p?["EarlyChange"]).Num() ?? 1)), p, resolve);
                    break;
                case "ASCIIHexDecode" or "AHx":
                    data = AsciiHex(data);
                    break;
                case "ASCII85Decode" or "A85":
                    data = Ascii85(data);
                    break;
                case "RunLengthDecode" or "RL":
                    data = RunLength(data);
                    break;
                // Later filters are skipped too, since their input is still encoded.
                default:
                    return data;      // codec we can't decode — hand back raw
            }
        }
        return data;
    }

    /// <summary>zlib or raw-deflate (real-world PDFs ship both). Best-effort: corrupt
    /// tails are tolerated and we keep whatever inflated cleanly.</summary>
    public static byte[] Inflate(byte[] data)
    {
        if (data.Length == 0) return data;
        int start = 0;
        // zlib header: CM=8 and (CMF<<8|FLG)%31==0 → skip the 2-byte header.
        if (data.Length >= 2 && (data[0] & 0x0f) == 8 && ((data[0] << 8 | data[1]) % 31) == 0)
            start = 2;
        using var ms = new MemoryStream(data.Length * 4);
        // Only InvalidDataException is caught, so bytes inflated before the corrupt point stay in
        // ms and are returned.
        try
        {
            using var inflater = new DeflateStream(new MemoryStream(data, start, data.Length - start),
                                                   CompressionMode.Decompress);
            var buf = new byte[16384];
            int n;
            while ((n = inflater.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
        }
        catch (InvalidDataException) { }   // truncated/corrupt — keep the prefix we got
        return ms.ToArray();
    }

    private static byte[] Predict(byte[] data, PdfDict? p, Func<PdfObject, PdfObject> resolve)
    {
        // Without a parameter dictionary, or with Predictor below 2, the data is already final.
        if (p is null) return data;
        int pred = (int)(resolve(p["Predictor"]).Num() ?? 1);
        if (pred < 2) return data;
        int colors = Math.Max(1, (int)(resolve(p["Colors"]).Num() ?? 1));
        int bpc = Math.Max(1, (int)(resolve(p["BitsPerComponent"]).Num() ?? 8));
        int columns = Math.Max(1, (int)(resolve(p["Columns"]).Num() ?? 1));
        // bpp is the byte distance back to the same sample of the previous pixel, never below 1,
        // and rowLen rounds a row's bits up to whole bytes. Colors 3, BitsPerComponent 8 and
        // Columns 4 give bpp 3 and rowLen 12.
        int bpp = Math.Max(1, colors * bpc / 8);
        int rowLen = (columns * colors * bpc + 7) / 8;

        if (pred == 2)   // TIFF — only bpc==8 is handled
        {
            if (bpc != 8) return data;
            // Works on a copy. Each byte adds the already-restored byte bpp positions to its left,
            // so values accumulate along the row, and a trailing partial row is left unchanged.
            var tiff = (byte[])data.Clone();
            for (int row = 0; row + rowLen <= tiff.Length; row += rowLen)
                for (int i = bpp; i < rowLen; i++) tiff[row + i] = (byte)(tiff[row + i] + tiff[row + i - bpp]);
            return tiff;
        }

        // PNG predictors: every row is prefixed with its filter type byte.
        using var ms = new MemoryStream(data.Length);
        var prev = new byte[rowLen];
        var cur = new byte[rowLen];
        int pos = 0;
        while (pos < data.Length)
        {
            byte ft = data[pos++];
            // A short final row is zero-padded and still written at full rowLen, so the output can
            // be longer than the rows actually present.
            int n = Math.Min(rowLen, data.Length - pos);
            Array.Clear(cur, 0, cur.Length);
            Array.Copy(data, pos, cur, 0, n);
            pos += n;
            for (int i = 0; i < rowLen; i++)
            {
                byte left = i >= bpp ? cur[i - bpp] : (byte)0;
                byte up = prev[i];
                byte upLeft = i >= bpp ? prev[i - bpp] : (byte)0;
                // Decoding in place from left to right works because left and upLeft are already
                // restored. The average sums as int, so left + up cannot wrap before the shift,
                // and unknown filter types act as None.
                cur[i] = ft switch
                {
                    1 => (byte)(cur[i] + left),
                    2 => (byte)(cur[i] + up),
                    3 => (byte)(cur[i] + ((left + up) >> 1)),
                    4 => (byte)(cur[i] + Paeth(left, up, upLeft)),
                    _ => cur[i],        // 0 = None
                };
            }
            // The buffers then swap so this row becomes prev for the next one.
            ms.Write(cur, 0, rowLen);
            (prev, cur) = (cur, prev);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Returns whichever of a, b and c lies closest to a + b - c, with ties preferring a, then b.
    /// For a 10, b 20, c 15: p is 15, the distances are 5, 5 and 0, so 15 is returned.
    /// </summary>
    internal static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static byte[] AsciiHex(byte[] data)
    {
        var outBytes = new List<byte>(data.Length / 2);
        int hi = -1;
        foreach (byte c in data)
        {
            // '>' ends the data, and whitespace or any other non-hex byte is skipped, so digits
            // pair up regardless of spacing.
            if (c == '>') break;
            int v = c is >= (byte)'0' and <= (byte)'9' ? c - '0'
                : c is >= (byte)'a' and <= (byte)'f' ? c - 'a' + 10
                : c is >= (byte)'A' and <= (byte)'F' ? c - 'A' + 10
                : -1;
            if (v < 0) continue;
            if (hi < 0) hi = v;
            else { outBytes.Add((byte)(hi * 16 + v)); hi = -1; }
        }
        // An odd trailing digit counts as if followed by 0, so "A" decodes to 0xA0.
        if (hi >= 0) outBytes.Add((byte)(hi * 16));
        return outBytes.ToArray();
    }

    private static byte[] Ascii85(byte[] data)
    {
        var outBytes = new List<byte>(data.Length);
        var group = new int[5];
        int n = 0, i = 0;
        if (data.Length >= 2 && data[0] == '<' && data[1] == '~') i = 2;
        for (; i < data.Length; i++)
        {
            byte c = data[i];
            if (c == '~') break;                         // end-of-data marker (~>)
            if (PdfParser.IsWhite(c)) continue;
            // z means four zero bytes only at a group boundary. Inside a group it fails the range
            // check below and is dropped.
            if (c == 'z' && n == 0)
            {
                outBytes.AddRange(new byte[4]);
                continue;
            }
            if (c is < (byte)'!' or > (byte)'u') continue;   // garbage
            group[n++] = c - '!';
            if (n == 5)
            {
                uint v = 0;
                foreach (int g in group) v = v * 85 + (uint)g;
                outBytes.Add((byte)(v >> 24));
                outBytes.Add((byte)(v >> 16));
                outBytes.Add((byte)(v >> 8));
                outBytes.Add((byte)v);
                n = 0;
            }
        }
        // A final group of n digits is padded with u (value 84) and yields n - 1 bytes, so three
        // digits give two bytes. A lone leftover digit yields nothing.
        if (n > 1)
        {
            for (int k = n; k < 5; k++) group[k] = 84;
            uint v = 0;
            foreach (int g in group) v = v * 85 + (uint)g;
            var tail = new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
            outBytes.AddRange(tail.Take(n - 1));
        }
        return outBytes.ToArray();
    }

    private static byte[] RunLength(byte[] data)
    {
        var outBytes = new List<byte>(data.Length * 2);
        int i = 0;
        while (i < data.Length)
        {
            // Length 0–127 copies the next len + 1 bytes literally, and 129–255 repeats the next
            // byte 257 - len times (254 gives three copies). 128 ends the data, and a literal run
            // cut short by the end of input copies only what remains.
            byte len = data[i++];
            if (len == 128) break;
            if (len < 128)
            {
                int count = Math.Min(len + 1, data.Length - i);
                for (int k = 0; k < count; k++) outBytes.Add(data[i + k]);
                i += count;
            }
            else if (i < data.Length)
            {
                byte b = data[i++];
                for (int k = 0; k < 257 - len; k++) outBytes.Add(b);
            }
        }
        return outBytes.ToArray();
    }

    private static byte[] Lzw(byte[] data, int earlyChange)
    {
        var outBytes = new List<byte>(data.Length * 3);
        // Codes 0–255 are single bytes, and 256 (clear) and 257 (end) have empty entries. New
        // sequences start at 258, up to 4096 entries.
        var table = new List<byte[]>(4096);

        void Reset()
        {
            table.Clear();
            for (int i = 0; i < 256; i++) table.Add([(byte)i]);
            table.Add([]); // 256 clear
            table.Add([]); // 257 EOD
        }

        Reset();
        int codeLen = 9;
        long bitBuf = 0;
        int bits = 0;
        byte[]? prev = null;

        foreach (byte b in data)
        {
            bitBuf = (bitBuf << 8) | b;
            bits += 8;
            while (bits >= codeLen)
            {
                int code = (int)((bitBuf >> (bits - codeLen)) & ((1 << codeLen) - 1));
                bits -= codeLen;
                // After a clear there is no previous entry, so the next code adds nothing to the
                // table.
                if (code == 256) { Reset(); codeLen = 9; prev = null; continue; }
                if (code == 257) return outBytes.ToArray();
                byte[] entry;
                // A code past the table's end is the previous entry plus its own first byte. With
                // no previous entry it cannot be resolved, and output stops.
                if (code < table.Count) entry = table[code];
                else if (prev is not null) entry = [.. prev, prev[0]];
                else return outBytes.ToArray();
                outBytes.AddRange(entry);
                if (prev is not null && table.Count < 4096) table.Add([.. prev, entry[0]]);
                prev = entry;
                // With earlyChange 1, a table of 511 entries gives size 512, so the next code is
                // already read with 10 bits.
                int size = table.Count + earlyChange;
                codeLen = size >= 2048 ? 12 : size >= 1024 ? 11 : size >= 512 ? 10 : 9;
            }
        }
        return outBytes.ToArray();
    }
}
