using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using TalreRia.Core;

namespace TalreRia.App.Ui;

/// <summary>
/// The signature pictures the windows let the person choose: a PNG is read by Core's own
/// <see cref="SignatureImage.Load"/>, a JPEG (the other kind <see cref="T.ImageFilter"/> offers) is
/// decoded by GDI+ and turned into a <see cref="SignatureImage"/> the same way. An unsuitable file
/// throws an <see cref="InvalidDataException"/> whose message says why.
/// </summary>
internal static class ImageLoader
{
    public static SignatureImage Load(string path)
    {
        // A JPEG starts with the SOI marker FF D8 FF; anything else goes to the PNG reader, which
        // names what is wrong with it.
        var head = new byte[3];
        using (var file = File.OpenRead(path)) _ = file.Read(head, 0, head.Length);
        if (head[0] != 0xFF || head[1] != 0xD8 || head[2] != 0xFF) return SignatureImage.Load(path);

        Bitmap jpeg;
        try { jpeg = new Bitmap(path); }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException) { throw new InvalidDataException(Localizer.ImageBroken); }
        using (jpeg)
        {
            int w = jpeg.Width, h = jpeg.Height;
            var rgba = new byte[w * h * 4];
            var data = jpeg.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    // GDI+ keeps 32-bit ARGB pixels as B, G, R, A bytes.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0, o = y * w * 4; x < row.Length; x += 4, o += 4)
                    {
                        rgba[o] = row[x + 2];
                        rgba[o + 1] = row[x + 1];
                        rgba[o + 2] = row[x];
                        rgba[o + 3] = row[x + 3];
                    }
                }
            }
            finally { jpeg.UnlockBits(data); }
            return new SignatureImage(w, h, rgba);
        }
    }

    /// <summary>The picture as a 32-bit ARGB bitmap, transparency kept.</summary>
    public static Bitmap ToBitmap(SignatureImage image)
    {
        int w = image.Width, h = image.Height;
        var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0, i = y * w * 4; x < row.Length; x += 4, i += 4)
                {
                    row[x] = image.Rgba[i + 2];
                    row[x + 1] = image.Rgba[i + 1];
                    row[x + 2] = image.Rgba[i];
                    row[x + 3] = image.Rgba[i + 3];
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally { bitmap.UnlockBits(data); }
        return bitmap;
    }
}
