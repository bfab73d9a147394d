using System.IO.Compression;
using System.Text;
using TalreRia.Core.Pdf;
using TalreRia.Core.Writing;

namespace TalreRia.Core;

/// <summary>A signature picture, decoded to 8-bit RGBA.</summary>
public sealed class SignatureImage
{
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>A picture of the given size; <paramref name="rgba"/> holds 4 bytes a pixel, row by row from the top.</summary>
    /// <exception cref="InvalidDataException">The picture has nothing dark on it (<see cref="Localizer.ImageEmpty"/>).</exception>
    public SignatureImage(int width, int height, byte[] rgba)
    {
        Width = width;
        Height = height;
        Rgba = rgba;
        // A pixel counts as drawn when it is not (nearly) transparent and not (nearly) white.
        bool drawn = false;
        for (int i = 0; i + 3 < rgba.Length && !drawn; i += 4)
            drawn = rgba[i + 3] >= 64 && rgba[i] + rgba[i + 1] + rgba[i + 2] < 720;
        if (!drawn) throw new InvalidDataException(Localizer.ImageEmpty);
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>The pixels, 4 bytes (R, G, B, A) each.</summary>
    public byte[] Rgba { get; }
    /// <summary>Width divided by height.</summary>
    public double AspectRatio => (double)Width / Height;

    /// <summary>Reads a PNG file (any colour type and bit depth, not interlaced).</summary>
    public static SignatureImage Load(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) throw new InvalidDataException(Localizer.ImageNotPng);
        // IHDR is always the first chunk; its last byte is the interlace method.
        if (data.Length < 33 || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") throw new InvalidDataException(Localizer.ImageBroken);
        if (data[28] != 0) throw new InvalidDataException(Localizer.ImageInterlaced);
        int width, height;
        byte[] rgba;
        try { (width, height, rgba) = Decode(data); }
        catch (Exception) { throw new InvalidDataException(Localizer.ImageBroken); }
        return new SignatureImage(width, height, rgba);
    }

    private static (int, int, byte[]) Decode(byte[] data)
    {
        int width = BigEndian(data, 16), height = BigEndian(data, 20), depth = data[24], color = data[25];
        int channels = color switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException() };
        if (width <= 0 || height <= 0 || depth is not (1 or 2 or 4 or 8 or 16)) throw new InvalidDataException();
        byte[] palette = [], trns = [];
        using var idat = new MemoryStream();
        for (int p = 8; ;)
        {
            int len = BigEndian(data, p);
            string type = Encoding.ASCII.GetString(data, p + 4, 4);
            if (len < 0 || p + 12 + len > data.Length) throw new InvalidDataException();
            if (type == "IEND") break;
            if (type == "PLTE") palette = data.AsSpan(p + 8, len).ToArray();
            else if (type == "tRNS") trns = data.AsSpan(p + 8, len).ToArray();
            else if (type == "IDAT") idat.Write(data, p + 8, len);
            p += 12 + len;
        }

        idat.Position = 0;
        using var inflated = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(inflated);
        var raw = inflated.ToArray();

        // Filters work on whole bytes: bpp is the byte distance to the same sample of the pixel to the left.
        int stride = (width * channels * depth + 7) / 8, bpp = Math.Max(1, channels * depth / 8);
        var prev = new byte[stride];
        var row = new byte[stride];
        var rgba = new byte[width * height * 4];
        int max = (1 << Math.Min(depth, 8)) - 1;
        for (int y = 0; y < height; y++)
        {
            int at = y * (stride + 1);
            byte filter = raw[at];
            for (int i = 0; i < stride; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int x = raw[at + 1 + i];
                row[i] = (byte)(filter switch
                {
                    0 => x,
                    1 => x + a,
                    2 => x + b,
                    3 => x + (a + b) / 2,
                    4 => x + PdfFilters.Paeth(a, b, c),
                    _ => throw new InvalidDataException(),
                });
            }
            for (int px = 0; px < width; px++)
            {
                int o = (y * width + px) * 4;
                // 16-bit samples keep their high byte; low depths are scaled up to 0..255.
                int Sample(int k) => depth == 16 ? row[(px * channels + k) * 2] : depth == 8 ? row[px * channels + k] : Bits(row, px * channels + k, depth) * 255 / max;
                int Full(int k) => depth == 16 ? (row[(px * channels + k) * 2] << 8) | row[(px * channels + k) * 2 + 1] : depth == 8 ? row[px * channels + k] : Bits(row, px * channels + k, depth);
                switch (color)
                {
                    case 0:
                        rgba[o] = rgba[o + 1] = rgba[o + 2] = (byte)Sample(0);
                        rgba[o + 3] = (byte)(trns.Length >= 2 && Full(0) == BigEndian16(trns, 0) ? 0 : 255);
                        break;
                    case 2:
                        rgba[o] = (byte)Sample(0); rgba[o + 1] = (byte)Sample(1); rgba[o + 2] = (byte)Sample(2);
                        rgba[o + 3] = (byte)(trns.Length >= 6 && Full(0) == BigEndian16(trns, 0) && Full(1) == BigEndian16(trns, 2) && Full(2) == BigEndian16(trns, 4) ? 0 : 255);
                        break;
                    case 3:
                        int index = Full(0);
                        rgba[o] = palette[index * 3]; rgba[o + 1] = palette[index * 3 + 1]; rgba[o + 2] = palette[index * 3 + 2];
                        rgba[o + 3] = index < trns.Length ? trns[index] : (byte)255;
                        break;
                    case 4:
                        rgba[o] = rgba[o + 1] = rgba[o + 2] = (byte)Sample(0);
                        rgba[o + 3] = (byte)Sample(1);
                        break;
                    default:
                        rgba[o] = (byte)Sample(0); rgba[o + 1] = (byte)Sample(1); rgba[o + 2] = (byte)Sample(2); rgba[o + 3] = (byte)Sample(3);
                        break;
                }
            }
            (prev, row) = (row, prev);
        }
        return (width, height, rgba);
    }


