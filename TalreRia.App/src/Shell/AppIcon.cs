namespace TalreRia.App.Shell;

/// <summary>
/// The app's icon, from the embedded app.ico and app.png.
/// </summary>
internal static class AppIcon
{
    /// <summary>The small icon, straight from app.ico.</summary>
    private static System.Drawing.Icon? _icon;

    public static System.Drawing.Icon Get()
    {
        // The icon is built once and cached; callers share this instance, so they must not dispose
        // it.
        if (_icon != null) return _icon;
        using var s = typeof(AppIcon).Assembly.GetManifestResourceStream("app.ico");
        // Without the embedded resource, the stock application icon is used.
        _icon = s != null
            ? new System.Drawing.Icon(s, System.Windows.Forms.SystemInformation.SmallIconSize)
            : System.Drawing.SystemIcons.Application;
        return _icon;
    }

    /// <summary>
    /// A bitmap of the icon at an exact size. When the .ico has no
    /// image of that size, the PNG is scaled to it.
    /// </summary>
    public static System.Drawing.Bitmap GetBitmap(int size)
    {
        try
        {
            using var s = typeof(AppIcon).Assembly.GetManifestResourceStream("app.ico");
            if (s != null)
                using (var icon = new System.Drawing.Icon(s, new System.Drawing.Size(size, size)))
                    if (icon.Width == size && icon.Height == size) return icon.ToBitmap();
        }
        catch { }
        using var png = typeof(AppIcon).Assembly.GetManifestResourceStream("app.png");
        using var original = png != null ? new System.Drawing.Bitmap(png)
                                         : System.Drawing.SystemIcons.Application.ToBitmap();
        // The caller owns and disposes the returned bitmap; the source image is disposed here.
        var b = new System.Drawing.Bitmap(size, size);
        using var g = System.Drawing.Graphics.FromImage(b);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(original, 0, 0, size, size);
        return b;
    }
}
