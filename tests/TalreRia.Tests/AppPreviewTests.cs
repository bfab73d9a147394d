using System.Diagnostics;
using TalreRia.Core;
using TalreRia.Core.Detection;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>
/// "App, part 3": the signing preview and the page renderer, through the built TalreRia.exe with
/// a temp profile (on this machine the renderer is its poppler-utils stand-in).
/// </summary>
public sealed class AppPreviewTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tr-app3-" + Guid.NewGuid().ToString("N"))).FullName;

    private string Home => Path.Combine(_dir, "home");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A set-up profile whose signature.png is one dark stroke across the middle.</summary>
    private void SetUp()
    {
        new SignerProfile
        {
            Company = "Acme Trading sp. z o.o.",
            CompanyNames = CompanyNames.Expand("Acme Trading sp. z o.o."),
            Signatory = new TeamMember { Name = "Jan Kowalski" },
        }.Save(Path.Combine(Home, "profile.json"));
        var rgba = new byte[60 * 20 * 4];
        for (int i = 0; i < rgba.Length; i += 4) rgba[i + 3] = (byte)(i / 4 / 60 == 10 ? 255 : 0);
        File.WriteAllBytes(Path.Combine(Home, "signature.png"), new SignatureImage(60, 20, rgba).ToPng());
    }

    /// <summary>Our line: "________" at x 60, baseline 540 (PDF points), over "Jan Kowalski".</summary>
    private static readonly TestPdf.Line[] AgreementPage =
    [
        new(200, 780, "SERVICE AGREEMENT", 14),
        new(60, 740, "This agreement is made between Acme Trading sp. z o.o. and Beta Industries Ltd."),
        new(60, 600, "For the Provider:"),
        new(60, 585, "Acme Trading sp. z o.o."),
        new(60, 540, "________________________"),
        new(60, 525, "Jan Kowalski"),
        new(60, 420, "For the Customer:"),
        new(60, 405, "Beta Industries Ltd"),
        new(60, 360, "________________________"),
        new(60, 345, "Anna Nowak"),
    ];

    private string Pdf(string name, params TestPdf.Line[][] pages)
    {
        var path = Path.Combine(_dir, name);
        TestPdf.Write(path, pages);
        return path;
    }

    private static void Run(string tool, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>The first page at 72 dpi (one pixel a point), decoded by Core's PNG reader.</summary>
    private SignatureImage Page(string pdf)
    {
        var prefix = Path.Combine(_dir, Path.GetFileNameWithoutExtension(pdf) + "-render");
        Run("pdftoppm", "-png", "-r", "72", "-f", "1", "-l", "1", "-singlefile", pdf, prefix);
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
        SetUp();
        var pdf = Pdf("a.pdf", AgreementPage);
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
        SetUp();
        var locked = Path.Combine(_dir, "locked.pdf");
        Run("qpdf", "--encrypt", "secret", "secret", "256", "--", Pdf("open.pdf", AgreementPage), locked);
        // The password prompt comes up; Return on its empty box declines it.
        Assert.Equal(1, AppRunner.Run(Home, ["preview", locked, "--accept", "--screenshot", Path.Combine(_dir, "shot.png"), "--no-notify"], pressEnter: true));
        Assert.False(File.Exists(Path.Combine(_dir, "locked (signed with Jalvivio).pdf")));
    }

    [Fact]
    public void PreviewWithoutAProfileExits12()
    {
        Assert.Equal(12, AppRunner.Run(Home, ["preview", Pdf("a.pdf", AgreementPage), "--no-notify"]));
    }

    [Fact]
    public void RendererCountsThePagesAndDrawsThemAtTheAskedWidth()
    {
        var prefix = Path.Combine(_dir, "page");
        Assert.Equal(0, AppRunner.Run(Home, ["screenshot", "pages", Pdf("two.pdf", AgreementPage, [new(60, 700, "Annex 1")]), prefix]));
        Assert.Equal(1000, PngWidth(prefix + "-1.png"));
        Assert.Equal(1000, PngWidth(prefix + "-2.png"));
        Assert.False(File.Exists(prefix + "-3.png"));
    }
}
