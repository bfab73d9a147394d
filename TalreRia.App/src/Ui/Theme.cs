using TalreRia.Core;

namespace TalreRia.App.Ui;

/// <summary>
/// The look every window shares: a few colours, the fonts and the small labels built from them.
/// Fonts are new on each call: the caller owns (and may dispose) what it gets.
/// </summary>
internal static class Theme
{
    /// <summary>The window's own background.</summary>
    public static readonly Color Surface = Color.FromArgb(0xFF, 0xFF, 0xFF);
    /// <summary>Body text.</summary>
    public static readonly Color Ink = Color.FromArgb(0x1F, 0x23, 0x28);
    /// <summary>Panels and bars beside the content.</summary>
    public static readonly Color Paper = Color.FromArgb(0xF6, 0xF5, 0xF2);
    /// <summary>A sunken area, such as the page view behind the pages.</summary>
    public static readonly Color PaperDeep = Color.FromArgb(0xE9, 0xE7, 0xE2);
    public static readonly Color Accent = Color.FromArgb(0x1E, 0x7F, 0x4F);
    /// <summary>The accent pressed or hovered.</summary>
    public static readonly Color AccentDeep = Color.FromArgb(0x14, 0x5C, 0x38);
    /// <summary>Secondary text.</summary>
    public static readonly Color Muted = Color.FromArgb(0x6B, 0x6F, 0x76);
    /// <summary>Lines and frames.</summary>
    public static readonly Color Rule = Color.FromArgb(0xD8, 0xD5, 0xCE);
    public static readonly Color Danger = Color.FromArgb(0xC4, 0x31, 0x4B);
    public static readonly Color Warning = Color.FromArgb(0xB7, 0x6E, 0x00);

    private const string Family = "Segoe UI";

    public static Font Ui(float size, FontStyle style = FontStyle.Regular) => new(Family, size, style);

    /// <summary>Headings and the one message a window leads with.</summary>
    public static Font Display(float size) => new(Family, size, FontStyle.Bold);

    /// <summary>The small heading above a section.</summary>
    public static Font Eyebrow() => new(Family, 8.25f, FontStyle.Bold);

    public static void Apply(Form form)
    {
        form.Font = Ui(9.75f);
        form.BackColor = Surface;
        form.ForeColor = Ink;
    }

    /// <summary>A section's small heading, in capitals.</summary>
    public static Label EyebrowLabel(string text) => new()
    {
        Text = text.ToUpper(Localizer.Culture),
        AutoSize = true,
        Font = Eyebrow(),
        ForeColor = Muted,
        Margin = new Padding(0, 0, 0, 6),
    };

    /// <summary>A paragraph wrapped at <paramref name="width"/>; small text is muted.</summary>
    public static Label Text(string text, int width, bool small = false) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(width, 0),
        Font = Ui(small ? 8.25f : 9.75f),
        ForeColor = small ? Muted : Ink,
        Margin = new Padding(0, 0, 0, 6),
    };
}