    /// <summary>The index-th sample of a row packed at 1, 2 or 4 bits, most significant bits first.</summary>
    private static int Bits(byte[] row, int index, int depth) => (row[index * depth / 8] >> (8 - depth - index * depth % 8)) & ((1 << depth) - 1);

    private static int BigEndian(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
    private static int BigEndian16(byte[] d, int p) => (d[p] << 8) | d[p + 1];

    /// <summary>The picture as an 8-bit RGBA PNG.</summary>
    public byte[] ToPng()
    {
        // Every row starts with filter type 0 (none).
        var rows = new byte[Height * (Width * 4 + 1)];
        for (int y = 0; y < Height; y++) Buffer.BlockCopy(Rgba, y * Width * 4, rows, y * (Width * 4 + 1) + 1, Width * 4);
        var header = new byte[13];
        WriteBigEndian(header, 0, Width);
        WriteBigEndian(header, 4, Height);
        header[8] = 8; // bit depth
        header[9] = 6; // colour type: RGBA
        using var png = new MemoryStream();
        png.Write(PngSignature, 0, PngSignature.Length);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", ContentOps.Deflate(rows));
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] body)
    {
        var buf = new byte[body.Length + 12];
        WriteBigEndian(buf, 0, body.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, buf, 4);
        Buffer.BlockCopy(body, 0, buf, 8, body.Length);
        // The CRC covers the type and the body.
        uint crc = 0xFFFFFFFF;
        for (int i = 4; i < body.Length + 8; i++)
        {
            crc ^= buf[i];
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        WriteBigEndian(buf, body.Length + 8, (int)~crc);
        s.Write(buf, 0, buf.Length);
    }

    private static void WriteBigEndian(byte[] d, int p, int v)
    {
        d[p] = (byte)(v >> 24); d[p + 1] = (byte)(v >> 16); d[p + 2] = (byte)(v >> 8); d[p + 3] = (byte)v;
    }
}
