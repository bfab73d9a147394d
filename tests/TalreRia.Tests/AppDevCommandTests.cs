using System.Drawing;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>"App, part 5": the developer commands <c>screenshot</c> and <c>selftest</c> of the built TalreRia.exe.</summary>
public sealed class AppDevCommandTests : TempFolder
{
    /// <summary>The PNG covers the window (settings: 600×600 inside its frame; toast: 380 wide, no frame) and shows its content, not one flat colour.</summary>
    [Theory]
    [InlineData("settings", 600, 600)]
    [InlineData("toast", 380, 100)]
    public void ScreenshotDrawsTheWindowWithItsContent(string what, int width, int height)
    {
        var png = Path.Combine(_dir, what + ".png");
        Assert.Equal(0, AppRunner.Run(Home, ["screenshot", what, png]));
        using var bitmap = new Bitmap(png);
        Assert.True(bitmap.Width >= width && bitmap.Width < width + 20 && bitmap.Height >= height, $"{bitmap.Width}×{bitmap.Height}");
        var colours = new HashSet<int>();
        for (int x = 0; x < width; x += 3)
            for (int y = 0; y < height; y += 3)
                colours.Add(bitmap.GetPixel(x, y).ToArgb());
        Assert.True(colours.Count > 20, colours.Count + " colours");
    }

    [Fact]
    public void ScreenshotOfAnUnknownWindowFailsAndIsLogged()
    {
        Assert.Equal(1, AppRunner.Run(Home, ["screenshot", "nonsense", Path.Combine(_dir, "x.png")]));
        Assert.False(File.Exists(Path.Combine(_dir, "x.png")));
        Assert.Contains("ArgumentException", File.ReadAllText(Path.Combine(Home, "local", "TalreRia", "logs", "error.log")));
    }

    /// <summary>Every step reports; only late-bound COM (Windows' scripting host) may fail off Windows.</summary>
    [Fact]
    public void SelftestWritesItsReport()
    {
        AppRunner.Run(Home, ["selftest", _dir]);
        var steps = File.ReadAllLines(Path.Combine(_dir, "selftest.txt")).Where(l => l.StartsWith("ok") || l.StartsWith("FAIL")).ToList();
        Assert.Equal(15, steps.Count);
        Assert.All(steps.Where(l => !l.StartsWith("FAIL  late-bound COM")), l => Assert.StartsWith("ok    ", l));
    }
}
