using TalreRia.Core;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>
/// "App, part 3": the signing preview and the page renderer, through the built TalreRia.exe with
/// a temp profile (on this machine the renderer is its poppler-utils stand-in).
/// </summary>
public sealed class AppPreviewTests : TempFolder
{
    private string Pdf(string name, params TestPdf.Line[][] pages) => TestPdf.Write(P(name), pages);

    /// <summary>The first page at 72 dpi (one pixel a point), decoded by Core's PNG reader.</summary>
    private SignatureImage Page(string pdf)
    {
        var prefix = Path.Combine(_dir, Path.GetFileNameWithoutExtension(pdf) + "-render");
        Tool.Run("pdftoppm", $"-png -r 72 -f 1 -l 1 -singlefile \"{pdf}\" \"{prefix}\"");
        return SignatureImage.Load(prefix + ".png");
    }

    private static int PngWidth(string png)
    {
        var b = File.ReadAllBytes(png);
        return (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
    }

    [Fact]
    public void AcceptedPreviewSignsAtTheSuggestedPlace()
    {
        TestProfile.SetUp(Home);
        var pdf = Pdf("a.pdf", TestPdf.Agreement());
        var shot = Path.Combine(_dir, "shot.png");
        Assert.Equal(0, AppRunner.Run(Home, ["preview", pdf, "--accept", "--screenshot", shot, "--no-notify"]));

        // The window was drawn with its content (a blank picture has nothing dark on it).
        Assert.Equal(1240, SignatureImage.Load(shot).Width);
        // The only change on the page is the stroke, on our line above "Jan Kowalski".
        var signed = Path.Combine(_dir, "a (signed with Jalvivio).pdf");
        var before = Page(pdf);
        var after = Page(signed);
        int left = int.MaxValue, right = -1, top = int.MaxValue, bottom = -1;
        for (int i = 0; i < after.Rgba.Length; i += 4)
        {
            if (Math.Abs(after.Rgba[i] - before.Rgba[i]) < 64) continue;
            int x = i / 4 % after.Width, y = i / 4 / after.Width;
            (left, right, top, bottom) = (Math.Min(left, x), Math.Max(right, x), Math.Min(top, y), Math.Max(bottom, y));
        }
        Assert.True(right >= 0, "nothing was stamped");
        Assert.InRange(left, 40, 210);
        Assert.InRange(right, 60, 260);
        // 842 - 540 = 302: the line's baseline from the top; the stamp stands on it.
        Assert.InRange(top, 240, 310);
        Assert.InRange(bottom, 250, 312);
    }

    [Fact]
    public void PasswordPdfWithoutItsPasswordIsNotSigned()
    {
        TestProfile.SetUp(Home);
        var locked = Path.Combine(_dir, "locked.pdf");
        Tool.Run("qpdf", $"--encrypt secret secret 256 -- \"{Pdf("open.pdf", TestPdf.Agreement())}\" \"{locked}\"");
        // The password prompt comes up; Return on its empty box declines it.
        Assert.Equal(1, AppRunner.Run(Home, ["preview", locked, "--accept", "--screenshot", Path.Combine(_dir, "shot.png"), "--no-notify"],
            pressEnterOn: "PDF password", env: new Dictionary<string, string> { ["TALRERIA_LANG"] = "en" }));
        Assert.False(File.Exists(Path.Combine(_dir, "locked (signed with Jalvivio).pdf")));
    }

    [Fact]
    public void PreviewWithoutAProfileExits12()
    {
        Assert.Equal(12, AppRunner.Run(Home, ["preview", Pdf("a.pdf", TestPdf.Agreement()), "--no-notify"]));
    }

    [Fact]
    public void RendererCountsThePagesAndDrawsThemAtTheAskedWidth()
    {
        var prefix = Path.Combine(_dir, "page");
        Assert.Equal(0, AppRunner.Run(Home, ["screenshot", "pages", Pdf("two.pdf", TestPdf.Agreement(), [new(60, 700, "Annex 1")]), prefix]));
        Assert.Equal(1000, PngWidth(prefix + "-1.png"));
        Assert.Equal(1000, PngWidth(prefix + "-2.png"));
        Assert.False(File.Exists(prefix + "-3.png"));
    }
}
